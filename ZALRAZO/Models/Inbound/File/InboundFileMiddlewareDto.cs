using ZALRAZO.Models.Inbound.Http;

namespace ZALRAZO.Models.Inbound.File
{
    /// <summary>常规文件中间件数据</summary>
    public record InboundFileMiddlewareDto
    {
        ///<summary>下载</summary>
        public DownLoadMiddlewareDto DownLoad { get; set; }
        ///<summary>文件内容</summary>
        public GetFileContentMiddlewareDto GetFileContent { get; set; }
        ///<summary>文件数据验证</summary>
        public ValidateFileMiddlewareDto ValidateFile { get; set; }
        ///<summary>对象转换中间件</summary>
        public DtoExchangeMiddlewareDto DtoExchange { get; set; }
        ///<summary>其他数据转换</summary>
        public ExChangeOtherDataMiddlewareDto ExChangeOtherData { get; set; }

        ///<summary>请求API</summary>
        public RequestOpenApiMiddlewareDto RequestOpenApiDto { get; set; }
        ///<summary>上传文件记录</summary>
        public UploadResultMiddlewareDto UploadResult { get; set; }
        ///<summary>邮箱中间件数据</summary>
        public SendEmailMiddlewareDto SendEmail { get; set; }
        ///<summary>备份文件</summary>
        public BakFileMiddlewareDto BakFile { get; set; }
        ///<summary>字段映射中间件Dto</summary>
        public InboundFieldMappingMiddlewareDto FieldMappingDto { get; set; }
        /// <summary>获取Token</summary>
        public GetTokenMiddlewareDto GetTokenDto { get; set; }


    }
}
