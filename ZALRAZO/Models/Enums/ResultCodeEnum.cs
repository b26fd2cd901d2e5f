using System;
using System.Xml.Serialization;

namespace ZALRAZO.Models.Enums
{
    /// <summary>
    ///  返回代码枚举
    /// </summary>
    [Serializable]
    public enum ResultCodeEnum
    {
        /// <summary>
        /// 强制终止步骤
        /// </summary>
        [XmlEnum("-1")]
        Stop = -1,

        /// <summary>
        /// 正常
        /// </summary>
        [XmlEnum("0")]
        Success = 0,

        /// <summary>
        /// 参数错误
        /// </summary>
        [XmlEnum("1")]
        Args = 1,

        /// <summary>
        /// token错误
        /// </summary>
        [XmlEnum("2")]
        Token = 2,

        /// <summary>
        /// Oapi错误
        /// </summary>
        [XmlEnum("3")]
        Oauth = 3,

        /// <summary>
        /// 限制错误
        /// </summary>
        [XmlEnum("4")]
        MaxLimit = 4,

        /// <summary>
        /// 业务错误
        /// </summary>
        [XmlEnum("5")]
        Business = 5,

        /// <summary>
        /// 其他错误
        /// </summary>
        [XmlEnum("99")]
        Fail = 99
    }
}
