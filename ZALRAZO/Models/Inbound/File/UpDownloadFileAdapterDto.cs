using System;

namespace ZALRAZO.Models.Inbound.File
{
    /// <summary>
    /// 上传文件参数
    /// </summary>
    public record UpDownloadFileAdapterDto
    {
        /// <summary>
        /// 上传类型
        /// </summary>
        public UpDownloadFileAdapterTypeEnum Type { get; set; }

        /// <summary>
        /// 服务器
        /// </summary>
        public string Server { get; set; }

        /// <summary>
        /// 端口
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// 用户名
        /// </summary>
        public string User { get; set; }

        /// <summary>
        /// 密码
        /// </summary>
        public string Pwd { get; set; }

        /// <summary>
        /// 密钥文件
        /// </summary>
        public string SecretKeyFilePath { get; set; }

        /// <summary>
        /// 阿里OSS存储
        /// </summary>
        public string OssBucket { get; set; }
    }

    /// <summary>
    /// 目标服务器类型
    /// </summary>
    public enum UpDownloadFileAdapterTypeEnum
    {
        /// <summary>
        /// FTP
        /// </summary>
        FTP = 0,
        /// <summary>
        /// SFTP
        /// </summary>
        SFTP = 1,
        /// <summary>
        /// 阿里OSS存储
        /// </summary>
        AliyunOss = 2,
        /// <summary>
        /// Windows认证的Http
        /// </summary>
        WinAuthHttp = 3
    }
}
