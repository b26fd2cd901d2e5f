namespace ZALRAZO.Models
{
    /// <summary>
    /// 传送带项目读取配置文件类
    /// </summary>
    public class AppSettingUtility
    {
        /// <summary>
        /// 单例
        /// </summary>
        public static AppSettingUtility Instance { get; set; }

        /// <summary>
        /// 数据库
        /// </summary>
        public ScmDbDto Db { get; set; }

        /// <summary>
        /// 接口
        /// </summary>
        public BaseUrls Urls { get; set; }

        /// <summary>
        /// redis
        /// </summary>
        public string Redis { get; set; }

        /// <summary>
        /// 异常日志
        /// </summary>
        public ExceptionlessLog Exceptionless { get; set; }

        /// <summary>
        /// 主机ip
        /// </summary>
        public string HostIpPort { get; set; }
    }

    /// <summary>
    /// 异常日志
    /// </summary>
    public class ExceptionlessLog
    {
        /// <summary>
        /// 密钥
        /// </summary>
        public string ApiKey { get; set; }

        /// <summary>
        /// 地址
        /// </summary>
        public string ServerUrl { get; set; }
    }
}
