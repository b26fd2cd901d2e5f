namespace ZALRAZO.Models
{
    /// <summary>
    /// 入站接收文件请求参数
    /// </summary>
    public record InboundFileRequest : FileRequest
    {

        /// <summary>
        ///  配置注册用的唯一标识符
        /// </summary>
        public override string InterfaceKey => TTID + ".Inbound.File." + Interface;

        /// <summary>
        /// 日志KEY
        /// </summary>
        public override string LogKey => TTID + ".Inbound.File." + JobName + "(" + Interface + ")";
    }
}
