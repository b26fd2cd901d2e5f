/*
 * Defines the shared base of inbound HTTP requests and a variant carrying raw request text; under
 * DataContract only DataMember properties serialize, so TransactionId and ContentType do not.
 */
using ZALRAZO.Models.Enums;
using System;
using System.Runtime.Serialization;

namespace ZALRAZO.Models.Inbound.Http
{
    [DataContract]
    public class InboundHttpStringRequest: InboundHttpRequestBase
    {
        /// <summary>
        /// Request原始数据
        /// </summary>
        [DataMember] public string RequestData { get; set; }
        /// <summary>
        /// Overrides the base default, so raw requests assume "xml" unless another content type
        /// string is set.
        /// </summary>
        public override string StrContentType { get; set; } = "xml";
    }
    [DataContract]
    public abstract class InboundHttpRequestBase
    {
        [DataMember] public string Method { get; set; }
        [DataMember] public string ApiKey { get; set; }
        public string TransactionId { get; set; }
        /// <summary>Content-Type：原始字符串 </summary>
        public virtual string StrContentType { get; set; }
        /// <summary>Content-Type：解析后格式</summary>
        public ContentTypeEnum ContentType { get; set; }
        /// <summary>
        /// Nullable, so an unset read start time differs from a real one.
        /// </summary>
        public DateTime? ReadDataBeginTime { get; set; }
    }
}
