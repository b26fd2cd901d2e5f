namespace ZALRAZO.Models.Inbound.File
{
    ///<summary>获取文件内容</summary>
    public record GetFileContentMiddlewareDto : MiddlewareBaseDto
    {


    }
}
