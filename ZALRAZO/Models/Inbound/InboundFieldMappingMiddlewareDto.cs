using System.Collections.Generic;

namespace ZALRAZO.Models.Inbound
{
    /// <summary>
    /// 字段映射配置
    /// </summary>
    public record InboundFieldMappingMiddlewareDto : MiddlewareBaseDto
    {
        /// <summary>
        /// 字段映射设置项
        /// </summary>
        public List<InboundFieldMappingMiddlewareDtoItem> Mappings { get; set; }


        /// <summary>
        /// 缓存键
        /// </summary>
        public const string CacheKey = "ZALRAZO:Inbound:Mapping";
    }

    /// <summary>
    /// 字段映射项
    /// </summary>
    public record InboundFieldMappingMiddlewareDtoItem
    {
        /// <summary>
        /// 对象名
        /// </summary>
        public string PName { get; set; }

        /// <summary>
        /// 对象类别
        /// </summary>
        public string Category { get; set; }
    }
}
