
namespace ZALRAZO.Models.Inbound.Http
{
    ///<summary>获取Token</summary>
    public record GetTokenMiddlewareDto : MiddlewareBaseDto
    {

    }
}
