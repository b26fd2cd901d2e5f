/*
 * Builds the outgoing HTTP request for one record in two stages: it first fetches a token over
 * HTTP and writes it into the record's JSON body, then assembles query, header and body parameters
 * from the configured templates. MakeHttpRequestParameter calls GetToken before anything else.
 * GetToken rewrites data.HttRequestStr in place, and the body value added at the end is read from
 * that same field after the rewrite. Headers and body are copied key by key into new dictionaries,
 * so the additions made here never change the configured templates. Every failure is logged and
 * returned as a failed ApiResultDto rather than thrown to the caller.
 */
using ZALRAZO.Middleware.Interface.Outbound.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using NLog;
using ZALRAZO.Common;
using ZALRAZO.Extensions;
using ZALRAZO.Models.Outbound;
using ZALRAZO.Models;
using ZALRAZO.Models.Outbound.Http;

namespace ZALRAZO.Middleware.Outbound.Http
{
    public class SCMParameterMiddleware : IParameterMiddleware
    {
        /// <summary>
        /// Returns a failed result when the token call fails or when any step throws; the name of
        /// the body parameter that carries the JSON is taken from the Content-Type header.
        /// </summary>
        public ApiResultDto<HttpRequestDto> MakeHttpRequestParameter(OutboundHttpRequest request, OutboundHttpConfig config, OutboundSqlResultHttp data, LoggerEx logger, params object[] args)
        {
            try
            {
                logger.Info("开始MakeHttpRequestParameter");
                // This check throws instead of returning, so the catch below logs it and turns it
                // into a failed result, and the closing log in finally still runs.
                if (request == null || config == null || config.HttpRequestDto == null || data == null)
                {
                    throw new ArgumentNullException("参数不能为空!");
                }
                logger.Info("data.httpStr是" + data.HttRequestStr);
                // Must run before the body is built, because on success it replaces
                // data.HttRequestStr with JSON that now carries the token.
                var tokenResult = GetToken(data, config.ApiKey, logger);
                if (!tokenResult.Success)
                {
                    return ApiResultDto<HttpRequestDto>.CreateFailResult(tokenResult.Msg);
                }
                HttpRequestDto httpRequest = new HttpRequestDto();
                // Query parameters are deep-copied only when the template has at least one;
                // otherwise httpRequest.QueryParameter is left as constructed.
                if (config.HttpRequestDto.QueryParameter != null && !config.HttpRequestDto.QueryParameter.Parameters.IsEmpty())
                {
                    httpRequest.QueryParameter = config.HttpRequestDto.QueryParameter.DeepCopy();
                }
                // A fresh header dictionary is always created, so Content-Type can be added below
                // without touching the configured template.
                httpRequest.HeaderParameter = new HttpRequestParameterDto { Parameters = new Dictionary<string, string>() };
                if (config.HttpRequestDto.HeaderParameter != null)
                {
                    httpRequest.HeaderParameter.IsUrlEnCode = config.HttpRequestDto.HeaderParameter.IsUrlEnCode;
                    if (!config.HttpRequestDto.HeaderParameter.Parameters.IsEmpty())
                    {
                        foreach (var kvp in config.HttpRequestDto.HeaderParameter.Parameters)
                        {
                            httpRequest.HeaderParameter.Parameters.Add(kvp.Key, kvp.Value);
                        }
                    }
                }
                // A Content-Type given in the configured headers wins; the value derived from
                // config.ContentType is used only when none was configured.
                if (!httpRequest.HeaderParameter.Parameters.ContainsKey("Content-Type"))
                {
                    httpRequest.HeaderParameter.Parameters.Add("Content-Type", config.ContentType.ContentTypeStringEx());
                }
                httpRequest.BodyParameter = new HttpRequestParameterDto { Parameters = new Dictionary<string, string>() };
                if (config.HttpRequestDto.BodyParameter != null)
                {
                    httpRequest.BodyParameter.IsUrlEnCode = config.HttpRequestDto.BodyParameter.IsUrlEnCode;
                    if (!config.HttpRequestDto.BodyParameter.Parameters.IsEmpty())
                    {
                        foreach (var kvp in config.HttpRequestDto.BodyParameter.Parameters)
                        {
                            httpRequest.BodyParameter.Parameters.Add(kvp.Key, kvp.Value);
                        }
                    }
                }
                // The body parameter is named after the media type without anything after ';'. For
                // example, a header value of "application/json; charset=utf-8" gives the name
                // "application/json".
                var dataName = string.Empty;
                if (httpRequest.HeaderParameter.Parameters.ContainsKey("Content-Type"))
                {
                    dataName = httpRequest.HeaderParameter.Parameters["Content-Type"];
                    if (dataName.ContainsEx(";", StringComparison.OrdinalIgnoreCase))
                    {
                        dataName = dataName.Split(';')[0];
                    }
                }
                else
                {
                    dataName = config.ContentType.ToParameterNameEx(config.DataParameterName);
                }
                // Add throws if a configured body parameter already uses this name; the catch
                // turns that into a failed result.
                httpRequest.BodyParameter.Parameters.Add(dataName, data.HttRequestStr);
                return ApiResultDto<HttpRequestDto>.CreateSuccessResult(httpRequest, "");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "MakeHttpRequestParameter时发生异常!");
                return ApiResultDto<HttpRequestDto>.CreateFailResult(ex);
            }
            finally
            {
                logger.Info("结束MakeHttpRequestParameter");
            }
        }
        /// <summary>
        /// The body is parsed before the token call, so malformed or blank input fails without any
        /// network request. The timeout argument of 10000 uses the same unit that SendRequest fills
        /// with seconds times 1000.
        /// </summary>
        public static ApiResultDtoStr GetToken(OutboundSqlResultHttp data, string apiKey, LoggerEx logger)
        {
            try
            {
                if (data.HttRequestStr.IsEmptyTrim())
                {
                    return ApiResultDtoStr.CreateFailResult("请求报文不能为空!");
                }
                JToken jsonMsg = JToken.Parse(data.HttRequestStr);
                var tokenUrl = AppSettingUtility.Instance.Urls.SCMTokenUrl + "?apikey=" + apiKey;
                logger.Info("开始获取Token," + AppSettingUtility.Instance.Urls.SCMTokenUrl);
                var watch = new Stopwatch();
                watch.Start();
                string strTokenResult = RestSharpHelper.GetResponseStr(tokenUrl, 10000);
                watch.Stop();
                logger.Info($"结束获取Token,共耗时{watch.ElapsedMilliseconds}ms,结果:{strTokenResult}");
                if (strTokenResult.IsEmptyTrim())
                {
                    return ApiResultDtoStr.CreateFailResult("获取Token返回结果为空!");
                }
                ApiResultSCM tokenResult = JsonConvert.DeserializeObject<ApiResultSCM>(strTokenResult);
                // Only a resultCode of 0 counts as success; any other code puts the raw response
                // text into the failure message.
                if (tokenResult.resultCode != 0)
                {
                    return ApiResultDtoStr.CreateFailResult("获取Token失败," + strTokenResult + "!");
                }
                // SetScmToken writes the token into jsonMsg, and the next line serializes jsonMsg
                // without indentation back into data.HttRequestStr, which is how the token reaches
                // the caller.
                InboundHelper.SetScmToken(jsonMsg, tokenResult, apiKey, logger.TransactionId);
                data.HttRequestStr = jsonMsg.ToString(Newtonsoft.Json.Formatting.None);
                return ApiResultDtoStr.CreateSuccessResult("");
            }
            catch (Exception ex)
            {
                // Exceptions, JSON parse errors included, are logged and returned as a failed
                // result carrying the exception message, so this method never throws to its
                // caller.
                logger.Error(ex);
                return ApiResultDtoStr.CreateFailResult("获取Token时发生错误:" + ex.GetExMsg());
            }
        }
    }
}
