/*
 * Turns the request body into a list of DTO objects using the configured XML/JSON mapping. After
 * checking that the request is present and a mapping exists, it picks a parser by content type:
 * JSON bodies go through InboundHelper.JsonToDto and both XML content types through
 * InboundHelper.XmlToDto, each given config.DtoJsonStr. An empty parse result counts as a failure.
 * Exceptions are logged and returned as a fail result, and the finally block logs the end on every
 * path.
 */
using ZALRAZO.Common;
using ZALRAZO.Extensions;
using ZALRAZO.Middleware.Interface.Inbound.Http;
using ZALRAZO.Models;
using ZALRAZO.Models.Inbound.Http;
using System;
using System.Collections.Generic;

namespace ZALRAZO.Middleware.Inbound.Http
{
    /// <summary>
    /// 数据转换
    /// </summary>
    public class DtoExchange : IDtoExchangeMiddleware
    {
        public ApiResultDto<List<object>> ExChangeData(InboundHttpRequest request, InboundHttpConfig config, LoggerEx logger, params object[] args)
        {
            try
            {
                logger.Info("开始执行ExChangeData!");
                if (request == null || request.IsEmpty)
                {
                    return ApiResultDto<List<object>>.CreateFailResult("非法请求:参数不能为空!");
                }
                // The null-conditional chain makes a missing config, InboundMapping or
                // XmlJsonMapping all give the same mapping error instead of throwing.
                if (config?.InboundMapping?.XmlJsonMapping == null)
                {
                    return ApiResultDto<List<object>>.CreateFailResult("Mapping配置错误,请检查");
                }
                switch (request.ContentType)
                {
                    case Models.Enums.ContentTypeEnum.Json:
                        var listJson = InboundHelper.JsonToDto(config.InboundMapping.XmlJsonMapping,
                            request.Body2JToken(), config.DtoJsonStr, logger);
                        if (listJson.IsEmpty())
                        {
                            return ApiResultDto<List<object>>.CreateFailResult("(json)未解析出Dto对象!");
                        }
                        return ApiResultDto<List<object>>.CreateSuccessResult(listJson);
                    // XmlApplication and XmlText share one branch, so both are parsed as an XML
                    // document with the same mapping.
                    case Models.Enums.ContentTypeEnum.XmlApplication:
                    case Models.Enums.ContentTypeEnum.XmlText:
                        var listXml = InboundHelper.XmlToDto(config.InboundMapping.XmlJsonMapping,
                            request.Body2XmlDoc(),
                             config.DtoJsonStr);
                        if (listXml.IsEmpty())
                        {
                            return ApiResultDto<List<object>>.CreateFailResult("(xml)未解析出Dto对象!");
                        }
                        return ApiResultDto<List<object>>.CreateSuccessResult(listXml);
                    // Any other content type is not parsed at all: it returns success built from
                    // an empty string, with no DTO list.
                    default:
                        return ApiResultDto<List<object>>.CreateSuccessResult("");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "转换数据时发生错误:");
                return ApiResultDto<List<object>>.CreateFailResult(ex);
            }
            finally
            {
                logger.Info("结束执行ExChangeData!");
            }
        }
    }
}
