namespace ZALRAZO.Models.Inbound.Http
{
    /// <summary>
    /// HTTP数据映射
    /// </summary>
    public class InboundHttpMapping:InboundMappingBase
    {
        /// <summary>
        /// XML或Json转换字段映射
        /// </summary>
        public InboundXmlJsonMapping XmlJsonMapping { get; set; }
    }
}
