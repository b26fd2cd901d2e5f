/*
 * Holds the base service addresses and derives both token endpoints from TMSUrl.
 */
namespace ZALRAZO.Models
{
    /// <summary>
    /// 基础服务Url集合
    /// </summary>
    public record BaseUrls
    {
        //内网和外网接口地址
        public string TMSUrl { get; set; }

        public string WMSUrl { get; set; }

        public string AOMSUrl { get; set; }

        public string ConsulUrl { get; set; }

        /// <summary>
        /// Plain concatenation, so a trailing slash on TMSUrl yields a double slash.
        /// </summary>
        public string SCMTokenUrl => TMSUrl + "/SCM.TMS7.WebApi/Oauth/GetToken";

        public string AOMSTokenUrl => TMSUrl + "/SCM.TMS7.WebApi/Oauth/GetRpcToken";
    }
}
