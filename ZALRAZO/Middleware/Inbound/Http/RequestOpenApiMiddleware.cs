/*
 * Posts each data item as JSON to the configured OpenApi URL, one request per item, and collects
 * the raw reply strings in input order. After checking the URL and that data is non-empty, it
 * serializes each item and sends it with a JSON Content-Type header and the shared per-call
 * timeout. A blank reply or an exception for one item is replaced by a serialized ApiResultSCM
 * error for that item. One failure therefore does not stop the rest, and the output list has one
 * entry per input item.
 */
using ZALRAZO.Common;
using ZALRAZO.Extensions;
using ZALRAZO.Middleware.Interface.Inbound.Http;
using ZALRAZO.Models;
using ZALRAZO.Models.Inbound.Http;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;

namespace ZALRAZO.Middleware.Inbound.Http
{
    /// <summary>
    /// RequestOpenApi
    /// </summary>
    public class RequestOpenApiMiddleware : IRequestOpenApiMiddleware
    {
        /// <summary>
        /// This value is used both as the Content-Type header and as the key of the single body
        /// entry.
        /// </summary>
        private const string ContentType = "application/json";
        public ApiResultDto<List<string>> RequestOpenApi(InboundHttpRequest request, 
            InboundHttpConfig config, List<object> data, LoggerEx logger, params object[] args)
        {
            try
            {
                if (config == null || config.InboundMapping == null
                    || config.InboundMapping.OpenApiUrl.IsEmptyTrim())
                {
                    return ApiResultDto<List<string>>.CreateFailResult($"请求OpenApi时发生错误:OpenApiUrl不能为空!");
                }
                if (data.IsEmpty())
                {
                    return ApiResultDto<List<string>>.CreateFailResult($"请求OpenApi时发生错误:请求数据不能为空!");
                }
                var header = new Dictionary<string, string>();
                header.Add("Content-Type", ContentType);
                List<string> outList = new List<string>();
                foreach (var item in data)
                {
                    try
                    {
                        // JToken items, JObject included, are written compactly without
                        // indentation; any other object is serialized with JsonConvert.
                        var inputStr = (item as JToken)?.ToString(Formatting.None) ??
                            (item as JObject)?.ToString(Formatting.None) ?? JsonConvert.SerializeObject(item);
                        var body = new Dictionary<string, string>();
                        body.Add(ContentType, inputStr);
                        logger.Debug($"调用OpenApi的Url:\r\n{config.InboundMapping.OpenApiUrl}" +
                            $"\r\n参数:\r\n{inputStr}");
                        logger.Info($"开始调用OpenApi");
                        var outStr = RestSharpHelper.GetResponseStr(
                                config.InboundMapping.OpenApiUrl, Consts.ConstTimeOut.RequestOpeApiOnceTimeOutMilliSecond, Method.POST, body, header, true);
                        logger.Debug($"结束调用OpenApi,返回值是:{outStr}");
                        // The substitute entry carries ProgramBusinessAbnormal as resultCode, the
                        // logger's transaction id, and a message saying the reply was empty.
                        if (outStr.IsEmptyTrim())
                        {
                            outList.Add(JsonConvert.SerializeObject(new ApiResultSCM()
                            {
                                resultCode = (int)ApiResultEnumSCM.ProgramBusinessAbnormal,
                                transactionId = logger.TransactionId,
                                msg = $"请求OpenApi时发生错误:openApi返回结果为空!"
                            }));
                        }
                        else outList.Add(outStr);
                    }
                    catch (Exception ex)
                    {
                        outList.Add(JsonConvert.SerializeObject(new ApiResultSCM()
                        {
                            resultCode = (int)ApiResultEnumSCM.ProgramBusinessAbnormal,
                            transactionId = logger.TransactionId,
                            msg = ex.Message
                        }));
                    }
                }
                return ApiResultDto<List<string>>.CreateSuccessResult(outList);
            }
            catch (Exception ex)
            {
                // This is reached only for failures outside the per-item try, and the message
                // holds the full exception text, not just its message.
                return ApiResultDto<List<string>>.CreateFailResult($"请求OpenApi时发生错误:" + ex);
            }
        }
    }
}
