/*
 * Builds the inbound HTTP pipeline for one configured API. InitMiddleware first parses the mapping
 * XML held in InboundHttpConfig, which creates InboundMapping and replaces MiddlewareDto. Only
 * after that does it resolve each middleware property from the matching entry of that
 * MiddlewareDto. The result, DTO exchange, request-open-api and get-token steps are passed a
 * built-in instance as the second argument, while validate, decrypt, field mapping and other-data
 * exchange are passed null. InboundHttpConfig must be set before InitMiddleware is called, because
 * both methods read it without a null check.
 */
using ZALRAZO.Extensions;
using ZALRAZO.Middleware.Interface.Inbound;
using ZALRAZO.Middleware.Interface.Inbound.Http;
using ZALRAZO.Middleware.Inbound.Http;
using ZALRAZO.Models.Inbound.Http;
using ZALRAZO.Workflow.Common;
using System;
using System.Xml;

namespace ZALRAZO.Workflow.Inbound.Http
{
    /// <summary>
    /// 入口http Api，程序初始化启用
    /// </summary>
    public class InboundHttpConfigImpl
    {
        #region Public Properties

        /// <summary>
        /// 内部使用的 inbound config 配置
        /// </summary>
        public InboundHttpConfig InboundHttpConfig { get; set; }

        /// <summary>
        /// 验证数据
        /// </summary>
        public IValidateMiddleware ValidateMiddleware { get; set; }

        /// <summary>
        /// 解密数据
        /// </summary>
        public IDecryptMiddleware DecryptMiddleware { get; set; }

        /// <summary>
        /// dtoEchange 数据
        /// </summary>
        public IDtoExchangeMiddleware DtoExchangeMiddleware { get; set; }

        /// <summary>
        /// 结果封装
        /// </summary>
        public IResultMiddleware ResultMiddleware { get; set; }

        /// <summary>
        /// 字段映射，对数据集进行映射，如将表的列映射为扩展的列名
        /// </summary>
        public IFieldMappingMiddleware FieldMappingMiddleware { get; set; }

        /// <summary>
        /// 递推RequestOpenApi
        /// </summary>
        public IRequestOpenApiMiddleware RequestOpenApiMiddleware { get; set; }

        /// <summary>
        /// 交换其它数据
        /// </summary>
        public IExChangeOtherDataMiddleware ExChangeOtherDataMiddleware { get; set; }

        /// <summary>
        /// 获取token
        /// </summary>
        public IGetTokenMiddleware GetTokenMiddleware { get; set; }
        #endregion

        #region Public Methods

        /// <summary>
        /// 初始化 Middleware
        /// </summary>
        public void InitMiddleware()
        {
            // This call must come first, because LoadMappingConfig rebuilds
            // InboundHttpConfig.MiddlewareDto from the XML and every lookup below reads that DTO.
            // If the lookups ran earlier, they would see the value from before loading.
            LoadMappingConfig();

            //结果
            ResultMiddleware = MiddlewareExtensions.GetInboundHttpMiddleware<IResultMiddleware>(InboundHttpConfig.MiddlewareDto.ResultDto, new ResultMiddleware());
            //验证
            ValidateMiddleware = MiddlewareExtensions.GetInboundHttpMiddleware<IValidateMiddleware>(InboundHttpConfig.MiddlewareDto.ValidateDto, null);
            //解密
            DecryptMiddleware = MiddlewareExtensions.GetInboundHttpMiddleware<IDecryptMiddleware>(InboundHttpConfig.MiddlewareDto.DecryptDto, null);
            //dto交换
            DtoExchangeMiddleware = MiddlewareExtensions.GetInboundHttpMiddleware<IDtoExchangeMiddleware>(InboundHttpConfig.MiddlewareDto.DtoExchangeDto, new DtoExchange());
            //映射
            FieldMappingMiddleware = MiddlewareExtensions.GetInboundHttpMiddleware<IFieldMappingMiddleware>(InboundHttpConfig.MiddlewareDto.FieldMappingDto, null);
            //交换其它数据
            ExChangeOtherDataMiddleware = MiddlewareExtensions.GetInboundHttpMiddleware<IExChangeOtherDataMiddleware>(InboundHttpConfig.MiddlewareDto.ExChangeOtherDataDto, null);
            //递推requestOpenApi
            RequestOpenApiMiddleware = MiddlewareExtensions.GetInboundHttpMiddleware<IRequestOpenApiMiddleware>(InboundHttpConfig.MiddlewareDto.RequestOpenApiDto, new RequestOpenApiMiddleware());
            //获取token
            GetTokenMiddleware = MiddlewareExtensions.GetInboundHttpMiddleware<IGetTokenMiddleware>(InboundHttpConfig.MiddlewareDto.GetTokenDto, new GetTokenMiddleware());
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Parses MappingXmlStr into a new InboundHttpMapping attached to InboundHttpConfig. It
        /// then merges the middleware settings into MiddlewareDto and loads the XML-JSON mapping,
        /// in that order.
        /// </summary>
        private void LoadMappingConfig()
        {
            //加载映射
            var xmlDocument = new XmlDocument();
            xmlDocument.LoadXmlStr(InboundHttpConfig.MappingXmlStr, true, "");
            // The settings may sit under a "Mappings" node or directly on the root element.
            var mappingNode = xmlDocument.SelectSingleNodeEx("Mappings", null);
            if (mappingNode == null)
            {
                // If no Mappings node is found, the root element itself is read as the mapping
                // node.
                mappingNode = xmlDocument.DocumentElement;
            }

            //mapping
            var mapping = new InboundHttpMapping();
            // The mapping is attached before it is filled. If the OpenApiUrl check below throws,
            // InboundMapping has already been replaced by this partly filled object.
            InboundHttpConfig.InboundMapping = mapping;

            //配置映射
            mapping.OpenApiUrl = mappingNode.GetChildNodeOrAttrValue("OpenApiUrl", true);
            // A blank OpenApiUrl stops loading here. At that point MiddlewareDto and
            // XmlJsonMapping have not yet been read, so neither is updated.
            if (mapping.OpenApiUrl.IsEmptyTrim())
            {
                throw new Exception("Apis/Api的OpenApiUrl不能为空");
            }

            //绑定中间件
            InboundHttpConfig.MiddlewareDto = InboundWorkflowHelper.GetInboundHttpMiddlewareDto(mappingNode, InboundHttpConfig.MiddlewareDto);

            //xmlJson映射
            mapping.XmlJsonMapping = InboundWorkflowHelper.LoadXmlJsonMapping(mappingNode);
        }
        #endregion
    }
}
