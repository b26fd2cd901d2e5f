namespace ZALRAZO.Models.Inbound.File
{
    /// <summary>
    /// 备份文件中间件
    /// </summary>
    public record BakFileMiddlewareDto : MiddlewareBaseDto
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public BakFileMiddlewareDto() : base() { }
    }
}
