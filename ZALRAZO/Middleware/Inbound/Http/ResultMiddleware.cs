/*
 * Builds the final HTTP response from a step result, choosing the format from the request's
 * content type. A null request gets the result as JSON directly. For JSON, a list-of-strings
 * result is first merged by GetResultByListStr with the logger's transaction id. XML content types
 * get the same merge rendered as XML text in a 200 ContentResult that uses the request's own
 * content type string. Other types get a plain-text summary for list results and JSON otherwise.
 * The chosen response is logged before it is returned.
 */
using ZALRAZO.Common;
using ZALRAZO.Extensions;
using ZALRAZO.Middleware.Interface.Inbound.Http;
using ZALRAZO.Models;
using ZALRAZO.Models.Inbound.Http;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ZALRAZO.Middleware.Inbound.Http
{
    /// <summary>
    /// 最终返回结果
    /// </summary>
    public class ResultMiddleware : IResultMiddleware
    {
        public IActionResult ToResult<T>(InboundHttpRequest request, List<object> data,
            InboundHttpConfig config, ApiResultDto<T> result, LoggerEx logger, params object[] args)
        {
            try
            {
                // Without a request there is no content type to follow, so the result falls back
                // to JSON.
                if (request == null)
                {
                    logger.Info("返回结果是:" + JsonConvert.SerializeObject(result));
                    return result.ToJsonResult();
                }
                var isSuccess= result.Success;
                IActionResult actionResult;
                switch (request.ContentType)
                {
                    case Models.Enums.ContentTypeEnum.Json://json
                        // Only an ApiResultDto<List<string>>, such as the per-item replies of the
                        // OpenApi step, goes through GetResultByListStr; any other T is serialized
                        // as it is.
                        if (result is ApiResultDto<List<string>> resultDto)
                        {
                            actionResult = resultDto.GetResultByListStr(logger.TransactionId).ToJsonResult();
                        }
                        else
                        {
                            actionResult = result.ToJsonResult();
                        }
                        break;
                    case Models.Enums.ContentTypeEnum.XmlApplication://xml
                    case Models.Enums.ContentTypeEnum.XmlText://soap
                        // Both XML branches answer with status 200 even when the result reports
                        // failure; success or failure stays inside the content.
                        if (result is ApiResultDto<List<string>> resultDto1)
                        {
                            actionResult = new ContentResult()
                            {
                                StatusCode = 200,
                                ContentType = request.StrContentType,
                                Content = resultDto1.GetResultByListStr(logger.TransactionId).ToXmlStrEx()
                            };
                        }
                        else
                        {
                            actionResult = new ContentResult()
                            {
                                StatusCode = 200,
                                ContentType = request.StrContentType,
                                Content = result.ToXmlStrEx()
                            };
                        }
                        break;
                    default:
                        // The text has the form Success:…,Status:…,Msg:…,Result:…, with Success
                        // taken from the original result and the rest from the merged one.
                        if (result is ApiResultDto<List<string>> resultDto2)
                        {
                            var listResult = resultDto2.GetResultByListStr(logger.TransactionId);
                            actionResult = new ContentResult()
                            {
                                StatusCode = 200,
                                ContentType = request.StrContentType,
                                Content = $"Success:{isSuccess},Status:{listResult.ResultCode},Msg:{listResult.Msg},Result:{listResult.Result}"
                            };
                        }
                        else
                        {
                            actionResult = result.ToJsonResult();
                        }
                        break;
                }
                logger.Info("返回结果是:" + JsonConvert.SerializeObject(actionResult));
                return actionResult;
            }
            catch (Exception ex)
            {
                // If building the response throws, a 200 text reply reports the original result's
                // flag, code and Result, with the exception message in place of Msg.
                return new ContentResult()
                {
                    StatusCode = 200,
                    ContentType = request.StrContentType,
                    Content = $"Success:{result.Success},ResultCode:{result.ResultCode},Msg:{ex.Message},Result:{result.Result}"
                };
            }
        }
    }
}
