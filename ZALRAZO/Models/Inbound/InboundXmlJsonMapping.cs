using System.Collections.Generic;

namespace ZALRAZO.Models.Inbound
{
    /// <summary>
    /// Xml或json字段映射
    /// </summary>
    public class InboundXmlJsonMapping : InboundFieldMappingBase<InboundXmlJsonMappingDto, InboundXmlJsonMappingDtoItem>
    {
        /// <summary>
        /// 根路径
        /// </summary>
        public string RootPath { get; set; }
        /// <summary>
        /// 命名空间
        /// </summary>
        /// <example>
        /// soapenv->http://schemas.xmlsoap.org/soap/envelope/
        /// </example>
        public Dictionary<string, string> DicTemplateNameSpace { get; set; }
        /// <summary>
        /// 要过滤掉的XML报文中的String
        /// </summary>
        public List<string> BodyRemoveStr { get; set; }
    }

    /// <summary>
    /// xml或json字段映射
    /// </summary>
    public class InboundXmlJsonMappingDto : FieldMappingDto<InboundXmlJsonMappingDtoItem>
    {
        /// <summary>
        /// 节点路径
        /// </summary>
        public string Path { get; set; }
    }

    /// <summary>
    /// XMl或json字段映射项
    /// </summary>
    public class InboundXmlJsonMappingDtoItem : FieldMappingDtoItem
    {
        /// <summary>
        /// 路径
        /// </summary>
        public string Path { get; set; }
        /// <summary>
        /// Xml属性值
        /// </summary>
        public string Attribute { get; set; }

        /// <summary>
        /// 是否获取内部Xml字符串
        /// </summary>
        public bool IsGetOutStr { get; set; }
    }
}
