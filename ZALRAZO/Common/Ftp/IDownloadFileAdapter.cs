using ZALRAZO.Extensions;
using ZALRAZO.Models.Inbound.File;

namespace ZALRAZO.Common.Ftp
{
    /// <summary>
    /// 服务器文件上下载方法
    /// </summary>
    public interface IDownloadFileAdapter
    {
        /// <summary>
        /// 检查文件是否存在
        /// </summary>
        /// <param name="logger">日志</param>
        /// <param name="dto"></param>
        /// <param name="ftpDir">文件路径</param>
        /// <returns></returns>
        bool CheckFileExist(LoggerEx logger, UpDownloadFileAdapterDto dto, string ftpDir, string syncFlag = "");


        /// <summary>
        /// 分解下文件
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="dto"></param>
        /// <param name="ftpDir"></param>
        /// <param name="ftpBakDir"></param>
        /// <param name="localDir"></param>
        void DownLoadFile(LoggerEx logger, UpDownloadFileAdapterDto dto, string ftpDir, string ftpBakDir, string localDir);
        /// <summary>
        /// 上传文件除fliter,文件
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="dto"></param>
        /// <param name="localDir"></param>
        /// <param name="ftpDir"></param>
        void UpLoadFiles(LoggerEx logger, UpDownloadFileAdapterDto dto, string localDir, string ftpDir);

        /// <summary>
        /// local local上传到ftp上
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="dto"></param>
        /// <param name="localPath"></param>
        /// <param name="ftpDir"></param>
        bool UpLoadFile(LoggerEx logger, UpDownloadFileAdapterDto dto, string localPath, string ftpDir);
    }
}
