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
        TextHtml = 6,
        /// <summary>
        /// 表单中的Xml
        /// </summary>
        FormXml = 7,
        /// <summary>
        /// Text/Plain
        /// </summary>
        Text = 8,
        /// <summary>
        /// Xml,值带CDATA
        /// </summary>
        XMLwithCDATA = 9,
        /// <summary>
        /// B2b Json
        /// </summary>
        B2bJson = 10,
        /// <summary>
        /// 无
        /// </summary>
        None = 11
    }
}
