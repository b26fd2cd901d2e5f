/*
 * Requests a token with one GET call and passes it with each DTO to InboundHelper.SetScmToken. The
 * request goes to the mapping's TokenUrl with the API key as a query parameter. The response is
 * read as an ApiResultSCM, and only a resultCode of 0 counts as success. The same list that came
 * in is returned, and any exception is reduced to a failed result that carries only its message.
 */
using ZALRAZO.Common;
using ZALRAZO.Extensions;
using ZALRAZO.Middleware.Interface.Inbound.File;
using ZALRAZO.Models;
using ZALRAZO.Models.Inbound.File;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using RestSharp;

namespace ZALRAZO.Middleware.Inbound.File
{
    public class GetTokenMiddleware : IGetTokenMiddleware
    {
        public ApiResultDto<List<object>> GetToken(InboundFileRequest request, InboundFileConfig config,
            List<object> data,
            LoggerEx logger, params object[] args)
        {
            try
            {
                if (config == null || config.Mapping == null || config.Mapping.OpenApiUrl.IsEmptyTrim())
                {
                    return ApiResultDto<List<object>>.CreateFailResult($"请求OpenApi时发生错误:OpenApiUrl不能为空!");
                }

                if (data.IsEmpty())
                {
                    return ApiResultDto<List<object>>.CreateFailResult($"请求OpenApi时发生错误:请求数据不能为空!");
                }

                // For example, a TokenUrl of T and an ApiKey of K give the request URL T?apikey=K.
                var url = $"{config.Mapping.TokenUrl}?apikey={config.ApiKey}";
                logger.Info($"开始获取Token,{config.Mapping.TokenUrl}");
                Stopwatch stopwatch = new Stopwatch();
                stopwatch.Start();
                string result = RestSharpHelper.GetResponseStr(url, timeOut: 10000, method: Method.GET,
                    headersDic: null, requestBodyDic: null, isIgnoreServerCertificateValidation: false);
                stopwatch.Stop();

                logger.Info($"结束获取Token,共耗时{stopwatch.ElapsedMilliseconds}ms");
                if (result.IsEmptyTrim())
                {
                    return ApiResultDto<List<object>>.CreateFailResult($"请求OpenApi时发生错误:获取Token返回结果为空!");
                }

                var scmResult = JsonConvert.DeserializeObject<ApiResultSCM>(result);
                // Any non-zero code fails the step, and the raw response text is placed in the
                // failure message.
                if (scmResult.resultCode != 0)
                {
                    return ApiResultDto<List<object>>.CreateFailResult($"请求OpenApi时发生错误:获取Token失败,{result}!");
                }

                foreach (var item in data)
                {
                    // 设置token
                    InboundHelper.SetScmToken(jt: item as JToken, apiResultSCMToken: scmResult, apiKey: config.ApiKey,
                        transactionId: request.TransactionId.IsEmptyTrim() ? logger.TransactionId : request.TransactionId);
                }

                return ApiResultDto<List<object>>.CreateSuccessResult(data);
            }
            catch (Exception ex)
            {
                return ApiResultDto<List<object>>.CreateFailResult($"获取Token时发生错误:{ex.Message}");
            }
        }
    }
}
