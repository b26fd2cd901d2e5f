namespace ZALRAZO.Models.Inbound.File
{
    /// <summary>
    /// 上传结果到指定目录中间件
    /// </summary>
    public record UploadResultMiddlewareDto : MiddlewareBaseDto
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public UploadResultMiddlewareDto() : base() { }
    }
}
