
/*
 * Stores an open-platform address as a settings-based base URL plus the assigned value, then reads
 * that stored address to tell SCM interfaces from others and to pick the matching token URL.
 */
namespace ZALRAZO.Models.Inbound
{
    /// <summary>
    /// 显示基类
    /// </summary>
    public class InboundMappingBase
    {
        private string _OpenApiUrl;
        /// <summary>
        /// 开放平台地址
        /// </summary>
        public string OpenApiUrl
        {
            get { return _OpenApiUrl; }
            set
            {
                // Case-sensitive check; e.g. "SCM.TMS7.Order" gets the TMS base, "SCM.Stock" the
                // WMS base, and "Order.Get" the AOMS base, each joined with "/".
                if (value.Contains("SCM."))
                {
                    // Unlike the "SCM." check, this one ignores case.
                    if (value.Contains("TMS7.",System.StringComparison.OrdinalIgnoreCase) )
                    {
                        _OpenApiUrl = AppSettingUtility.Instance.Urls.TMSUrl + "/" + value;
                    }
                    else
                    {
                        _OpenApiUrl = AppSettingUtility.Instance.Urls.WMSUrl + "/" + value;
                    }
                }
                else
                {
                    _OpenApiUrl = AppSettingUtility.Instance.Urls.AOMSUrl + "/" + value;
                }
            }
        }
        /// <summary>
        /// 是否是SCM接口
        /// </summary>
        public bool IsWTApi => OpenApiUrl.Contains("SCM.");

        /// <summary>
        /// Token刷新地址
        /// </summary>
        public string TokenUrl
        {
            get
            {
                // Returning early also keeps IsWTApi from reading a null address.
                if (string.IsNullOrEmpty(OpenApiUrl) || AppSettingUtility.Instance.Urls == null)
                {
                    return string.Empty;
                }
                else
                {
                    return IsWTApi
                        ? AppSettingUtility.Instance.Urls.SCMTokenUrl
                        : AppSettingUtility.Instance.Urls.AOMSTokenUrl;
                }
            }
        }
    }
}
