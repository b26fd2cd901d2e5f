using System.Collections.Generic;

namespace ZALRAZO.Models.Inbound
{
    /// <summary>
    /// 字段映射
    /// </summary>
    public class InboundFieldMappingBase<T,T1> where T : FieldMappingDto<T1> where T1:FieldMappingDtoItem
    {
        /// <summary>
        /// 根节点
        /// </summary>
        public string RootName { get; set; }
        /// <summary>
        /// 子节点
        /// </summary>
        public Dictionary<string, T> DicChild { get; set; }
        /// <summary>
        /// 节点关系
        /// </summary>
        public List<InboundMappingRelation> ListRelationShip { get; set; }
        /// <summary>
        /// 数据返回方式
        /// </summary>
        public Dictionary<string, string> DicReturn { get; set; }
    }

    /// <summary>
    /// 字段映射
    /// </summary>
    public class FieldMappingDto<T> where T : FieldMappingDtoItem
    {
        /// <summary>
        /// 节点名
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 映射信息
        /// </summary>
        public Dictionary<string, T> DicMappingItems { get; set; }
    }

    /// <summary>
    /// 字段映射项
    /// </summary>
    public class FieldMappingDtoItem
    {
        /// <summary>
        /// 属性名
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 默认值
        /// </summary>
        public string DefaultValue { get; set; }
        /// <summary>
        /// 时间格式化
        /// </summary>
        public string TimeFormat { get; set; }
        /// <summary>
        /// 是否非空
        /// </summary>
        public bool IsNotNull { get; set; }
        /// <summary>
        /// 是否转换
        /// </summary>
        public bool IsConvertYN { get; set; }
        /// <summary>
        /// 是否取Now时间
        /// </summary>
        public bool IsDateNow { get; set; }
        /// <summary>
        /// 是否特殊节点
        /// </summary>
        public bool IsTemp { get; set; }
    }
    /// <summary>
    /// 节点关系
    /// </summary>
    public class InboundMappingRelation
    {
        /// <summary>
        /// 子节点
        /// </summary>
        public string Child { get; set; }
        /// <summary>
        /// 子节点主键
        /// </summary>
        public List<string> ChildKey { get; set; }
        /// <summary>
        /// 父节点
        /// </summary>
        public string Parent { get; set; }
        /// <summary>
        /// 父节点主键
        /// </summary>
        public List<string> ParentKey { get; set; }
    }
}
