using System.Text;

namespace ZALRAZO.Common.Edi
{
    /// <summary>
    /// EDIFACT 文本辅助方法
    /// </summary>
    public static class EdiFactHelper
    {
        private static readonly EdiSettings _settings = new EdiSettings();

        /// <summary>
        /// Removes the escape character where it precedes a separator, the terminator or itself.
        /// "A?+B??C" becomes "A+B?C"; an escape before any other character, or at the end, is kept.
        /// </summary>
        public static string UnEscape(string value)
        {
            if (string.IsNullOrEmpty(value) || value.IndexOf(_settings.EscapeCharacter) < 0)
            {
                return value;
            }
            StringBuilder sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == _settings.EscapeCharacter && i + 1 < value.Length && IsSpecial(value[i + 1]))
                {
                    i++;
                    c = value[i];
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        private static bool IsSpecial(char c)
        {
            return c == _settings.EscapeCharacter
                || c == _settings.SegmentTerminator
                || c == _settings.ElementSeparator
                || c == _settings.ComponentSeparator;
        }
    }
}
