using System.Collections.Generic;

namespace ZALRAZO.Models.Inbound
{
    /// <summary>
    /// TXT字段映射
    /// </summary>
    public class InboundTxtMapping : InboundFieldMappingBase<InboundTxtMappingDto, InboundTxtMappingDtoItem>
    {
        /// <summary>
        /// 要过滤掉的TXT报文中的String
        /// </summary>
        public List<string> BodyRemoveStr { get; set; }
    }

    /// <summary>
    /// TXT字段映射
    /// </summary>
    public class InboundTxtMappingDto : FieldMappingDto<InboundTxtMappingDtoItem>
    { }

    /// <summary>
    /// TXT字段映射项
    /// </summary>
    public class InboundTxtMappingDtoItem : FieldMappingDtoItem
    {
        /// <summary>
        /// 开始位置
        /// </summary>
        public int StartIndex { get; set; }
        /// <summary>
        /// 长度
        /// </summary>
        public int Length { get; set; }
        /// <summary>
        /// 分割符
        /// </summary>
        public string SplitChar { get; set; }
        /// <summary>
        /// 填充字符
        /// </summary>
        public char? FillChar { get; set; }
        /// <summary>
        /// 填充方式 - 后填充
        /// </summary>
        public bool FillOnAfter { get; set; }
    }
}
