/*
 * Holds one component's text and writes it out with each special character from the settings
 * prefixed by the escape character, so the written form can be split apart again.
 */
using System.Text;

namespace ZALRAZO.Common.Edi
{
    public class EdiComponent
    {
        public string Value { get; set; }

        public EdiComponent()
        {
            Value = "";
        }
        public override string ToString()
        {
            return ToString(new EdiSettings());
        }

        public string ToString(EdiSettings settings)
        {
            // With '?' as escape and ':' as component separator, the value "a:b" becomes "a?:b"; a
            // null Value throws here at Value.Length.
            StringBuilder sb = new StringBuilder(Value.Length + 1);

            foreach (char c in Value)
            {
                if (c == settings.EscapeCharacter
                    || c == settings.SegmentTerminator
                    || c == settings.ElementSeparator
                    || c == settings.ComponentSeparator)
                    sb.Append(settings.EscapeCharacter);

                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
