namespace ZALRAZO.Models.Enums
{
    /// <summary>
    /// Http请求ContentType枚举
    /// </summary>
    public enum ContentTypeEnum
    {
        /// <summary>
        /// FormData
        /// </summary>
        Formdata = 0,
        /// <summary>
        /// Application/Json
        /// </summary>
        Json = 1,
        /// <summary>
        /// Application/Xml
        /// </summary>
        XmlApplication = 2,
        /// <summary>
        /// Text/Xml
        /// </summary>
        XmlText = 3,
        /// <summary>
        /// 文件流
        /// </summary>
        Steam = 4,
        /// <summary>
        /// url提交表单
        /// </summary>
        FormUrlencoded = 5,
        /// <summary>
        /// 网页接口Head头要求
        /// </summary>
        TextHtml = 6
    }
}
