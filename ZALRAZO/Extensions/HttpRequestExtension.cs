using ZALRAZO.Models.Enums;
using ZALRAZO.Models.Inbound.Http;
using Newtonsoft.Json.Linq;
using System;
using System.Xml;

namespace ZALRAZO.Extensions
{
    /// <summary>
    /// Http请求扩展类
    /// </summary>
    public static class HttpRequestExtension
    {
        /// <summary>
        /// 获取请求Body JToken
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public static JToken Body2JToken(this InboundHttpRequest request)
        {
            // Returns null instead of throwing when the request is missing, the body is blank or
            // the kind is not Json, so callers must check for null.
            if (request?.Body == null || request.Body.IsEmptyTrim() || request.ContentType != ContentTypeEnum.Json)
            {
                return null;
            }

            // A malformed body makes JToken.Parse throw a JsonReaderException.
            return JToken.Parse(request.Body);
        }

        /// <summary>
        /// 获取请求Body XmlDocument
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public static XmlDocument Body2XmlDoc(this InboundHttpRequest request)
        {
            // XmlApplication, XmlText (SOAP) and FormXml bodies are parsed as XML.
            if (request?.Body == null || request.Body.IsEmptyTrim() ||
                (request.ContentType != ContentTypeEnum.XmlApplication && request.ContentType != ContentTypeEnum.XmlText && request.ContentType != ContentTypeEnum.FormXml))
            {
                return null;
            }

            var xmldoc = new XmlDocument();
            xmldoc.LoadXmlStr(request.Body, true);
            return xmldoc;
        }

        /// <summary>
        /// 解析ContentType类型
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        public static ContentTypeEnum GetContentType(this InboundHttpStringRequest dto)
        {
            return GetContentType(dto.StrContentType);
        }

        /// <summary>
        /// 解析ContentType类型
        /// </summary>
        /// <param name="strContentType"></param>
        /// <returns></returns>
        public static ContentTypeEnum GetContentType(this string strContentType)
        {
            // Rules are checked in order and the first match wins. Anything unmatched falls back
            // to Json, so this never yields FormXml, Text or TextHtml.
            if (strContentType.CompareEx("xml") || strContentType.ContainsEx("application/xml", StringComparison.OrdinalIgnoreCase))
            {
                return ContentTypeEnum.XmlApplication;
            }

            if (strContentType.ContainsEx("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
            {
                return ContentTypeEnum.FormUrlencoded;
            }

            if (strContentType.CompareEx("fromData") || strContentType.CompareEx("keyvalue"))
            {
                return ContentTypeEnum.Formdata;
            }

            return ContentTypeEnum.Json;
        }

        /// <summary>
        /// ContentType 内容解析
        /// </summary>
        /// <param name="contentType"></param>
        /// <returns></returns>
        public static string ContentTypeStringEx(this ContentTypeEnum contentType)
        {
            // XmlApplication and FormXml share one header value, and unlisted values get the JSON header.
            switch (contentType)
            {
                case ContentTypeEnum.XmlApplication:
                    return "application/xml;charset=UTF-8";
                case ContentTypeEnum.FormXml:
                    return "application/xml;charset=UTF-8";
                case ContentTypeEnum.XmlText:
                    return "text/xml;charset=UTF-8";
                case ContentTypeEnum.Formdata:
                    return "multipart/form-data;charset=UTF-8";
                case ContentTypeEnum.FormUrlencoded:
                    return "application/x-www-form-urlencoded;charset=UTF-8";
                case ContentTypeEnum.Text:
                    return "text/plain;charset=UTF-8";
                case ContentTypeEnum.TextHtml:
                    return "text/html;charset=UTF-8";
                case ContentTypeEnum.Json:
                default:
                    return "application/json;charset=UTF-8";
            }
        }
        /// <summary>
        /// ContentType 参数名称
        /// </summary>
        /// <param name="contentType"></param>
        /// <param name="defaultParameterName"></param>
        /// <returns></returns>
        public static string ToParameterNameEx(this ContentTypeEnum contentType, string defaultParameterName = "Data")
        {
            // For body kinds, the header string itself is used as the name. For example, Json
            // gives "application/json;charset=UTF-8", while Formdata and FormUrlencoded get
            // defaultParameterName.
            if (contentType.IsParameterBodyEx())
            {
                return contentType.ContentTypeStringEx();
            }

            return defaultParameterName;
        }
        /// <summary>
        /// ContentType 是参数类型
        /// </summary>
        /// <param name="contentType"></param>
        /// <returns></returns>
        public static bool IsParameterBodyEx(this ContentTypeEnum contentType)
        {
            // Formdata, FormUrlencoded, XmlText and any unlisted value are treated as non-body kinds.
            switch (contentType)
            {
                case ContentTypeEnum.Json:
                case ContentTypeEnum.XmlApplication:
                case ContentTypeEnum.FormXml:
                case ContentTypeEnum.Text:
                case ContentTypeEnum.TextHtml:
                    return true;
                default:
                    return false;
            }
        }
    }
}
