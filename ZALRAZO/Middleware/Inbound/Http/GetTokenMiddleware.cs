/*
 * Fetches a token with one GET request and stamps it onto every item of the data list. It
 * validates the config and checks that data is non-empty, then calls the token URL with the API
 * key as a query parameter, times the call and deserializes the reply as ApiResultSCM. Only a
 * resultCode of 0 counts as success; each item then gets the token, API key and a transaction id
 * through InboundHelper.SetScmToken, and the same list is returned.
 */
using ZALRAZO.Extensions;
using ZALRAZO.Middleware.Interface.Inbound.Http;
using ZALRAZO.Models;
using ZALRAZO.Models.Inbound.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using ZALRAZO.Common;

namespace ZALRAZO.Middleware.Inbound.Http
{
    /// <summary>
    /// 获取Token
    /// </summary>
    public class GetTokenMiddleware : IGetTokenMiddleware
    {
        public ApiResultDto<List<object>> GetToken(InboundHttpRequest request,
            InboundHttpConfig config, List<object> data, LoggerEx logger, params object[] args)
        {
            try
            {
                if (config == null || config.InboundMapping == null ||
                    config.InboundMapping.OpenApiUrl.IsEmptyTrim())
                {
                    return ApiResultDto<List<object>>.CreateFailResult("请求OpenApi时发生错误:OpenApiUrl不能为空!");
                }
                if (data.IsEmpty())
                {
                    return ApiResultDto<List<object>>.CreateFailResult("请求OpenApi时发生错误:请求数据不能为空!");
                }
                var url = $"{config.InboundMapping.TokenUrl}?apikey={config.ApiKey}";
                logger.Info($"开始获取Token,{config.InboundMapping.TokenUrl}");
                Stopwatch time = new Stopwatch();
                time.Start();
                // Waits up to 10000 ms for the token reply and sends no body and no extra headers.
                var outStr = RestSharpHelper.GetResponseStr(
                        url, 10000, Method.GET, null, null, true);
                time.Stop();
                logger.Info($"结束获取Token,共耗时{time.ElapsedMilliseconds}ms");
                if (outStr.IsEmptyTrim())
                {
                    return ApiResultDto<List<object>>.CreateFailResult("获取Token返回结果为空!");
                }
                var tokenResult = JsonConvert.DeserializeObject<ApiResultSCM>(outStr);
                if (tokenResult.resultCode != 0)
                {
                    return ApiResultDto<List<object>>.CreateFailResult($"获取Token失败,{outStr}!");
                }
                foreach (var item in data)
                {
                    // Items are cast with as JToken, so an item that is not a JToken is passed as
                    // null. The request's TransactionId is used when present, otherwise the
                    // logger's.
                    InboundHelper.SetScmToken(item as JToken, tokenResult, config.ApiKey,
                        request.TransactionId.IsEmptyTrim() ? logger.TransactionId : request.TransactionId);
                }
                return ApiResultDto<List<object>>.CreateSuccessResult(data);
            }
            catch (Exception ex)
            {
                // Any exception, including a reply that is not valid JSON, ends here as a fail
                // result carrying only the exception message; nothing is logged.
                return ApiResultDto<List<object>>.CreateFailResult("获取Token时发生错误:" + ex.Message);
            }
        }
    }
}
