namespace ZALRAZO.Models
{
    /// <summary>
	///  出站Http请求参数
	/// </summary>
    public record OutboundHttpRequest : WebWorkRequest
    {
        /// <summary>
        /// 配置注册用的唯一标识符
        /// </summary>
        public override string InterfaceKey => TTID + ".Outbound.Http." + Interface;

        /// <summary>
        /// 日志KEY
        /// </summary>
        public override string LogKey => TTID + ".Outbound.Http." + JobName + "(" + Interface + ")";
    }
}
