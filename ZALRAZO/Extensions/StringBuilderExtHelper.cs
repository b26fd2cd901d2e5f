using System.Text;

namespace ZALRAZO.Extensions
{
    /// <summary>
    /// StringBuilder的扩展函数库
    /// </summary>
    public static class StringBuilderExtHelper
    {
        /// <summary>
        /// 追加文本及分隔符
        /// </summary>
        public static void AppendByDelimiter(this StringBuilder sb, string text, char delimiter = ',')
        {
            // Every call leaves a trailing delimiter, e.g. "a,b,"; RemoveLastChar strips the last
            // one.
            sb.AppendFormat("{0}{1}", text, delimiter);
        }

        /// <summary>
        /// 移除最后一个字符
        /// </summary>
        /// <returns>A reference to this instance.</returns>
        public static StringBuilder RemoveLastChar(this StringBuilder sb)
        {
            // An empty builder is returned unchanged.
            if (sb.Length > 0)
            {
                sb.Remove(sb.Length - 1, 1);
            }

            return sb;
        }
    }
}
