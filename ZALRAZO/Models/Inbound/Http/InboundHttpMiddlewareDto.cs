namespace ZALRAZO.Models.Inbound.Http
{
    /// <summary>
    /// 中间件配置
    /// </summary>
    public record InboundHttpMiddlewareDto
    {
        /// <summary>
        /// 验证配置
        /// </summary>
        public HttpValidateMiddlewareDto ValidateDto { get; set; }

        /// <summary>
        /// 解密配置
        /// </summary>
        public HttpDecryptMiddlewareDto DecryptDto { get; set; }

        /// <summary>
        /// 数据转换配置
        /// </summary>
        public HttpDtoExchangeMiddlewareDto DtoExchangeDto { get; set; }

        /// <summary>
        /// 其他数据交换配置
        /// </summary>
        public HttpExChangeOtherDataMiddlewareDto ExChangeOtherDataDto { get; set; }

        /// <summary>
        /// 结果返回配置
        /// </summary>
        public HttpResultMiddlewareDto ResultDto { get; set; }
        /// <summary>
        /// 字段映射配置
        /// </summary>
        public InboundFieldMappingMiddlewareDto FieldMappingDto { get; set; }
        /// <summary>
        /// 调用Open接口配置
        /// </summary>
        public HttpRequestOpenApiMiddlewareDto RequestOpenApiDto { get; set; }
        /// <summary>
        /// 获取Token配置
        /// </summary>
        public GetTokenMiddlewareDto GetTokenDto { get; set; }
    }

    /// <summary>
    /// http验证中间件
    /// </summary>
    public record HttpValidateMiddlewareDto : MiddlewareBaseDto
    {}

    /// <summary>
    /// http执行结果返回
    /// </summary>
    public record HttpResultMiddlewareDto : MiddlewareBaseDto
    {}



}
