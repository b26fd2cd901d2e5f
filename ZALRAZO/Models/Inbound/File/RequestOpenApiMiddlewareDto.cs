namespace ZALRAZO.Models.Inbound.File
{
    /// <summary>
    /// 发送原消息
    /// </summary>
    public record RequestOpenApiMiddlewareDto : MiddlewareBaseDto
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public RequestOpenApiMiddlewareDto() : base() { }

    }
}
