namespace ZALRAZO.Models
{
    /// <summary>
	///  出站Db请求参数
	/// </summary>
    public record OutboundDbRequest : WebWorkRequest
    {
        /// <summary>
        /// 配置注册用的唯一标识符
        /// </summary>
        public override string InterfaceKey => TTID + ".Outbound.Db." + Interface;

        /// <summary>
        /// 日志KEY
        /// </summary>
        public override string LogKey => TTID + ".Outbound.Db." + JobName + "(" + Interface + ")";
    }
}
