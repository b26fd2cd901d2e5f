/*
 * Builds a uniform response envelope with a success flag, a result code, an optional payload and a
 * message, marked for data-contract, binary and XML serialisation. Callers are expected to use the
 * static factories rather than set properties by hand. Success factories set the flag to true and
 * failure factories set it to false. None of the factories set ResultCode; instead, its getter
 * reports Fail when a stored Success code is paired with a false flag. ApiResultDtoStr fixes the
 * payload to string and re-declares the factories so they return the derived type.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using ZALRAZO.Models.Enums;

namespace ZALRAZO.Models
{
    /// <summary>
    ///     通用返回结果模型
    /// </summary>
    /// <typeparam name="T"></typeparam>
    [Serializable]
    [DataContract]
    [XmlRoot("Response")]
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public record ApiResultDto<T>
    {
        /// <summary>
        /// 成功
        /// </summary>
        private bool _Success;


        /// <summary>
        /// Backing field read only through ResultCode, whose getter can report a different value
        /// from the one stored here.
        /// </summary>
        private ResultCodeEnum _ResultCode;

        [DataMember]
        public bool Success
        {
            get => _Success;
            set => _Success = value;
        }

        [DataMember]
        public ResultCodeEnum ResultCode         
        {
            get
            {
                // A stored Success code becomes Fail on read whenever the flag is false, so an
                // object from a failure factory never reports Success, even though the factories
                // leave the code untouched.
                if (_ResultCode == ResultCodeEnum.Success && !Success)
                    return ResultCodeEnum.Fail;
                return _ResultCode;
            }
            // Stores the value as given; the Fail substitution happens only on read.
            set => _ResultCode = value;
        }

        [DataMember]
        [XmlElement("")]
        public T Result { get; set; }

        [DataMember]
        public string Msg { get; set; }

        /// <summary>
        /// 成功返回结果
        /// </summary>
        /// <param name="msg">返回消息</param>
        /// <returns>ApiResult</returns>
        public static ApiResultDto<T> CreateSuccessResult(string msg = "")
        {
            // Result stays at default(T), which is null for reference types.
            return new ApiResultDto<T>
            {
                Success = true,
                Msg = msg
            };
        }

        /// <summary>
        /// 成功返回结果
        /// </summary>
        /// <param name="t">返回数据</param>
        /// <param name="msg">返回消息</param>
        /// <returns>ApiResult</returns>
        public static ApiResultDto<T> CreateSuccessResult(T t, string msg = "")
        {
            return new ApiResultDto<T>
            {
                Success = true,
                Msg = msg,
                Result = t
            };
        }

        /// <summary>
        /// 成功返回结果并格式化msg
        /// </summary>
        /// <param name="t">返回数据</param>
        /// <param name="msg">返回消息</param>
        /// <returns>ApiResult</returns>
        public static ApiResultDto<T> CreateSuccessResult(T t, string msg, params object[] paras)
        {
            // string.Format runs only when arguments are given, so literal braces in msg pass
            // through unchanged when paras is null or empty. For example, msg "Order {0} saved"
            // with paras ["A1"] gives "Order A1 saved". A null msg with arguments makes
            // string.Format throw.
            return new ApiResultDto<T>
            {
                Success = true,
                Msg = paras == null || paras.Length < 1  ? msg : string.Format(msg, paras),
                Result = t
            };
        }

        /// <summary>
        /// 失败返回结果
        /// </summary>
        /// <param name="msg">返回消息</param>
        /// <returns>ApiResult</returns>
        public static ApiResultDto<T> CreateFailResult(string msg, params object[] paras)
        {
            // Follows the same formatting rule as the success overload and leaves Result at
            // default(T).
            return new ApiResultDto<T>
            {
                Success = false,
                Msg = paras ==null || paras.Length <1 ? msg : string.Format(msg ,paras)
            };
        }

        /// <summary>
        /// 异常的
        /// </summary>
        /// <param name="ex">异常信息</param>
        /// <returns>ApiResult</returns>
        public static ApiResultDto<T> CreateFailResult(Exception ex)
        {
            // Keeps only the exception's Message, so the stack trace and inner exceptions are
            // dropped; a null ex throws NullReferenceException.
            return new ApiResultDto<T>
            {
                Success = false,
                Msg = ex.Message
            };
        }

        /// <summary>
        /// 返回消息和结果
        /// </summary>
        /// <param name="t"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static ApiResultDto<T> CreateFailMsgAndResult(T t, string msg = "")
        {
            // The only failure factory that also carries a payload in Result.
            return new()
            {
                Result = t,
                Success = false,
                Msg = msg
            };
        }
    }
    /// <summary>
    /// 结果是字符串
    /// </summary>
    [Serializable]
    [DataContract]
    public record ApiResultDtoStr : ApiResultDto<string>
    {
        /// <summary>
        /// 成功返回结果
        /// </summary>
        /// <param name="result">返回数据</param>
        /// <returns>ApiResult</returns>
        public new static ApiResultDtoStr CreateSuccessResult(string result = "")
        {
            // Unlike the base single-string overload, the argument goes into Result rather than
            // Msg, and Msg stays null.
            return new ApiResultDtoStr
            {
                Success = true,
                Result = result
            };
        }

        /// <summary>
        /// 异常情况返回
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public new static ApiResultDtoStr CreateFailResult(string msg)
        {
            // Takes no format arguments, so msg is stored verbatim.
            return new ApiResultDtoStr
            {
                Success = false,
                Msg = msg
            };
        }

        /// <summary>
        /// 异常的
        /// </summary>
        /// <param name="ex">异常信息</param>
        /// <returns>ApiResult</returns>
        public new static ApiResultDtoStr CreateFailResult(Exception ex)
        {
            return new ApiResultDtoStr
            {
                Success = false,
                Msg = ex.Message
            };
        }

        /// <summary>
        /// 返回消息和结果
        /// </summary>
        /// <param name="result"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public new static ApiResultDtoStr CreateFailMsgAndResult(string result, string msg = "")
        {
            return new()
            {
                Result = result,
                Success = false,
                Msg = msg
            };
        }

        /// <summary>
        /// 成功返回结果并格式化msg
        /// </summary>
        /// <param name="t">返回数据</param>
        /// <param name="msg">返回消息</param>
        /// <returns>ApiResult</returns>
        public new static ApiResultDtoStr CreateSuccessResult(string t, string msg, params object[] paras)
        {
            // Uses the same formatting rule as the base overload but returns the string-typed
            // record.
            return new ApiResultDtoStr
            {
                Success = true,
                Msg = paras == null || paras.Length < 1 ? msg : string.Format(msg, paras),
                Result = t
            };
        }
    }
}
