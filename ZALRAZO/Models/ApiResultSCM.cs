using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace ZALRAZO.Models
{
    /// <summary>
    /// 新的接口调用方法
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    [SuppressMessage("ReSharper", "MergeConditionalExpression")]
    public record ApiBaseResultSCM
    {
        /// <summary>
        /// Starts at minus one so that an unset code can be told apart from zero, which means
        /// success.
        /// </summary>
        private int _resultCode = -1;

        /// <summary>
        /// 状态 8:序列化失败 1:转换为序列化数据失败 2:TMS状态异常 3:Sql异常 4:redis异常 5:接口未找到 6:请求签名/token/ttid为空 7:SCM系统处理出现问题 9:依赖模块返回故障 11:cas认证异常 16:入参异常，其他：自定义状态编码
        /// </summary>
        [DataMember]
        public int resultCode
        {
            // Minus one marks a code that was never assigned, and it is reported as 99. Any
            // explicitly set value, zero included, is returned as is.
            get => _resultCode != -1 ? _resultCode : 99;
            set => _resultCode = value;
        }

        /// <summary>
        /// resultCode=0时为true 否则为false
        /// </summary>
        [DataMember]
        public bool flag => resultCode == 0;

        /// <summary>
        /// 请求结果信息 如果resultCode=0时为"success"
        /// </summary>
        [DataMember]
        public string msg { get; set; }

        /// <summary>
        /// The routing fields below are skipped by XmlSerializer but are still included in
        /// data-contract output.
        /// </summary>
        [DataMember]
        [XmlIgnore]
        public string token { get; set; }

        [DataMember]
        [XmlIgnore]
        public string ttid { get; set; }

        [DataMember]
        [XmlIgnore]
        public string domain { get; set; }

        [DataMember]
        [XmlIgnore]
        public string transactionId { get; set; }

        /// <summary>
        /// 请求标识
        /// </summary>
        [XmlIgnore]
        public string RequestId { get; set; }
    }

    /// <summary>
    /// 新的接口调用方法
    /// </summary>
    [Serializable]
    [XmlRoot("ApiResult")]
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public record ApiResultSCM : ApiBaseResultSCM
    {
        /// <summary>
        /// 数据
        /// </summary>
        [DataMember]
        public object data { get; set; }
    }

    /// <summary>
    /// 新的接口调用方法
    /// </summary>
    /// <typeparam name="T"></typeparam>
    [Serializable]
    [XmlRoot("ApiResult")]
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public record ApiResultSCM<T> : ApiBaseResultSCM
    {
        /// <summary>
        /// 数据
        /// </summary>
        [DataMember]
        [SoapAttribute(AttributeName = "Result1")]
        public T data { get; set; }
    }
}
