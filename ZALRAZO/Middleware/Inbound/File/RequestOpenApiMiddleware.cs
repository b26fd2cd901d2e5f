/*
 * Sends records to the configured OpenApiUrl one at a time as JSON POST requests and turns each
 * reply into an ApiResultSCM, so the output holds exactly one entry per record, in input order. In
 * the file workflow it receives the record list returned by the optional token step, and its
 * result is passed on to the backup, upload and email follow-up work. One header dictionary is
 * built before the loop and shared by all posts, while each record gets a fresh body dictionary.
 */
using ZALRAZO.Common;
using ZALRAZO.Extensions;
using ZALRAZO.Middleware.Interface.Inbound.File;
using ZALRAZO.Models;
using ZALRAZO.Models.Enums;
using ZALRAZO.Models.Inbound.File;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using RestSharp;

namespace ZALRAZO.Middleware.Inbound.File
{
    /// <summary>
    /// Posts each record to the OpenApi one at a time and collects one result for each record.
    /// </summary>
    public class RequestOpenApiMiddleware : IRequestOpenApiMiddleware
    {
        /// <summary>
        /// Returns a fail result with no list when the URL or data is missing. Otherwise it returns
        /// the list of serialized per-record results, marked as failed if any record did not
        /// succeed.
        /// </summary>
        public ApiResultDto<List<string>> RequestOpenApi(InboundFileRequest request, InboundFileConfig config,
            List<object> data,
            LoggerEx logger, params object[] args)
        {
            try
            {
                // Checked before the loop, so a blank URL stops the step before any record is
                // sent.
                if (config == null || config.Mapping == null || config.Mapping.OpenApiUrl.IsEmptyTrim())
                {
                    return ApiResultDto<List<string>>.CreateFailResult($"请求OpenApi时发生错误:OpenApiUrl不能为空!");
                }

                if (data.IsEmpty())
                {
                    return ApiResultDto<List<string>>.CreateFailResult($"请求OpenApi时发生错误:请求数据不能为空!");
                }

                // 设置header
                Dictionary<string, string> headerDic = new Dictionary<string, string>();
                // Built once outside the loop and reused for every post.
                headerDic.Add("Content-Type", "application/json");

                List<ApiResultSCM> apiResultScms = new List<ApiResultSCM>();
                foreach (var d in data)
                {
                    // A failure on one record is kept as resultCode 5 and the loop goes on, so the
                    // other records are still sent.
                    try
                    {
                        string str;
                        // JObject derives from JToken, so the JObject branch never runs; JTokens
                        // are serialized without indentation.
                        if (d is JToken jToken)
                        {
                            str = jToken.ToString(Formatting.None);
                        }
                        else if (d is JObject jObject)
                        {
                            str = jObject.ToString(Formatting.None);
                        }
                        else
                        {
                            // Records that are not JSON tokens, such as plain objects, are
                            // serialized with Newtonsoft's default settings.
                            str = JsonConvert.SerializeObject(d);
                        }

                        Dictionary<string, string> bodyDic = new Dictionary<string, string>();
                        // The body dictionary uses the content type as its key and the compact
                        // JSON text as its value.
                        bodyDic.Add("application/json", str);

                        logger.Info($"调用OpenApi的Url:\r\n{config.Mapping.OpenApiUrl}\r\n参数:\r\n{str}");
                        logger.Info($"开始调用OpenApi");
                        // Each post runs synchronously and waits up to the shared per-call
                        // timeout, so the total time grows with the record count: ten records take
                        // the sum of ten round trips.
                        string result = RestSharpHelper.GetResponseStr(config.Mapping.OpenApiUrl, Consts.ConstTimeOut.RequestOpeApiOnceTimeOutMilliSecond,
                            Method.POST, bodyDic, headerDic, isIgnoreServerCertificateValidation: false);
                        logger.Info($"结束调用OpenApi,返回值是:{result}");
                        if (result.IsEmptyTrim())
                        {
                            // An empty or whitespace reply becomes a resultCode 5 entry, which
                            // carries the request's TransactionId exactly as given.
                            apiResultScms.Add(new ApiResultSCM()
                            {
                                resultCode = (int)ApiResultEnumSCM.ProgramBusinessAbnormal,
                                transactionId = request.TransactionId,
                                msg = $"请求OpenApi时发生错误:openApi返回结果为空!"
                            });
                        }
                        else
                        {
                            // 根据transactionId获取ID,主要是为了RawData使用.
                            ApiResultSCM scmResult = InboundHelper.GetApiResultSCM(result, logger.TransactionId);
                            apiResultScms.Add(scmResult);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the exception message is kept here, while the outer catch keeps the
                        // full exception text.
                        apiResultScms.Add(new ApiResultSCM()
                        {
                            resultCode = (int)ApiResultEnumSCM.ProgramBusinessAbnormal,
                            transactionId = request.TransactionId,
                            msg = ex.Message
                        });
                    }
                }

                // Each ApiResultSCM is turned back into JSON text, so replies parsed by
                // GetApiResultSCM are passed on re-serialized, not as raw response strings.
                List<string> lstResult = apiResultScms.Select(d => JsonConvert.SerializeObject(d)).ToList();
                // The step succeeds only when every record comes back Success; otherwise all the
                // results are still returned with the failure.
                if (apiResultScms.All(d => d.resultCode == ResultCodeEnum.Success.ToInt()))
                {
                    return ApiResultDto<List<string>>.CreateSuccessResult(lstResult);
                }
                else
                {
                    return ApiResultDto<List<string>>.CreateFailMsgAndResult(lstResult, "RequestOpenApi未成功!");
                }
            }
            catch (Exception e)
            {
                // Handles errors thrown outside the per-record handling. e.ToString() adds the
                // exception type and stack trace to the message.
                return ApiResultDto<List<string>>.CreateFailResult($"请求OpenApi时发生错误:{e.ToString()}");
            }
        }
    }
}
