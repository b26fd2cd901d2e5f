namespace ZALRAZO.Models
{
    /// <summary>
    /// 接收出站发送文件请求参数
    /// </summary>
    public record OutboundFileRequest : FileRequest
    {
        /// <summary>
        /// 注册自动编号用的唯一标识符
        /// </summary>
        public override string InterfaceKey => TTID + ".Outbound.File.." + Interface;

        /// <summary>
        /// 日志KEY
        /// </summary>
        public override string LogKey => TTID + ".Outbound.File." + JobName + "(" + Interface + ")";
    }
}
