/*
 * Extension methods on string used across the code: whitespace and null checks, ordinal
 * comparison, conversion of text to a typed value, formatting, XML cleanup, splitting, enum lookup
 * and two URL-encoding variants. Most tolerate null input by returning false, null or an empty
 * result instead of throwing. ConvertValueEx is the most involved: it unwraps Nullable types,
 * optionally maps Y/N to true/false, and then dispatches on the target type, with DateTime and
 * string targets honouring an optional format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Xml;

namespace ZALRAZO.Extensions
{
    /// <summary>
    /// 字符串扩展类
    /// </summary>
    public static class StringExtension
    {
        /// <summary>
        /// 是否为null、空字符串或只含空白字符
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static bool IsEmptyTrim(this string str)
        {
            return string.IsNullOrWhiteSpace(str);
        }

        /// <summary>
        /// 是否含有非空白字符
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static bool IsNotEmptyTrim(this string str)
        {
            return !string.IsNullOrWhiteSpace(str);
        }

        /// <summary>
        /// 比较两个字符串是否相等,允许为null(两个都为null时相等)
        /// </summary>
        /// <param name="str"></param>
        /// <param name="other"></param>
        /// <param name="ignoreCase">是否忽略大小写</param>
        /// <returns></returns>
        public static bool CompareEx(this string str, string other, bool ignoreCase = true)
        {
            // Both null gives true, exactly one null gives false; comparison is ordinal, never
            // culture-aware.
            return string.Equals(str, other, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }

        /// <summary>
        /// 是否包含子串,任一为null时返回false
        /// </summary>
        /// <param name="str"></param>
        /// <param name="value"></param>
        /// <param name="comparison">默认忽略大小写</param>
        /// <returns></returns>
        public static bool ContainsEx(this string str, string value, StringComparison comparison = StringComparison.OrdinalIgnoreCase)
        {
            if (str == null || value == null)
            {
                return false;
            }
            // An empty value always yields true, since every string contains "".
            return str.Contains(value, comparison);
        }

        /// <summary>
        /// 将字符串转换为指定类型的值(支持Nullable、枚举、时间格式、Y/N转换)
        /// </summary>
        /// <param name="value"></param>
        /// <param name="type">目标类型</param>
        /// <param name="isConvertYN">是否将Y|N|y|n转换为 true|false</param>
        /// <param name="format">时间格式,目标为DateTime时按此格式解析,目标为string时将时间按此格式输出</param>
        /// <returns></returns>
        public static object ConvertValueEx(this string value, Type type, bool isConvertYN = false, string format = "")
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }
            // Non-null only for Nullable<T>; e.g. int? gives int, and that non-null result later
            // decides whether empty input becomes null.
            Type underlyingType = Nullable.GetUnderlyingType(type);
            Type targetType = underlyingType ?? type;
            // Runs before the type dispatch, so it applies to every target, even string: " y "
            // becomes "true".
            if (isConvertYN && value != null)
            {
                string yn = value.Trim();
                if (yn == "Y" || yn == "y")
                {
                    value = "true";
                }
                else if (yn == "N" || yn == "n")
                {
                    value = "false";
                }
            }
            // If the value already matches format, or parses as no date at all, the original
            // untrimmed value is returned; only a date in another layout is rewritten into format.
            if (targetType == typeof(string))
            {
                // A date written in another layout is re-formatted; anything that is not a date is
                // kept as it is.
                if (format.IsNotEmptyTrim() && value.IsNotEmptyTrim()
                    && !DateTime.TryParseExact(value.Trim(), format, CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
                    && DateTime.TryParse(value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dtStr))
                {
                    return dtStr.ToString(format, CultureInfo.InvariantCulture);
                }
                return value;
            }
            if (value.IsEmptyTrim())
            {
                // Empty or whitespace input gives null for Nullable and reference types, and the
                // default for other value types, e.g. int gives 0 and bool gives false.
                return underlyingType != null || !targetType.IsValueType ? null : Activator.CreateInstance(targetType);
            }
            string str = value.Trim();
            if (targetType == typeof(bool))
            {
                if (str == "1")
                {
                    return true;
                }
                if (str == "0")
                {
                    return false;
                }
                // After the "1"/"0" shortcuts, bool.Parse accepts "true"/"false" in any case and
                // throws FormatException on anything else.
                return bool.Parse(str);
            }
            if (targetType == typeof(DateTime))
            {
                // The exact format is tried first; on mismatch it falls back to an
                // invariant-culture general parse, which throws if that fails too.
                if (format.IsNotEmptyTrim() && DateTime.TryParseExact(str, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt))
                {
                    return dt;
                }
                return DateTime.Parse(str, CultureInfo.InvariantCulture);
            }
            if (targetType.IsEnum)
            {
                // Parsing ignores case, and a numeric string such as "42" parses even when no
                // member has that value.
                return Enum.Parse(targetType, str, true);
            }
            if (targetType == typeof(Guid))
            {
                return Guid.Parse(str);
            }
            if (targetType == typeof(TimeSpan))
            {
                return TimeSpan.Parse(str, CultureInfo.InvariantCulture);
            }
            if (targetType == typeof(Uri))
            {
                return new Uri(str, UriKind.RelativeOrAbsolute);
            }
            // Any other type goes through Convert.ChangeType with the invariant culture, so "1.5"
            // converts to double with a dot separator regardless of server culture.
            return Convert.ChangeType(str, targetType, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// string.Format 的扩展写法
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static string FormatStr(this string format, params object[] args)
        {
            if (format == null)
            {
                // A null format returns an empty string instead of throwing.
                return string.Empty;
            }
            return string.Format(format, args);
        }

        /// <summary>
        /// Html解码,如 &amp;amp; 解码为 &amp;
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string HtmlDecode(this string str)
        {
            return WebUtility.HtmlDecode(str);
        }

        /// <summary>
        /// 是否为Int32整数
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static bool IsInt(this string str)
        {
            // Uses the current culture and allows surrounding whitespace, so " 12 " counts as an
            // int.
            return int.TryParse(str, out _);
        }

        /// <summary>
        /// 去除Xml中不允许出现的字符(如控制字符)
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string RemoveImproperXmlChar(this string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return str;
            }
            var sb = new StringBuilder(str.Length);
            for (int i = 0; i < str.Length; i++)
            {
                char c = str[i];
                // Characters valid in XML on their own are kept; the else branch handles pairs
                // that are only valid together.
                if (XmlConvert.IsXmlChar(c))
                {
                    sb.Append(c);
                }
                else if (i + 1 < str.Length && XmlConvert.IsXmlSurrogatePair(str[i + 1], c))
                {
                    sb.Append(c).Append(str[i + 1]);
                    // Skips the low surrogate already appended; a lone surrogate matches neither
                    // branch and is dropped.
                    i++;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// 拆分字符串,去掉空白项(保留项本身不去空格)
        /// </summary>
        /// <param name="str"></param>
        /// <param name="separator"></param>
        /// <returns></returns>
        public static List<string> SplitEx(this string str, params char[] separator)
        {
            if (str == null)
            {
                return new List<string>();
            }
            // Whitespace-only items are dropped but kept items are not trimmed: "a; b;;" split on
            // ';' gives "a" and " b".
            return str.Split(separator).Where(s => s.IsNotEmptyTrim()).ToList();
        }

        /// <summary>
        /// 按名称(忽略大小写)转换为枚举,不是枚举成员时返回null
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="str"></param>
        /// <returns></returns>
        public static T? ToEnum<T>(this string str) where T : struct, Enum
        {
            if (str.IsEmptyTrim())
            {
                return null;
            }
            // IsDefined rejects numeric strings with no matching member, e.g. "99", returning null
            // instead.
            if (Enum.TryParse(str.Trim(), true, out T result) && Enum.IsDefined(result))
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// UrlEncode(UTF-8)
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string ToUrlEncodeString(this string str)
        {
            if (str == null)
            {
                return string.Empty;
            }
            // HttpUtility encodes a space as '+' and writes percent escapes in lowercase hex, e.g.
            // "%2f".
            return HttpUtility.UrlEncode(str, Encoding.UTF8);
        }

        /// <summary>
        /// 与Java URLEncoder.encode(str, "UTF-8")结果一致的UrlEncode:
        /// 字母数字及 . - * _ 保留,空格为 +,其余按UTF-8字节编码为大写的 %XX
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string ToJavaUrlEncodeString(this string str)
        {
            if (str == null)
            {
                return string.Empty;
            }
            var sb = new StringBuilder(str.Length * 2);
            foreach (byte b in Encoding.UTF8.GetBytes(str))
            {
                // Works byte by byte on the UTF-8 encoding; bytes from 0x80 up never match the
                // ASCII tests, so "é" (bytes C3 A9) becomes "%C3%A9".
                char c = (char)b;
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                    || c == '.' || c == '-' || c == '*' || c == '_')
                {
                    sb.Append(c);
                }
                else if (c == ' ')
                {
                    sb.Append('+');
                }
                else
                {
                    // X2 gives two uppercase hex digits, e.g. '/' becomes "%2F", so "a b/" encodes
                    // to "a+b%2F".
                    sb.Append('%').Append(b.ToString("X2"));
                }
            }
            return sb.ToString();
        }
    }
}
