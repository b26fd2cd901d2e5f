
/*
 * Names the request parameter holding data for Dto exchange.
 */
namespace ZALRAZO.Models.Inbound.Http
{
    ///<summary>Dto对象转换</summary>
    public record HttpDtoExchangeMiddlewareDto : MiddlewareBaseDto
    {
        public string DataParamName { get; set; }
    }
}
