/*
 * Supplies stateless helpers for building request signatures and encoded payloads. Most hashes and
 * signatures work on the UTF-8 bytes of the input, and each call creates its own crypto object.
 * The DES methods instead use the caller's Encoding for the text, the key and the IV alike, and
 * take only the first 8 characters of each. The only shared state is the public _IV array, which
 * DesDecrypt falls back to when no IV string is given. Output format is chosen per method:
 * lowercase or uppercase hex, or Base64.
 */
using CSRedis;
using Consul;
using ZALRAZO.Common.Sign;
using ZALRAZO.Extensions;
using ZALRAZO.Models;
using ZALRAZO.Models.MsgRobot;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;
using XC.RSAUtil;

namespace ZALRAZO.Common
{
    /// <summary>
    /// 签名助手类
    /// </summary>
    public class SignHelper
    {
        /// <summary>
        /// 获取时间戳
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static long GetTimeStamp(DateTime? dateTime = null)
        {
            // A null argument means now. A DateTime already of Kind Utc is left as it is by
            // ToUniversalTime.
            dateTime = dateTime ?? DateTime.Now;
            dateTime = dateTime.Value.ToUniversalTime();
            // Subtracts a fixed tick offset and divides by 10,000,000 ticks per second. The
            // integer division drops any fraction of a second.
            long ts = (dateTime.Value.Ticks - 621355968000000000L) / 10000000;
            return ts;
        }

        #region  Base64转码处理

        /// <summary>
        /// 将string 做Base64取码
        /// </summary>
        /// <param name="data">需进行加密的内容</param>
        /// <param name="encoding">编码支持UTF8 GBK</param>
        /// <returns></returns>
        public static string GetBase64Str(string data, Encoding encoding)
        {
            // Accepts any Encoding, so the same text gives different Base64 under UTF-8 and GBK.
            // Base64ToString must be called with the same Encoding.
            return Convert.ToBase64String(encoding.GetBytes(data));
        }

        /// <summary>
        /// Base64字符转字符串
        /// </summary>
        /// <param name="StrBase64"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public static string Base64ToString(string StrBase64, Encoding encoding)
        {
            return encoding.GetString(Convert.FromBase64String(StrBase64));
        }


        #endregion

        #region Md5加密
        /// <summary>
        /// 获取UrlEncode的Md5 Base64字符串
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        public static string URLEncodeMd5Base64(string content, bool isJavaUrlEncode = false)
        {
            // URL-encodes first, using the Java-style or the .NET-style encoder, then hashes. The
            // digest therefore depends on which encoder is chosen.
            string str_md5_in = isJavaUrlEncode ? content.ToJavaUrlEncodeString() : content.ToUrlEncodeString();

            var md5 = new MD5CryptoServiceProvider();
            // 此处编码指定以前一直用这个编码,不再改了
            var output = Convert.ToBase64String(md5.ComputeHash(Encoding.UTF8.GetBytes(str_md5_in)));
            // An MD5 digest is 16 bytes, so the Base64 result is always 24 characters.
            return output;
        }

        /// <summary>
        /// Md5加密
        /// </summary>
        /// <param name="content"></param>
        /// <param name="isUpper"></param>
        /// <returns></returns>
        public static string Md5(string content, bool isUpper = false)
        {
            var md5 = MD5.Create();//实例化一个md5对像
                                   //加密后是一个字节类型的数组，这里要注意编码UTF8/Unicode等的选择  
            var md5Str = "";
            byte[] md5s = md5.ComputeHash(Encoding.UTF8.GetBytes(content));
            //遍历    
            for (int i = 0; i < md5s.Length; i++)
            {
                // Each byte becomes two hex digits, giving 32 characters. "X2" gives uppercase and
                // "x2" lowercase.
                md5Str += md5s[i].ToString(isUpper ? "X2" : "x2");
            }
            return md5Str;
        }


        #endregion

        #region Rsa加密
        /// <summary>
        /// BasicAuthentication编码
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="pwd"></param>
        /// <returns></returns>
        public static string BasicAuthentication(string userName, string pwd)
        {
            string s = Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + pwd));
            // For example user "a" and password "b" encode "a:b" to "YTpi", giving "Basic YTpi".
            return "Basic " + s;
        }


        /// <summary>
        /// RSA 1024加密
        /// </summary>
        /// <param name="content"></param>
        /// <param name="publicKey"></param>
        /// <param name="privateKey"></param>
        /// <returns></returns>
        public static string RSAPkcs8Sign(string content, string publicKey, string privateKey, bool isReturnBase64 = false)
        {
            // Signs with SHA1 and PKCS#1 v1.5 padding, passing 1024 as the key size to
            // RsaPkcs8Util.
            var sign = new RsaPkcs8Util(Encoding.UTF8, publicKey, privateKey, 1024).SignDataGetBytes(content, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);

            string result;
            if (isReturnBase64)
            {
                result = Convert.ToBase64String(sign);
            }
            else
            {
                // Convert.ToHexString gives uppercase hex, two characters per signature byte.
                result = Convert.ToHexString(sign);
            }
            return result;
        }

        /// <summary>
        /// rsa加密
        /// </summary>
        /// <param name="content"></param>
        /// <param name="publicKey"></param>
        /// <param name="privateKey"></param>
        /// <returns></returns>
        public static string RSAPkcs8Encrypt(string content, string publicKey, string privateKey)
        {
            var rsaUtil = new RsaPkcs8Util(Encoding.UTF8, publicKey, privateKey);
            // The length test counts characters of content, not encoded bytes. Longer text goes
            // through the chunked EncryptBigData path, shorter text through a single Encrypt.
            if (content.Length > 117)
            {
                return rsaUtil.EncryptBigData(content, RSAEncryptionPadding.Pkcs1);
            }
            else
            {
                return rsaUtil.Encrypt(content, RSAEncryptionPadding.Pkcs1);
            }
        }

        /// <summary>
        /// rsa解密
        /// </summary>
        /// <param name="content"></param>
        /// <param name="publicKey"></param>
        /// <param name="privateKey"></param>
        /// <returns></returns>
        public static string RSAPkcs8Decrypt(string content, string publicKey, string privateKey)
        {
            // Unlike RSAPkcs8Encrypt, this passes 1024 as the key size. The length test is on the
            // ciphertext string.
            var rsaUtil = new RsaPkcs8Util(Encoding.UTF8, publicKey, privateKey, 1024);
            if (content.Length > 117)
            {
                return rsaUtil.DecryptBigData(content, RSAEncryptionPadding.Pkcs1);
            }
            else
            {
                return rsaUtil.Decrypt(content, RSAEncryptionPadding.Pkcs1);
            }
        }
        #endregion

        #region Hmac加密

        /// <summary>
        /// HMACSHA1加密文本
        /// </summary>
        /// <param name="text"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string HMACSHA1String(string text, string key)
        {
            var hmacsha1 = new HMACSHA1();
            hmacsha1.Key = Encoding.UTF8.GetBytes(key);

            byte[] bytes = Encoding.UTF8.GetBytes(text);
            byte[] hash = hmacsha1.ComputeHash(bytes);

            StringBuilder hashString = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                // Lowercase hex of the 20-byte HMAC-SHA1 digest, which is 40 characters.
                hashString.AppendFormat("{0:x2}", hash[i]);
            }
            return hashString.ToString();
        }


        /// <summary>
        /// HMACSHA1加密值后base64编码返回
        /// </summary>
        /// <param name="text"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string HMACSHA1Base64String(string text, string key)
        {
            var hmacsha1 = new HMACSHA1();
            hmacsha1.Key = Encoding.UTF8.GetBytes(key);
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            byte[] hash = hmacsha1.ComputeHash(bytes);
            // A 20-byte digest in Base64 is always 28 characters.
            return Convert.ToBase64String(hash);
        }
        #endregion
        #region OauthV1 签名

        /// <summary>
        /// 获取Oauth1.0的认证请求头
        /// </summary>
        /// <param name="url">oauth请求地址</param>
        /// <param name="httpMethod">Get/POST</param>
        /// <param name="realm">领域</param>
        /// <param name="oauth_consumer_key">用户key</param>
        /// <param name="oauth_token">用户的accesstoken</param>
        /// <param name="oauth_consumer_Secret">租户的secret</param>
        /// <param name="oauth_token_Secret">站点用户唯一的token(存储站点的)</param>
        /// <param name="oauth_signature_method"></param>
        /// <param name="oauth_version"></param>
        /// <returns></returns>
        public static string GetOauthV1Header(string url, string httpMethod, string realm, string oauth_consumer_key, string oauth_token, string oauth_consumer_Secret, string oauth_token_Secret, string oauth_signature_method = "HMAC-SHA1", string oauth_version = "1.0")
        {
            Uri uri = new Uri(url);//实际的URL

            var oauth = new OAuthBase();

            // The timestamp and nonce are generated once and used both in the signature and in the
            // header. They must match or the server rejects the signature.
            string timeStamp = oauth.GenerateTimeStamp();//时间戳

            string nonce = oauth.GenerateNonce();

            string normalizedUrl;
            string normalizedRequestParameters;
            //签名sign
            string oauthSignature = oauth.GenerateSignature(uri,
                                            oauth_consumer_key,
                                            oauth_consumer_Secret,
                                            oauth_token,
                                            oauth_token_Secret,
                                            httpMethod.ToUpper(),
                                            timeStamp,
                                            nonce,
                                            out normalizedUrl,
                                            out normalizedRequestParameters);
            // 这是Postman的bug,传的sign中有加号替换成%2B它才可以
            if (oauthSignature.Contains("+"))
            {
                oauthSignature = oauthSignature.Replace("+", "%2B");
            }

            // Values are inserted as given inside double quotes and joined by commas, with realm
            // last. Apart from '+' in the signature, nothing is escaped here.
            string headerStr = "OAuth " +
                            "oauth_signature=\"" + oauthSignature + "\"," +//签名
                            "oauth_version=\"" + oauth_version + "\"," +//oauth版本
                            "oauth_nonce=\"" + nonce + "\"," +//随机字符串
                            "oauth_signature_method=\"" + oauth_signature_method + "\"," + //算法
                            "oauth_consumer_key=\"" + oauth_consumer_key + "\"," +//用户key
                            "oauth_token=\"" + oauth_token + "\"," +//用户token
                            "oauth_timestamp=\"" + timeStamp + "\"," +//时间戳
                            "realm=\"" + realm + "\"";//区域

            return headerStr;
        }


        #endregion
        #region DesEncodeBytes 加密


        /// <summary>
        /// 不支持URLEncode和UTF8的需求,只能在这里提供了
        /// </summary>
        /// <param name="pToEncrypt"></param>
        /// <param name="sKey"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public static byte[] DesEncryptBytes(string pToEncrypt, string sKey, Encoding encoding, string iv = "")
        {
            byte[] inputByteArray = encoding.GetBytes(pToEncrypt);
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            des.Mode = CipherMode.ECB;
            // Uses at most the first 8 characters of the key. DES needs exactly 8 key bytes, so a
            // key that encodes to fewer bytes makes this assignment throw.
            des.Key = encoding.GetBytes(sKey.Length <= 8 ? sKey : sKey.Substring(0, 8));
            // The IV is assigned only when one is given, again using at most its first 8
            // characters.
            if (iv.IsNotEmptyTrim())
                des.IV = encoding.GetBytes(iv.Length <= 8 ? iv : iv.Substring(0, 8));

            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(), CryptoStreamMode.Write);
            cs.Write(inputByteArray, 0, inputByteArray.Length);
            // FlushFinalBlock writes the padded last block. The default PKCS7 padding rounds the
            // output up to a multiple of 8 bytes, so 5 input bytes give 8 and 8 give 16.
            cs.FlushFinalBlock();
            return ms.ToArray();
        }



        /// <summary>
        /// The default IV that DesDecrypt uses when its iv argument is empty.
        /// </summary>
        public static byte[] _IV = new byte[] { 0x1, 0x2, 0x3, 0x4, 0x5, 0x6, 0x7, 0x8 };
        public static string DesEncrypt(string pToEncrypt, string sKey, Encoding encoding, string iv = "", bool isReturnBase64 = false)
        {
            try
            {
                byte[] bytResult = DesEncryptBytes(pToEncrypt, sKey, encoding, iv);

                if (isReturnBase64)
                {
                    return Convert.ToBase64String(bytResult);
                }

                StringBuilder ret = new StringBuilder();
                foreach (byte b in bytResult)
                {
                    // Uppercase hex, two characters per byte. DesDecrypt only accepts Base64, so a
                    // round trip needs isReturnBase64 true.
                    ret.AppendFormat("{0:X2}", b);
                }
                return ret.ToString();
            }
            catch
            {
                throw;
            }
        }
        #endregion

        #region DesDecrypt解密

        /// <summary>
        /// DESC解码
        /// </summary>
        /// <param name="data"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string DesDecrypt(string data, string key, Encoding encoding, string iv = "")
        {
            // Derives the key the same way DesEncryptBytes does, so both sides must use the same
            // Encoding and key prefix.
            byte[] byKey = encoding.GetBytes(key.Length <= 8 ? key : key.Substring(0, 8));

            byte[] byIV = iv.IsEmptyTrim() ? _IV : encoding.GetBytes(iv.Length <= 8 ? iv : iv.Substring(0, 8));
            // The input must be Base64. Hex text or invalid Base64 makes FromBase64String throw a
            // FormatException.
            byte[] byEnc = Convert.FromBase64String(data);
            DESCryptoServiceProvider cryptoProvider = new DESCryptoServiceProvider();
            cryptoProvider.Mode = CipherMode.ECB;
            // Decrypts in ECB mode and decodes the plaintext with the given Encoding. A wrong key
            // or corrupted data makes padding removal throw.
            string result = new StreamReader(new CryptoStream(new MemoryStream(byEnc), cryptoProvider.CreateDecryptor(byKey, byIV), CryptoStreamMode.Read), encoding).ReadToEnd();
            return result;
        }

        #endregion
    }
}
