/*
 * Splits a flat list of EDI segments into a header and a list of detail groups, as directed by a
 * BuilderArgs. GetSegmentWrapper either returns everything as the header, or cuts the header off
 * before a chosen tag and then groups the segments into one detail for each occurrence of the
 * start tag. When a group's start segment has the value "1" at [4, 0], its segments are also
 * attached to that segment's SubSegments. The wrapped item is kept in a field and can be trimmed
 * by the call, so later calls see the shortened list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZALRAZO.Models.Enums;

namespace ZALRAZO.Common.Edi
{
    /// <summary>
    /// 特殊段落处理，目前主要应用区域：船代的提单S，CT的提单log
    /// </summary>
    public class SegmentWrapper
    {
        private readonly BuilderArgs _builderArgs;
        /// <summary>
        /// Not readonly because GetSegmentWrapper replaces its Items when HeadPart is set.
        /// </summary>
        private EdiSegmentModelItem _segments;

        /// <summary>
        ///  特殊段落处理，目前主要应用区域：船代的提单S，CT的提单log,
        /// </summary>
        /// <param name="structure"></param>
        /// <param name="segments"></param>
        public SegmentWrapper(BuilderArgs structure, EdiSegmentModelItem segments)
        {
            _builderArgs = structure;
            _segments = segments;
        }
        
        /// <summary>
        ///  特殊段落处理，目前主要应用区域：船代的提单S，CT的提单log,
        /// </summary>
        /// <param name="structure"></param>
        /// <param name="segments"></param>
        public SegmentWrapper(BuilderArgs structure, List<EdiSegment> segments)
        {
            _builderArgs = structure;
            // Wraps the given list as Items without copying it.
            _segments = new EdiSegmentModelItem
            {
                Items = segments
            };
        }
        /// <summary>
        /// 获取特殊段落处理
        /// </summary>
        /// <returns></returns>
        public EdiSegmentModel GetSegmentWrapper()
        {
            EdiSegmentModel result = new EdiSegmentModel
            {
                Header = new EdiSegmentModelItem
                {
                    Items = new List<EdiSegment>()
                }
                ,
                Details = new List<EdiSegmentModelItem>()
            };
            #region 没有指定
            // With OnlyHeader the whole input becomes the header, Details stays empty, and no tags
            // are looked up.
            if (_builderArgs.Structure == EdiMessageStructure.OnlyHeader)
            {
                result.Header = _segments;
                return result;
            }
            #endregion
            #region BGM 标签 fix mqm 格式不一致
            if (_builderArgs.HeadPart != SegmentEnum.DEFAULT)
            {
                // FindIndex returns -1 when the tag is absent, so Take(-1) yields an empty header
                // and Skip(-1) keeps every segment. Details begin only at start segments, so
                // segments from this tag up to the first start segment end up in neither the
                // header nor the details.
                int bgmEndIndex = _segments.Items.FindIndex(f => f.Tag == _builderArgs.HeadPart.ToString());
                result.Header.Items = _segments.Items.Skip(0).Take(bgmEndIndex).ToList();
                // Trims the stored list, so a second call finds the tag at index 0 and returns an
                // empty header.
                _segments.Items = _segments.Items.Skip(bgmEndIndex).ToList();
            }
            #endregion
            else
            {
                // If no start segment exists, the index is -1, which gives an empty header, and
                // the loop below adds no details.
                int lineStartIndex = _segments.Items.FindIndex(f => f.Tag == _builderArgs.StartSegment.ToString());
                result.Header.Items = _segments.Items.Skip(0).Take(lineStartIndex).ToList();
            }
            #region
            var lines = _segments.Items.Where(w => w.Tag == _builderArgs.StartSegment.ToString()).ToList();
            // IndexOf maps each start segment back to its position; these positions are the group
            // boundaries.
            var lineIndexs = lines.Select(s => _segments.Items.IndexOf(s)).ToList();
            for (int l = 0; l < lineIndexs.Count; l++)
            {
                int start = lineIndexs[l];
                int end;
                // Example: start segments at 3 and 7 in a list of 10 give groups 3–6 and 7–9,
                // because the last group runs to the end of the list.
                if (l == lineIndexs.Count - 1)
                {
                    end = _segments.Items.Count;
                }
                else
                {
                    end = lineIndexs[l + 1];
                }
                var lineCollections = _segments.Items.Skip(start).Take(end - start).ToList();
                // A marker is a start-tag segment whose [4, 0] value is "1". A group with no
                // marker becomes a plain detail.
                var subLineMarkers = lineCollections.Where(w => w.Tag == _builderArgs.StartSegment.ToString() && !string.IsNullOrEmpty(w[4, 0]) && w[4, 0] == "1").ToList();
                if (subLineMarkers.Count.Equals(0))
                {
                    result.Details.Add(new EdiSegmentModelItem
                    {
                        Items = lineCollections
                    });
                    continue;
                }
                var lineModel = _segments.Items[start];
                int subLineStartIndex = lineCollections.FindIndex(f => f.Tag == _builderArgs.StartSegment.ToString() && !string.IsNullOrEmpty(f[4, 0]) && f[4, 0] == "1");
                var subLineIndexs = subLineMarkers.Select(s => lineCollections.IndexOf(s)).ToList();
                // Each sub-list runs from one marker to the next marker or to the group end, and
                // is appended to the SubSegments of the group's first segment.
                for (int i = 0; i < subLineIndexs.Count; i++)
                {
                    int subStart = subLineIndexs[i];
                    int subEnd;
                    if (i == subLineIndexs.Count - 1)
                    {
                        subEnd = lineCollections.Count;
                    }
                    else
                    {
                        subEnd = subLineIndexs[i + 1];
                    }
                    var subLineCollections = lineCollections.Skip(subStart).Take(subEnd - subStart).ToList();
                    lineModel.SubSegments.Add(subLineCollections);
                }
                // Keeps the segments between the group's first segment and the first marker. When
                // that marker is at index 0, Take(-1) yields none.
                var lines1 = lineCollections.Skip(1).Take(subLineStartIndex - 1).ToList();
                var tep = new EdiSegmentModelItem
                {
                    Items = new List<EdiSegment>()
                };
                tep.Items.Add(lineModel);
                tep.Items.AddRange(lines1);
                result.Details.Add(tep);
            }
            #endregion
            return result;
        }
    }
    /// <summary>
    /// 参数实体
    /// </summary>
    public class BuilderArgs
    {
        /// <summary>
        /// 明细从哪里开始
        /// </summary>
        public SegmentEnum StartSegment { get; set; }

        /// <summary>
        /// When not DEFAULT, the header ends before the first segment with this tag.
        /// </summary>
        public SegmentEnum HeadPart { get; set; }

        /// <summary>
        /// Defaults to IncludeDetail, so header/detail splitting runs unless OnlyHeader is set explicitly.
        /// </summary>
        public EdiMessageStructure Structure { get; set; } = EdiMessageStructure.IncludeDetail;

    }

}
