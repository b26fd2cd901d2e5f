
namespace ZALRAZO.Models.Inbound.File
{
    /// <summary> 下载对象</summary>
    public record DownLoadMiddlewareDto : MiddlewareBaseDto
    {

    }
}
