
namespace ZALRAZO.Models.Inbound.Http
{
    ///<summary>Http请求OpenApi</summary>
    public record HttpRequestOpenApiMiddlewareDto : MiddlewareBaseDto
    {


    }
}
