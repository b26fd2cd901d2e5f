/*
 * Data-contract records used as SOAP request credentials: the base record holds ApiKey, and the
 * OMS and SCM records add their own string fields.
 */
using System;
using System.Runtime.Serialization;

namespace ZALRAZO.Models
{
    [Serializable]
    [DataContract]
    public record SoapDto
    {
        /// <summary>
        /// TMS的AppKey
        /// </summary>
        [DataMember]
        public string ApiKey { get; set; } 
    }

    /// <summary>
    /// Its three short-named fields carry both DataMember and IgnoreDataMember.
    /// </summary>
    [Serializable]
    [DataContract]
    public record SoapDtoOms : SoapDto
    {
        [DataMember]
        [IgnoreDataMember]
        public string lg { get; set; }

        [DataMember]
        [IgnoreDataMember]
        public string tk { get; set; }

        [DataMember]
        [IgnoreDataMember]
        public string ct { get; set; }
    }

    /// <summary>
    /// Adds token and whgid, each marked with both DataMember and IgnoreDataMember.
    /// </summary>
    [Serializable]
    [DataContract]
    public record SoapDtoScm : SoapDto
    {
        /// <summary>
        /// 身份密钥
        /// </summary>
        [DataMember]
        [IgnoreDataMember]
        public string token { get; set; }

        /// <summary>
        /// 物流中心ID
        /// </summary>
        [DataMember]
        [IgnoreDataMember]
        public string whgid { get; set; }
    }
}
