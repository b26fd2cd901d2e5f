using ZALRAZO.Models.Enums;

namespace ZALRAZO.Models.Inbound
{
    /// <summary>
    /// EDI字段映射
    /// </summary>
    public class InboundEdiMapping : InboundFieldMappingBase<InboundEdiMappingDto, InboundEdiMappingDtoItem>
    {

        /// <summary>
        /// 行分割符
        /// </summary>
        public SegmentEnum RowSplitTag { get; set; }

        /// <summary>
        /// 行明细分割符
        /// </summary>
        public SegmentEnum HeadDetailSplitTag { get; set; }
    }

    /// <summary>
    /// 字段映射
    /// </summary>
    public class InboundEdiMappingDto : FieldMappingDto<InboundEdiMappingDtoItem>
    { }

    /// <summary>
    /// 字段映射项
    /// </summary>
    public class InboundEdiMappingDtoItem : FieldMappingDtoItem
    {
        /// <summary>
        /// 属于哪个段
        /// </summary>
        public string Node { get; set; }

        /// <summary>
        /// 段类型
        /// </summary>
        public SegmentEnum SegmentType{ get; set; }

        /// <summary>
        /// 类型字段X坐标偏移
        /// </summary>
        public int TypIndexX { get; set; }
        /// <summary>
        /// 类型字段Y坐标偏移
        /// </summary>
        public int TypIndexY { get; set; }
        /// <summary>
        /// 值字段X坐标偏移
        /// </summary>
        public int ValueIndexX { get; set; }
        /// <summary>
        /// 值字段Y坐标偏移
        /// </summary>
        public int ValueIndexY { get; set; }
        /// <summary>
        /// 过滤器函数
        /// </summary>
        public string TypeFilter { get; set; }
        /// <summary>
        /// 长度
        /// </summary>
        public int Length { get; set; }
        /// <summary>
        /// 填充字符
        /// </summary>
        public char? FillChar { get; set; }
        /// <summary>
        /// 填充方式 - 后填充
        /// </summary>
        public bool FillOnAfter { get; set; }

        /// <summary>
        /// 是否获取全表行数据
        /// </summary>
        public bool IsGetAllRow { get; set; }
        /// <summary>
        /// 是否获取全部明细行数据
        /// </summary>
        public bool IsGetAllDetail { get; set; }
    }
}
