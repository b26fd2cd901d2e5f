/*
 * Turns the text of one inbound file into a list of DTO objects, choosing the parser by the
 * mapping's FileType. XML and JSON content is parsed first and handed to the matching
 * InboundHelper method together with XmlJsonMapping. Text and X12 EDI files go to their helpers as
 * the whole file record, with TxtMapping or EdiMapping. Every branch also passes
 * config.DtoJsonStr. An empty list from any helper becomes a failed result, and any thrown error
 * is logged with the file path and returned as a failure.
 */
using ZALRAZO.Common;
using ZALRAZO.Extensions;
using ZALRAZO.Middleware.Interface.Inbound.File;
using ZALRAZO.Models;
using ZALRAZO.Models.Enums;
using ZALRAZO.Models.Inbound.File;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace ZALRAZO.Middleware.Inbound.File
{
    public class DtoExchangeMiddleware : IDtoExchangeMiddleware
    {
        public ApiResultDto<List<object>> DtoExchange(InboundFileRequest request, InboundFileConfig config, InboundFileContent fileContent, LoggerEx logger, params object[] args)
        {
            try
            {
                logger.Debug("开始执行DtoExchangeMiddleware");
                if (fileContent == null || fileContent.Content.IsEmptyTrim())
                {
                    // Null or blank content is thrown rather than returned, so it reaches the
                    // catch below and is logged at error level.
                    throw new Exception($"发生错误:文件{fileContent?.FilePath}不存在,退出执行!");
                }
                if (config.Mapping == null)
                {
                    throw new Exception($"配置的Mapping文件不存在!");
                }

                FileTypeEnum fileType = config.Mapping.FileType;
                switch (fileType)
                {
                    case FileTypeEnum.Xml:
                        XmlDocument xmlReq = new XmlDocument();
                        // Malformed XML makes LoadXml throw, and the catch turns that into a
                        // failed result.
                        xmlReq.LoadXml(fileContent.Content);
                        List<object> lstDtos = InboundHelper.XmlToDto(config.Mapping.XmlJsonMapping, xmlReq, config.DtoJsonStr);
                        if (lstDtos.IsEmpty())
                        {
                            // The JSON, text and EDI branches return a failure quietly, but an
                            // empty XML result is thrown and is therefore logged as an error.
                            throw new Exception($"xml文件{fileContent.FilePath}未解析出Dto对象!");
                        }

                        return ApiResultDto<List<object>>.CreateSuccessResult(lstDtos);
                    case FileTypeEnum.Json:
                        // JToken.Parse accepts either an object or an array at the root.
                        JToken jtoken = JToken.Parse(fileContent.Content);
                        List<object> lstDtosJson = InboundHelper.JsonToDto(config.Mapping.XmlJsonMapping, jtoken, config.DtoJsonStr, logger);
                        if (lstDtosJson.IsEmpty())
                        {
                            return ApiResultDto<List<object>>.CreateFailResult($"(json)未解析出Dto对象!");
                        }

                        return ApiResultDto<List<object>>.CreateSuccessResult(lstDtosJson);
                    case FileTypeEnum.Txt:
                        List<object> lstDtosTxt = InboundHelper.TxtToDto(config.Mapping.TxtMapping, fileContent, config.DtoJsonStr, logger);
                        if (lstDtosTxt.IsEmpty())
                        {
                            return ApiResultDto<List<object>>.CreateFailResult($"(txt)未解析出Dto对象!");
                        }
                        return ApiResultDto<List<object>>.CreateSuccessResult(lstDtosTxt);
                    case FileTypeEnum.Edi_X12:
                        List<object> ediDtos = InboundHelper.EdiToDto(config.Mapping.EdiMapping, fileContent, config.DtoJsonStr, logger);
                        if (ediDtos.IsEmpty())
                        {
                            return ApiResultDto<List<object>>.CreateFailResult($"(txt)未解析出Dto对象!");
                        }
                        return ApiResultDto<List<object>>.CreateSuccessResult(ediDtos);
                    default:
                        // A FileType with no branch here fails the file through the catch.
                        throw new NotImplementedException();
                }
            }
            catch (Exception e)
            {
                logger.Error(e, $"文件{fileContent?.FilePath}在执行DtoExchange时发生错误");
                return ApiResultDto<List<object>>.CreateFailResult(e);
            }
            finally
            {
                logger.Debug("结束执行DtoExchangeMiddleware");
            }
        }
    }
}
