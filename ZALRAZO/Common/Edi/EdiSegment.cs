/*
 * Models a parsed segment as elements made of components, with nested groups of segments, plus
 * plain containers for a read result and a header/detail grouping of segments. Parsing splits the
 * segment string on unescaped '+' and hands each piece to EdiElement, and writing joins the
 * elements back with the element separator.
 */
using ZALRAZO.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZALRAZO.Common.Edi
{
    public class ReaderResult
    {
        public List<EdiSegment> Segments { get; internal set; }

        public EdiSettings Settings { get; internal set; }
    }

    public class EdiSegment
    {
        /// <summary>
        /// Each inner list is one group of segments nested under this one; it starts empty rather
        /// than null, so IsNull can test it directly.
        /// </summary>
        public List<List<EdiSegment>> SubSegments { get; set; } = new List<List<EdiSegment>>();

        internal EdiSegment()
        {
            Elements = new List<EdiElement>();
        }

        internal EdiSegment(string segmentValue, char elementSeparator, char componentSeparator)
            : this()
        {
            // A '+' directly after '?' is escaped and stays inside the element, so "A+b?+c+d"
            // gives the elements "A", "b?+c" and "d".
            Regex elementSplitter = new Regex(@"(?<!\?)\+");
            string[] elementValues = elementSplitter.Split(segmentValue);
            foreach (string elementValue in elementValues)
            {
                Elements.Add(new EdiElement(elementValue, componentSeparator));
            }
        }

        public List<EdiElement> Elements { get; private set; }

        /// <summary>
        /// The first component of the first element; null when the segment has no elements or that
        /// element has no components.
        /// </summary>
        public string Tag { get { return this[0, 0]; } }

        public EdiElement this[int elementIndex]
        {
            get
            {
                if (elementIndex >= Elements.Count)
                    return null;

                return Elements[elementIndex];
            }
        }

        public string this[int elementIndex, int componentIndex]
        {
            get
            {
                if (elementIndex >= Elements.Count)
                    return null;

                return Elements[elementIndex][componentIndex];
            }
            set
            {
                // As with the element setter, writing past the end pads with empty elements, so
                // setting [3, 0] on an empty segment adds four elements.
                while (Elements.Count < elementIndex + 1)
                    Elements.Add(new EdiElement());

                Elements[elementIndex][componentIndex] = value;
            }
        }

        public virtual string Description
        {
            get { return ""; }
        }

        public override string ToString()
        {
            return ToString(new EdiSettings());
        }

        /// <summary>
        /// Only the elements are joined; no segment terminator is appended.
        /// </summary>
        public string ToString(EdiSettings settings)
        {
            return string.Join(
                settings.ElementSeparator.ToString(),
                Elements.Select(x => x.ToString(settings)));
        }
        public bool IsNull { get { return Elements.IsEmpty() && this.SubSegments.IsEmpty(); } }
    }
    /// <summary>
    /// 层级模型
    /// </summary>
    public class EdiSegmentModel
    {
        /// <summary>
        /// 表头
        /// </summary>
        public EdiSegmentModelItem Header;

        /// <summary>
        /// 表体
        /// </summary>
        public List<EdiSegmentModelItem> Details;

        /// <summary>
        /// 是否为空
        /// </summary>
        public bool IsNull { get { return Details.IsEmpty(); } }

    }

    /// <summary>
    /// EdidModel的项
    /// </summary>
    public class EdiSegmentModelItem
    {
        public List<EdiSegment> Items;
    }

}
