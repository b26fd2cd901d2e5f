namespace ZALRAZO.Models
{
    /// <summary>
    /// 文件请求基本参数
    /// </summary>
    public abstract record FileRequest : WebWorkRequest
    {
    }
}
