/*
 * Parses an element string into its components and writes them back joined by the component
 * separator. Parsing splits on unescaped colons and unescapes each piece through EdiFactHelper,
 * while writing re-escapes through each component's ToString, so parsing and then calling ToString
 * yields escaped text again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZALRAZO.Common.Edi
{
    public class EdiElement
    {
        internal EdiElement()
        {
            Components = new List<EdiComponent>();
        }

        internal EdiElement(string elementValue, char componentSeparator)
            : this()
        {
            // A colon directly after '?' is escaped and does not split, so "a?:b:c" gives the
            // pieces "a?:b" and "c" before unescaping.
            Regex componentSplitter = new Regex(@"(?<!\?)\:");
            string[] componentValues = componentSplitter.Split(elementValue);
            foreach (string componentValue in componentValues)
            {
                string unescaped = EdiFactHelper.UnEscape(componentValue);
                Components.Add(new EdiComponent { Value = unescaped });
            }
        }

        public List<EdiComponent> Components { get; private set; }

        public string this[int componentIndex]
        {
            get
            {
                if (componentIndex >= Components.Count)
                    return null;

                return Components[componentIndex].Value;
            }
            set
            {
                // Writing past the end pads with empty components first: setting index 2 on an
                // empty element yields "", "" and the value, written as "::value" with ':' as
                // separator.
                while (Components.Count < componentIndex + 1)
                    Components.Add(new EdiComponent());

                Components[componentIndex].Value = value;
            }
        }

        public override string ToString()
        {
            return ToString(new EdiSettings());
        }

        public string ToString(EdiSettings settings)
        {
            return string.Join(
                settings.ComponentSeparator.ToString(),
                Components.Select(x => x.ToString(settings)));
        }
    }
}
