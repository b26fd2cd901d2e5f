/*
 * Builds the runtime setup for one inbound file workflow from the configuration object held in
 * FileConfig. LoadMappingConfig parses FileConfig.MappingXmlStr and fills a new InboundFileMapping
 * with the API URL, file type, expiry days, search pattern and local folders. It also picks the
 * upload/download adapter and replaces FileConfig.MiddlewareDto with values read from the XML.
 * InitMiddleware calls it first and then resolves each middleware property from that DTO, passing
 * a built-in instance for some of them. FileConfig must therefore be set before InitMiddleware
 * runs, and the middleware properties are empty until then.
 */
using ZALRAZO.Common;
using ZALRAZO.Common.Ftp;
using ZALRAZO.Extensions;
using ZALRAZO.Middleware.Inbound.File;
using ZALRAZO.Middleware.Interface.Inbound;
using ZALRAZO.Middleware.Interface.Inbound.File;
using ZALRAZO.Models.Enums;
using ZALRAZO.Models.Inbound.File;
using ZALRAZO.Models.MsgRobot;
using ZALRAZO.Workflow.Common;
using System;
using System.Text;
using System.Xml;


namespace ZALRAZO.Workflow.Inbound.File
{
    public class InboundFileConfigImpl
    {

        /// <summary>
        /// Both input and output: LoadMappingConfig writes Mapping, RobotMsgSetting and
        /// MiddlewareDto back into this same object.
        /// </summary>
        public InboundFileConfig FileConfig { set; get; }


        /// <summary>
        /// Assigned only in LoadMappingConfig, from the adapter type; for WinAuthHttp or any
        /// unlisted type it keeps whatever value it already had.
        /// </summary>
        public IDownloadFileAdapter DownloadFileAdapter { set; get; }
        public IDownLoadMiddleware DownLoadMiddleware { set; get; }
        public IGetFileContentMiddleware GetFileContentMiddleware { set; get; }

        public IValidateFileMiddleware ValidateFileMiddleware { set; get; }

        public IDtoExchangeMiddleware DtoExchangeMiddleware { set; get; }

        public IExChangeOtherDataMiddleware ExChangeOtherDataMiddleware { set; get; }
        public IRequestOpenApiMiddleware RequestOpenApiMiddleware { set; get; }
        public IUploadResultMiddleware UploadResultMiddleware { set; get; }
        public ISendEmailMiddleware SendEmailMiddleware { set; get; }

        public IBakFileMiddleware BakFileMiddleware { set; get; }
        public IFieldMappingMiddleware FieldMappingMiddleware { set; get; }

        public IGetTokenMiddleware GetTokenMiddleware { set; get; }


        #region  初始化各个中间件
        /// <summary>
        /// LoadMappingConfig must come first because it rebuilds FileConfig.MiddlewareDto from the
        /// mapping XML; every line below reads that rebuilt DTO. Validate, exchange-other-data,
        /// upload-result, send-email and field-mapping are resolved without a fallback instance.
        /// </summary>
        public void InitMiddleware()
        {
            LoadMappingConfig();
            DownLoadMiddleware = FileConfig.MiddlewareDto.DownLoad.GetInboundFileMiddleware<IDownLoadMiddleware>(new DownLoadMiddleware());
            GetFileContentMiddleware = FileConfig.MiddlewareDto.GetFileContent.GetInboundFileMiddleware<IGetFileContentMiddleware>(new GetFileContetMiddleware_LocalFile());
            ValidateFileMiddleware = FileConfig.MiddlewareDto.ValidateFile.GetInboundFileMiddleware<IValidateFileMiddleware>();

            ExChangeOtherDataMiddleware = FileConfig.MiddlewareDto.ExChangeOtherData.GetInboundFileMiddleware<IExChangeOtherDataMiddleware>();
            UploadResultMiddleware = FileConfig.MiddlewareDto.UploadResult.GetInboundFileMiddleware<IUploadResultMiddleware>();
            SendEmailMiddleware = FileConfig.MiddlewareDto.SendEmail.GetInboundFileMiddleware<ISendEmailMiddleware>();
            BakFileMiddleware = FileConfig.MiddlewareDto.BakFile.GetInboundFileMiddleware<IBakFileMiddleware>(new BakFileMiddleware());
            FieldMappingMiddleware = FileConfig.MiddlewareDto.FieldMappingDto.GetInboundFileMiddleware<IFieldMappingMiddleware>();
            DtoExchangeMiddleware = FileConfig.MiddlewareDto.DtoExchange.GetInboundFileMiddleware<IDtoExchangeMiddleware>(new DtoExchangeMiddleware());
            RequestOpenApiMiddleware = FileConfig.MiddlewareDto.RequestOpenApiDto.GetInboundFileMiddleware<IRequestOpenApiMiddleware>(new RequestOpenApiMiddleware());
            GetTokenMiddleware = FileConfig.MiddlewareDto.GetTokenDto.GetInboundFileMiddleware<IGetTokenMiddleware>(new GetTokenMiddleware());

        }
        #endregion

        #region 加载Mapping配置
        private void LoadMappingConfig()
        {
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.LoadXmlStr(FileConfig.MappingXmlStr);
            // The node found here, either Mappings or the document root, is the base for every
            // lookup in the rest of the method.
            XmlNode mappingNode = xmlDocument.SelectSingleNodeEx("Mappings");
            if (mappingNode == null)
            {//兼容老的配置
                mappingNode = xmlDocument.DocumentElement;
            }
            InboundFileMapping inboundFileMapping = new InboundFileMapping();
            // The mapping is attached before its fields are filled, so an exception further down
            // leaves FileConfig.Mapping holding a partly filled object.
            FileConfig.Mapping = inboundFileMapping;
            inboundFileMapping.OpenApiUrl = mappingNode.GetChildNodeOrAttrValue("OpenApiUrl");
            // OpenApiUrl is the only value whose absence stops loading; blank or whitespace-only
            // text throws.
            if (inboundFileMapping.OpenApiUrl.IsEmptyTrim())
            {
                throw new Exception("Apis/Api的OpenApiUrl不能为空");
            }

            string fileTypeStr = mappingNode.GetChildNodeOrAttrValue("FileType");
            inboundFileMapping.FileType = fileTypeStr.GetFileType();
            string fileExpireDaysStr = mappingNode.GetChildNodeOrAttrValue("FileExpireDays");
            // A value such as "7" gives 7 days; a missing, blank or non-numeric value such as
            // "abc" gives 30.
            if (fileExpireDaysStr.IsNotEmptyTrim() && Int32.TryParse(fileExpireDaysStr, out int fileExpireDaysInt))
            {
                inboundFileMapping.FileExpireDays = fileExpireDaysInt;
            }
            else
            {
                inboundFileMapping.FileExpireDays = 30;
            }

            inboundFileMapping.SearchPattern = mappingNode.GetChildNodeOrAttrValue("SearchPattern");
            if (inboundFileMapping.SearchPattern.IsEmptyTrim())
            {
                inboundFileMapping.SearchPattern = "*.*";
            }
            // The remote directories are taken as written, with no default and no path resolution.
            inboundFileMapping.FtpDir = mappingNode.GetChildNodeOrAttrValue("FtpDir");
            inboundFileMapping.FtpBakDir = mappingNode.GetChildNodeOrAttrValue("FtpBakDir");
            inboundFileMapping.LocalDir = mappingNode.GetChildNodeOrAttrValue("LocalDir");
            if (inboundFileMapping.LocalDir.IsEmptyTrim())
            {
                inboundFileMapping.LocalDir = "FtpDownLoad";
            }
            // A configured path that already exists is used as given. Otherwise it is combined
            // with the application base directory and created if still absent. For example, an
            // empty LocalDir becomes "FtpDownLoad"; if no such folder exists relative to the
            // working directory, it is resolved under the base directory.
            if (!System.IO.Directory.Exists(inboundFileMapping.LocalDir))
            {
                inboundFileMapping.LocalDir = FileHelper.CombineRuntimePath(
                    AppDomain.CurrentDomain.BaseDirectory, inboundFileMapping.LocalDir);
            }
            if (!System.IO.Directory.Exists(inboundFileMapping.LocalDir))
            {
                System.IO.Directory.CreateDirectory(inboundFileMapping.LocalDir);
            }
            // Resolved the same way as LocalDir, with "FtpDownLoadBak" as the default name.
            inboundFileMapping.LocalBakDir = mappingNode.GetChildNodeOrAttrValue("LocalBakDir");
            if (inboundFileMapping.LocalBakDir.IsEmptyTrim())
            {
                inboundFileMapping.LocalBakDir = "FtpDownLoadBak";
            }
            if (!System.IO.Directory.Exists(inboundFileMapping.LocalBakDir))
            {
                inboundFileMapping.LocalBakDir = FileHelper.CombineRuntimePath(
                    AppDomain.CurrentDomain.BaseDirectory, inboundFileMapping.LocalBakDir);
            }
            if (!System.IO.Directory.Exists(inboundFileMapping.LocalBakDir))
            {
                System.IO.Directory.CreateDirectory(inboundFileMapping.LocalBakDir);
            }
            // Resolved the same way, with "FtpDownLoadError" as the default; the validation-fail
            // folder below may reuse this result.
            inboundFileMapping.LocalErrDir = mappingNode.GetChildNodeOrAttrValue("LocalErrDir");
            if (inboundFileMapping.LocalErrDir.IsEmptyTrim())
            {
                inboundFileMapping.LocalErrDir = "FtpDownLoadError";
            }
            if (!System.IO.Directory.Exists(inboundFileMapping.LocalErrDir))
            {
                inboundFileMapping.LocalErrDir = FileHelper.CombineRuntimePath(
                    AppDomain.CurrentDomain.BaseDirectory, inboundFileMapping.LocalErrDir);
            }
            if (!System.IO.Directory.Exists(inboundFileMapping.LocalErrDir))
            {
                System.IO.Directory.CreateDirectory(inboundFileMapping.LocalErrDir);
            }
            // When empty, the already resolved error folder is reused. A configured value is
            // always combined with the base directory, without first checking whether it exists as
            // given, and is then created if missing.
            inboundFileMapping.LocalValiateFailDir = mappingNode.GetChildNodeOrAttrValue("LocalValiateFailDir");
            if (inboundFileMapping.LocalValiateFailDir.IsEmptyTrim())
            {
                inboundFileMapping.LocalValiateFailDir = inboundFileMapping.LocalErrDir;
            }
            else
            {
                inboundFileMapping.LocalValiateFailDir = ZALRAZO.Common.FileHelper.CombineRuntimePath(AppDomain.CurrentDomain.BaseDirectory, inboundFileMapping.LocalValiateFailDir);
                if (!System.IO.Directory.Exists(inboundFileMapping.LocalValiateFailDir))
                {
                    System.IO.Directory.CreateDirectory(inboundFileMapping.LocalValiateFailDir);
                }
            }
            // Only FTP and SFTP create an adapter here.
            switch (FileConfig.UpDownloadFileAdapterDto.Type)
            {
                case UpDownloadFileAdapterTypeEnum.FTP:
                    DownloadFileAdapter = new FtpUpDownloadFileAdapter();
                    break;
                case UpDownloadFileAdapterTypeEnum.SFTP:
                    DownloadFileAdapter = new SftpUpDownloadFileAdapter();
                    break;
                case UpDownloadFileAdapterTypeEnum.WinAuthHttp:
                    break;

            }

            // A setting read from the XML replaces the current one; when none is found, the
            // existing FileConfig.RobotMsgSetting is kept.
            RobotMsgSetting robotMsgSetting = WorkflowHelper.GetMsgRobotSetting(mappingNode);
            if (robotMsgSetting != null)
            {
                FileConfig.RobotMsgSetting = robotMsgSetting;
            }



            // The current DTO is passed in and the returned one replaces it; InitMiddleware
            // resolves all middleware from this result.
            FileConfig.MiddlewareDto = mappingNode.GetInboundFileMiddlewareDto(FileConfig?.MiddlewareDto);



            // Encoding is read only from a child Mapping node; without that node it stays unset.
            XmlNode formatNode = mappingNode.SelectSingleNodeEx("Mapping");
            if (formatNode != null)
            {
                inboundFileMapping.Encoding = formatNode.GetChildNodeOrAttrValue("Encoding");
            }

            // Exactly one of the three mapping properties is filled. Txt and Edi_X12 have their
            // own loaders, and every other file type uses the XML/JSON mapping.
            switch (inboundFileMapping.FileType)
            {
                case FileTypeEnum.Txt:
                    inboundFileMapping.TxtMapping = mappingNode.LoadTxtMapping();
                    break;
                case FileTypeEnum.Edi_X12:
                    inboundFileMapping.EdiMapping = mappingNode.LoadEdiMapping();
                    break;
                default:
                    inboundFileMapping.XmlJsonMapping = mappingNode.LoadXmlJsonMapping();
                    break;

            }

        }
        #endregion
    }
}
