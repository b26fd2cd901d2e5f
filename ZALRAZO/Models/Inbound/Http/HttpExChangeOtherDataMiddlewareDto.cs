
namespace ZALRAZO.Models.Inbound.Http
{
    /// <summary>转换其他数据</summary>
    public record HttpExChangeOtherDataMiddlewareDto : MiddlewareBaseDto
    {


    }
}
