using ZALRAZO.Models.Enums;

namespace ZALRAZO.Models.Outbound.Http
{
    /// <summary>
    /// XML出站配置
    /// </summary>
    public class OutboundHttpConfig : ZALRAZOConfigBase
    {
        /// <summary>
        /// 配置注册用的唯一标识符
        /// </summary>
        public override string CacheId => TTID + ".Outbound.Http." + Key;

        /// <summary>
        /// 关系表返回的数据唯一标识符
        /// </summary> 
        public string Key { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        public string Remark { get; set; }

        /// <summary>
        /// 描述文件物理路径
        /// </summary>
        public string MappingXmlPath { get; set; }

        /// <summary>
        /// 描述文件 内容
        /// </summary>
        public string MappingXml { get; set; }



        /// <summary> 
        /// 请求地址(加上GET请求参数)
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// 是否Post 
        /// </summary>      
        public bool IsPost { get; set; } = false;

        /// <summary>
        /// 是否SCM加密
        /// </summary>
        public bool IsScm { get; set; } = false;

        /// <summary>
        /// 请求内容类型:Xml或者Json
        /// </summary>
        public ContentTypeEnum ContentType { get; set; }

        /// <summary>
        /// 请求基本参数
        /// </summary> 
        public HttpRequestDto HttpRequestDto { get; set; }

        /// <summary>
        /// 中间件
        /// </summary>
        public OutboundHttpMiddlewareDto HttpMiddlewareDto { get; set; }


        #region  Xml 配置 

        /// <summary>
        /// Outbound mapping
        /// </summary>
        public OutboundMapping OutboundMapping { get; set; }

        /// <summary>
        ///  Http请求地址允许的最大超时时间
        /// </summary>
        public int TimeOutSecond { get; set; } = 0;

        /// <summary>
        ///  Http出站接收数据是否为空判定失败
        /// </summary>
        public bool IsNoDataReturnFalse { get; set; }

        /// <summary>
        /// 线程数
        /// </summary>
        public int ThreadCount { get; set; }  

        /// <summary>
        /// 默认Data-兼容签核
        /// </summary>
        public string DataParameterName { get; set; } = "Data";

        #endregion

    }
}
