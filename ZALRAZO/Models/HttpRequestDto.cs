/*
 * Splits an HTTP request's inputs into query, header, body and relay parameter sets; each set
 * holds a string dictionary and can produce a new dictionary with its values optionally
 * URL-encoded.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;

namespace ZALRAZO.Models
{
    /// <summary>
    /// 封装HTTP请求类
    /// </summary>
    public record HttpRequestDto
    {
        /// <summary>
        /// 查询参数
        /// </summary>
        public HttpRequestParameterDto QueryParameter { get; set; }

        /// <summary>
        /// 请求头参数
        /// </summary>
        public HttpRequestParameterDto HeaderParameter { get; set; }

        /// <summary>
        /// 请求正文参数
        /// </summary>
        public HttpRequestParameterDto BodyParameter { get; set; }

        /// <summary>
        ///中继参数
        /// </summary>
        public HttpRequestParameterDto TempParameter { get; set; }
    }

    /// <summary>
    /// Http请求参数
    /// </summary>
    public record HttpRequestParameterDto
    {
        /// <summary>
        /// 是否url编码
        /// </summary>
        public bool IsUrlEnCode { get; set; }

        /// <summary>
        /// 参数字典
        /// </summary>
        public Dictionary<string, string> Parameters { get; set; }

        /// <summary>
        /// 获取查询参数字典对象
        /// </summary>
        public Dictionary<string, string> GetDicParameter()
        {
            // Returns null rather than an empty dictionary when there are no parameters, so
            // callers must check for null.
            if (this == null || this.Parameters == null || !this.Parameters.Any())
                return null;
            var result = new Dictionary<string, string>();
            foreach (var item in Parameters)
            {
                var key = item.Key;
                var value = item.Value;
                // A pair is dropped only when both key and value are empty; an empty key with a
                // non-empty value is still copied.
                if (string.IsNullOrEmpty(key) && string.IsNullOrEmpty(value))
                    continue;
                // Only values are encoded, as UTF-8, and keys stay as given; for example "a b&c"
                // becomes "a+b%26c".
                if (IsUrlEnCode)
                    value = HttpUtility.UrlEncode(value, Encoding.UTF8);
                if (result.ContainsKey(key))
                    result[key] = value;
                else
                    result.Add(key, value);
            }
            // The result is a separate dictionary, so adding to or changing it does not alter
            // Parameters.
            return result;
        }
    }
}
