namespace ZALRAZO.Models.Inbound.File
{
    /// <summary>
    /// 获取Token
    /// </summary>
    public record GetTokenMiddlewareDto : MiddlewareBaseDto
    {
        /// <summary>
        /// 默认构造函数
        /// </summary>
        public GetTokenMiddlewareDto() : base() { }
    }
}
