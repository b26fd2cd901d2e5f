using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZALRAZO.Common.Sign
{
    /// <summary>
    /// OAuth 1.0 HMAC-SHA1 签名 (RFC 5849)
    /// </summary>
    public class OAuthBase
    {
        /// <summary>
        /// Seconds since 1970-01-01 UTC, as a string.
        /// </summary>
        public string GenerateTimeStamp()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        }

        /// <summary>
        /// A random 32-character hex string.
        /// </summary>
        public string GenerateNonce()
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        }

        /// <summary>
        /// Base64 HMAC-SHA1 signature over "METHOD&amp;enc(url)&amp;enc(params)", keyed with
        /// "enc(consumerSecret)&amp;enc(tokenSecret)". The parameters are the url's query parameters
        /// plus oauth_consumer_key, oauth_nonce, oauth_signature_method (HMAC-SHA1),
        /// oauth_timestamp, oauth_token and oauth_version (1.0), encoded per RFC 3986 and sorted by
        /// name, then value.
        /// </summary>
        /// <param name="url">请求地址,可含查询参数</param>
        /// <param name="consumerKey">用户key</param>
        /// <param name="consumerSecret">租户的secret</param>
        /// <param name="token">用户的accesstoken</param>
        /// <param name="tokenSecret">token的secret</param>
        /// <param name="httpMethod">GET/POST,大写</param>
        /// <param name="timeStamp">时间戳</param>
        /// <param name="nonce">随机字符串</param>
        /// <param name="normalizedUrl">scheme://host[:非默认端口]/path</param>
        /// <param name="normalizedRequestParameters">排序后的参数串 name=value&amp;...</param>
        /// <returns></returns>
        public string GenerateSignature(Uri url, string consumerKey, string consumerSecret, string token, string tokenSecret, string httpMethod, string timeStamp, string nonce, out string normalizedUrl, out string normalizedRequestParameters)
        {
            var parameters = new List<KeyValuePair<string, string>>();
            foreach (string pair in url.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string name = eq < 0 ? pair : pair.Substring(0, eq);
                string value = eq < 0 ? string.Empty : pair.Substring(eq + 1);
                parameters.Add(new KeyValuePair<string, string>(FormDecode(name), FormDecode(value)));
            }
            parameters.Add(new KeyValuePair<string, string>("oauth_consumer_key", consumerKey));
            parameters.Add(new KeyValuePair<string, string>("oauth_nonce", nonce));
            parameters.Add(new KeyValuePair<string, string>("oauth_signature_method", "HMAC-SHA1"));
            parameters.Add(new KeyValuePair<string, string>("oauth_timestamp", timeStamp));
            parameters.Add(new KeyValuePair<string, string>("oauth_token", token));
            parameters.Add(new KeyValuePair<string, string>("oauth_version", "1.0"));

            normalizedRequestParameters = string.Join("&", parameters
                .Select(p => new { Name = Encode(p.Key), Value = Encode(p.Value) })
                .OrderBy(p => p.Name, StringComparer.Ordinal)
                .ThenBy(p => p.Value, StringComparer.Ordinal)
                .Select(p => p.Name + "=" + p.Value));

            normalizedUrl = url.Scheme.ToLowerInvariant() + "://" + url.Host.ToLowerInvariant();
            if (!url.IsDefaultPort)
            {
                normalizedUrl += ":" + url.Port;
            }
            normalizedUrl += url.AbsolutePath;

            string signatureBase = httpMethod.ToUpperInvariant() + "&" + Encode(normalizedUrl) + "&" + Encode(normalizedRequestParameters);
            string key = Encode(consumerSecret) + "&" + Encode(tokenSecret);
            using (var hmac = new HMACSHA1(Encoding.ASCII.GetBytes(key)))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(signatureBase)));
            }
        }

        /// <summary>
        /// RFC 3986 percent-encoding of the UTF-8 bytes: all but A-Z a-z 0-9 - . _ ~, upper-case hex.
        /// </summary>
        private static string Encode(string value)
        {
            return string.IsNullOrEmpty(value) ? string.Empty : Uri.EscapeDataString(value);
        }

        private static string FormDecode(string value)
        {
            return Uri.UnescapeDataString(value.Replace('+', ' '));
        }
    }
}
