namespace ZALRAZO.Models.Inbound.File
{
    /// <summary>
    /// 验证Dto
    /// </summary>
    public record ValidateFileMiddlewareDto : MiddlewareBaseDto
    {
        /// <summary>
        /// 默认构造函数
        /// </summary>
        public ValidateFileMiddlewareDto() : base()
        { }
    }
}
