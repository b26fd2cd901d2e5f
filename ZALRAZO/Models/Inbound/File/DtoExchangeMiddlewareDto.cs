namespace ZALRAZO.Models.Inbound.File
{
    /// <summary>
    /// 中间件对象之间数据转换
    /// </summary>
    public record DtoExchangeMiddlewareDto : MiddlewareBaseDto
    {
        /// <summary>
        /// 默认构造函数
        /// </summary>
        public DtoExchangeMiddlewareDto() { }
    }
}
