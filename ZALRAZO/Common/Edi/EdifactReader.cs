using System.Collections.Generic;
using System.Text;
using ZALRAZO.Models.Enums;

namespace ZALRAZO.Common.Edi
{
    /// <summary>
    /// EDIFACT 报文读取
    /// </summary>
    public static class EdifactReader
    {
        /// <summary>
        /// 解析EDI报文,按表头/明细分割
        /// </summary>
        /// <param name="content">EDIFACT报文内容</param>
        /// <param name="headDetailSplitTag">表头结束的段(该段起为明细部分),NULL时表头止于第一个行分割段</param>
        /// <param name="rowSplitTag">每条明细开始的段</param>
        /// <param name="structure">报文结构,OnlyHeader时整个报文作为表头</param>
        /// <returns></returns>
        public static EdiSegmentModel GetEDIFileData(string content, SegmentEnum headDetailSplitTag, SegmentEnum rowSplitTag, EdiMessageStructure structure)
        {
            EdiSettings settings = new EdiSettings();
            List<EdiSegment> segments = new List<EdiSegment>();
            foreach (string segmentText in SplitSegments(content ?? string.Empty, settings))
            {
                segments.Add(new EdiSegment(segmentText, settings.ElementSeparator, settings.ComponentSeparator));
            }
            BuilderArgs args = new BuilderArgs
            {
                HeadPart = headDetailSplitTag,
                StartSegment = rowSplitTag,
                Structure = structure
            };
            return new SegmentWrapper(args, segments).GetSegmentWrapper();
        }

        /// <summary>
        /// Splits on terminators not released by the escape character and keeps the escapes in the
        /// text. A leading UNA is cut at its fixed length of 9, since its service characters are not
        /// escaped. Line breaks around segments are dropped and empty segments are skipped.
        /// </summary>
        private static List<string> SplitSegments(string content, EdiSettings settings)
        {
            List<string> result = new List<string>();
            int start = 0;
            content = content.TrimStart();
            if (content.StartsWith("UNA") && content.Length >= 9)
            {
                result.Add(content.Substring(0, 8));
                start = 9;
            }
            StringBuilder sb = new StringBuilder();
            for (int i = start; i < content.Length; i++)
            {
                char c = content[i];
                if (c == settings.EscapeCharacter && i + 1 < content.Length)
                {
                    sb.Append(c).Append(content[++i]);
                    continue;
                }
                if (c == settings.SegmentTerminator)
                {
                    AddSegment(result, sb.ToString());
                    sb.Clear();
                    continue;
                }
                sb.Append(c);
            }
            AddSegment(result, sb.ToString());
            return result;
        }

        private static void AddSegment(List<string> result, string segmentText)
        {
            segmentText = segmentText.TrimStart().TrimEnd('\r', '\n');
            if (segmentText.Length > 0)
            {
                result.Add(segmentText);
            }
        }
    }
}
