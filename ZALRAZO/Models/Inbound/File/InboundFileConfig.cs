/*
 * Holds one inbound file route's settings (mapping, middleware steps, transfer adapter and thread
 * count), with a cache key built from TTID and Method.
 */
using ZALRAZO.Models.Enums;

namespace ZALRAZO.Models.Inbound.File
{
    /// <summary>常规文件入站配置</summary>
    public class InboundFileConfig : ZALRAZOConfigBase
    {
        /// <summary>
        /// Joins TTID and Method, so TTID "A1" with Method "Order" gives "A1.Inbound.File.Order";
        /// two configs sharing both values get the same key.
        /// </summary>
        public override string CacheId => this.TTID + ".Inbound.File." + this.Method;
        /// <summary>分组名称</summary>
        public string GroupName { get; set; }

        /// <summary>方法</summary>
        public string Method { get; set; }

        /// <summary>文件转换映射路径(orchestration 或 config)</summary>
        public string MppaingXmlPath { get; set; }

        /// <summary>文件转换映射路径(orchestration 或 config)</summary>
        public string MappingXmlStr { get; set; }

        /// <summary>文件Dto Json字符串 </summary>
        public string DtoJsonStr { get; set; }

        /// <summary>文件Dto路径(优先使用 DtoJsonStr) </summary>
        public string DtoJsonPath { get; set; }

        /// <summary>备注</summary>
        public string Remark { get; set; }

        /// <summary>文件映射</summary>
        public InboundFileMapping Mapping { get; set; }

        /// <summary>中间件Dto</summary>
        public InboundFileMiddlewareDto MiddlewareDto { get; set; }

        public UpDownloadFileAdapterDto UpDownloadFileAdapterDto { get; set; }

        /// <summary>多线程数量默认为1</summary>
        public int ThreadCount { get; set; }


        /// <summary>
        /// Shallow copy: Mapping, MiddlewareDto and UpDownloadFileAdapterDto stay shared with the
        /// source, so editing them through the clone changes the source too.
        /// </summary>
        public InboundFileConfig Clone()
        {
            return (InboundFileConfig)this.MemberwiseClone();
        }

    }
}
