namespace ZALRAZO.Models.Inbound.Http
{
    /// <summary>
    /// Inbound Http配置
    /// </summary>
    public class InboundHttpConfig : ZALRAZOConfigBase
    {
        /// <summary>
        /// 缓存ID
        /// </summary>
        public override string CacheId => "Inbound.Http." + ApiKey + "." + Method;

        /// <summary>
        /// 组名
        /// </summary>
        public string GroupName { get; set; }

        /// <summary>
        /// ApiKey在Path中的Key值
        /// </summary>
        public string ApiKeyParamName { get; set; }

        /// <summary>
        /// Method在Path中的Key名
        /// </summary>
        public string MethodParamName { get; set; }

        /// <summary>
        /// 日志Key
        /// </summary>
        public string LogKey => string.IsNullOrEmpty(GroupName) ? this.TTID + ".Inbound.Http." + this.Method : this.TTID + ".Inbound.Http." + this.GroupName + "." + this.Method;


        /// <summary>
        /// 方法名
        /// </summary>
        public string Method { get; set; }

        /// <summary>
        /// 映射XML文件路径
        /// </summary>
        public string MppaingXmlPath { get; set; }
        /// <summary>
        /// 映射Xml字符串
        /// </summary>
        public string MappingXmlStr { get; set; }

        /// <summary>
        /// Dto类json字符串
        /// </summary>
        public string DtoJsonStr { get; set; }

        /// <summary>
        /// Dto类json文件路径
        /// </summary>
        public string DtoJsonPath { get; set; }

        /// <summary>
        /// 备注信息
        /// </summary>
        public string Remark { get; set; }

        /// <summary>
        /// 字段映射
        /// </summary>
        public InboundHttpMapping InboundMapping { get; set; }
        /// <summary>
        /// 中间件配置
        /// </summary>
        public InboundHttpMiddlewareDto MiddlewareDto { get; set; }

        /// <summary>
        /// 创建副本
        /// </summary>
        /// <returns></returns>
        public InboundHttpConfig Clone()
        { return this.MemberwiseClone() as InboundHttpConfig; }
    }
}
