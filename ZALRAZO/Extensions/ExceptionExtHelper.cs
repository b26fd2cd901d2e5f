/*
 * Builds one error string from an exception: its stack trace followed by a comma, then the inner
 * exception's message when it exists and is not empty, or else the exception's own message. A null
 * exception gives an empty string.
 */
using System;

namespace ZALRAZO.Extensions
{
    /// <summary>
    /// Exception异常的扩展类
    /// </summary>
    public static class ExceptionExtHelper
    {
        /// <summary>
        /// 获取异常信息
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        public static string GetExMsg(this Exception ex)
        {
            if (ex == null)
            {
                return string.Empty;
            }

            var result = string.Empty;
            if (!string.IsNullOrEmpty(ex.StackTrace))
            {
                result = ex.StackTrace + ",";
            }

            // Only one level of inner exception is read. A stack "at Run()" with an inner message
            // "disk full" gives "at Run(),disk full".
            if (ex.InnerException != null && !string.IsNullOrEmpty(ex.InnerException.Message))
            {
                result += ex.InnerException.Message;
            }
            else
            {
                result += ex.Message;
            }

            return result;
        }
    }
}
