/*
 * Builds an AppSettingUtility in one of two ways. One reads connection strings, service URLs, the
 * host address and logging keys from an IConfiguration. The other deserializes a JSON string with
 * Newtonsoft.Json. ConsulHelper.PullAppSettingsForConsul uses the JSON overload to replace
 * AppSettingUtility.Instance with the copy stored in Consul, and PutAppSettingsForConsul writes
 * that copy from the same type, so the two overloads must describe one shape. Consts holds named
 * constants; DefaultZalrazoPort is the one both helpers fall back on when a host port is missing.
 */
using ZALRAZO.Extensions;
using ZALRAZO.Models;
using Microsoft.Extensions.Configuration;

namespace ZALRAZO.Common
{
    public static class AppSettingHelper
    {
        /// <summary>
        /// Each setting is read by its colon-separated configuration path. A key that is absent
        /// yields null in the DTO rather than an error, so nothing here checks that required
        /// connection strings exist.
        /// </summary>
        public static AppSettingUtility Load(IConfiguration configuration)
        {
            AppSettingUtility appSettingUtility = new AppSettingUtility();
            ScmDbDto dto = new ScmDbDto
            {
                DbType = configuration["ConnectionStrings:DbType"],
                RoleManageConnectionString = configuration["ConnectionStrings:RoleManage"],
                ScmCloudConnectionString = configuration["ConnectionStrings:ScmCloud"],
                LogConnectionString = configuration["ConnectionStrings:Log"],
                TmsConnectionString = configuration["ConnectionStrings:TMS"],
                ScmConfigrationConnectionString = configuration["ConnectionStrings:ScmConfigration"]
            };
            appSettingUtility.Db = dto;
            appSettingUtility.Redis = configuration["ConnectionStrings:Redis"];
            BaseUrls urls = new BaseUrls
            {
                WMSUrl = configuration["WMSUrl"],
                TMSUrl = configuration["TMSUrl"]
            };
            // SCMUrl is used only as a fallback. WMSUrl and TMSUrl each take it when their own
            // value is empty or blank by IsEmptyTrim, and each is checked independently of the
            // other.
            string url = configuration["SCMUrl"];
            if (urls.WMSUrl.IsEmptyTrim())
            {
                urls.WMSUrl = url;
            }
            if (urls.TMSUrl.IsEmptyTrim())
            {
                urls.TMSUrl = url;
            }
            // AOMSUrl and ConsulUrl have no fallback and stay null when absent.
            urls.AOMSUrl = configuration["AOMSUrl"];
            urls.ConsulUrl = configuration["ConsulUrl"];
            appSettingUtility.Urls = urls;
            appSettingUtility.HostIpPort = configuration["HostIpPort"];
            // A host given without a port gets the default port appended, so "myhost" becomes
            // "myhost:20032". A value that already contains ":" is kept as is. An empty HostIpPort
            // stays empty here, which lets ConsulHelper.GetHostIp notice it later and work out the
            // address itself.
            if (appSettingUtility.HostIpPort.IsNotEmptyTrim() && !appSettingUtility.HostIpPort.ContainsEx(":"))
            {
                appSettingUtility.HostIpPort += $":{Consts.ConstPort.DefaultZalrazoPort}";
            }
            ExceptionlessLog log = new ExceptionlessLog
            {
                ApiKey = configuration["Exceptionless:ApiKey"],
                ServerUrl = configuration["Exceptionless:ServerUrl"]
            };
            appSettingUtility.Exceptionless = log;
            return appSettingUtility;
        }

        /// <summary>
        /// Unlike the IConfiguration overload, this applies no URL fallback and no port defaulting;
        /// the JSON is taken exactly as stored, as PutAppSettingsForConsul serialized it.
        /// </summary>
        public static AppSettingUtility Load(string strJson)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<AppSettingUtility>(strJson);
        }
    }
    public class Consts
    {
        public class ConstLog
        {
            public const string Log_GlobalSystemLog = "Global.SystemLog";

            public const string Log_GlobalConfigLog = "Global.ConfigLog";

            public const string Log_InboundApi = "Inbound.Api";
        }
        public class ConstPort
        {
            /// <summary>
            /// DEC端口
            /// </summary>
            public const int DefaultZalrazoPort = 20032;

            /// <summary>
            /// Web端口
            /// </summary>
            public const int DefaultZalrazoWebPort = 20033;
            /// <summary>
            /// Consul端口
            /// </summary>
            public const int DefaultConsulPort = 8500;
        }
        public class ConstTimeOut
        {
            /// <summary>
            /// 请求单个OpeInterval最大超时时长
            /// </summary>
            public const int RequestOpeApiOnceTimeOutMilliSecond = 16 * 1000 * 60;

            /// <summary>
            /// 请求单个FeedbackApi最大超时时长
            /// </summary>
            public const int RequestFeebackApiOnceTimeOutMilliSecond = 30 * 1000 * 60;
            /// <summary>
            /// Redis缓冲时间4小时
            /// </summary>
            public const int RedisExpiredSeconds = 4 * 3600;
        }
        public class ConstCache
        {
            /// <summary>
            /// HTTP接入缓存
            /// </summary>
            public const string CacheKey_Inbound_Http = "Inbound.Http";

            /// <summary>
            /// 文件接入缓存
            /// </summary>
            public const string CacheKey_Inbound_File = "Inbound.File";

            /// <summary>
            /// HTTP输出缓存
            /// </summary>
            public const string CacheKey_Outbound_Http = "Outbound.Http";

            /// <summary>
            /// DB输出缓存
            /// </summary>
            public const string CacheKey_Outbound_Db = "Outbound.Db";
        }

        public class ContentTypes
        {
            public const string Formdata = "multipart/form-data";
            public const string Json = "application/json";
            public const string XmlApplication = "application/xml";
            public const string XmlText = "text/xml";
            public const string Steam = "application/octet-stream";
            public const string FormUrlencoded = "application/x-www-form-urlencoded";
        }

        public const string DefaultCorsName = "DefaultCors";

        /// <summary>
        /// 钉钉机器人推送KEY
        /// </summary>
        public const string RobotMsgKey = "接口平台消息通知";

        public const int MaxThreadCount = 50;
        public const int OnceExecSqlCount = 1000;
    }
}
