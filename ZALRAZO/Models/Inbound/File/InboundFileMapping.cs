/*
 * Describes how one inbound file kind is parsed and moved: per-format field mappings, encoding,
 * FTP and local directories, search pattern and naming rule; GetFeildMapping picks the
 * format-specific mapping by FileType.
 */
using ZALRAZO.Models.Enums;
using System.Text;

namespace ZALRAZO.Models.Inbound.File
{
    public class InboundFileMapping : InboundMappingBase
    {

        public InboundXmlJsonMapping XmlJsonMapping { get; set; }
        public InboundTxtMapping TxtMapping { get; set; }
        public InboundEdiMapping EdiMapping { get; set; }
        ///<summary>文件类型</summary>
        public FileTypeEnum FileType { get; set; }
        /// <summary>编码</summary>
        public string Encoding { get; set; }="UTF-8";
        /// <summary>文件保留天数</summary>
        public int FileExpireDays { get; set; }
        public string FtpDir { get; set; }
        public string FtpBakDir { get; set; }
        public string LocalDir { get; set; }
        public string LocalBakDir { get; set; }
        public string LocalErrDir { get; set; }
        public string LocalValiateFailDir { get; set; }
        public string SearchPattern { get; set; }
        /// <summary>文件命名规则：Order_{yyyyMMddHH}_{6}.xml </summary>
        public string FileNamingConventions { get; set; }
        /// <summary>仓库名称</summary>
        public string Whs { get; set; }

        ///<summary>获取字段映射信息</summary>
        public object GetFeildMapping()
        {
            // Returns object, so callers must cast to the type matching FileType; Xml and Json
            // share XmlJsonMapping, and any unlisted enum value also falls back to it.
            switch (FileType)
            {
                case FileTypeEnum.Txt:
                    return this.TxtMapping;
                case FileTypeEnum.Xml:
                case FileTypeEnum.Json:
                    return this.XmlJsonMapping;
                // Only Edi_X12 selects EdiMapping; any branch returns null when its mapping
                // property is unset.
                case FileTypeEnum.Edi_X12:
                    return this.EdiMapping;
                default:
                    return this.XmlJsonMapping;
            }
        }
    }
}
