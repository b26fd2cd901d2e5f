namespace ZALRAZO.Models.Inbound.File
{
    /// <summary>
    /// 发送邮件
    /// </summary>
    public record SendEmailMiddlewareDto : MiddlewareBaseDto
    {
        /// <summary>
        /// 默认构造函数
        /// </summary>
        public SendEmailMiddlewareDto() : base() { }

        /// <summary>
        /// 邮件信息
        /// </summary>
        public EmailDto Email { get; set; }
    }
}
