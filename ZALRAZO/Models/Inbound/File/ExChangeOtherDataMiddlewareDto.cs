namespace ZALRAZO.Models.Inbound.File
{
    /// <summary>
    /// 转换原消息数据
    /// </summary>
    public record ExChangeOtherDataMiddlewareDto : MiddlewareBaseDto
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public ExChangeOtherDataMiddlewareDto() : base() { }
    }
}
