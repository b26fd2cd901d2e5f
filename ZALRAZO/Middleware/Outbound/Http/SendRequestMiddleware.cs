/*
 * Sends the prepared request to the configured URL and returns the response body as text. Query
 * parameters are appended to the URL here, while headers and body are handed as dictionaries to
 * RestSharpHelper, which sends the call as POST or GET according to config.IsPost. The call also
 * sets data.ReadDataBeginTime when it is still unset. Missing configuration, a failed call or a
 * blank response all end as a logged, failed result.
 */
using ZALRAZO.Middleware.Interface.Outbound.Http;
using System;
using System.Text;
using System.Diagnostics;
using RestSharp;
using ZALRAZO.Common;
using ZALRAZO.Extensions;
using ZALRAZO.Models.Outbound;
using ZALRAZO.Models;
using ZALRAZO.Models.Outbound.Http;

namespace ZALRAZO.Middleware.Outbound.Http
{
    public class SendRequestMiddleware : ISendRequestMiddleware
    {
        public ApiResultDtoStr SendRequest(OutboundHttpRequest request, OutboundHttpConfig config, HttpRequestDto requestDto, OutboundSqlResult data, LoggerEx logger, params object[] args)
        {
            try
            {
                logger.Info("开始执行SendRequest中间件");
                if (config == null || config.Url.IsEmptyTrim())
                {
                    throw new ArgumentException("url不能为空,请检查配置文件中是否配置!");
                }
                // A request without body parameters is rejected even when it would be sent as GET.
                if (requestDto == null || requestDto.BodyParameter == null || requestDto.BodyParameter.Parameters.IsEmpty())
                {
                    throw new ArgumentException("请求参数Body不能为空");
                }
                StringBuilder sbUrl = new StringBuilder(config.Url);
                if (requestDto.QueryParameter != null && requestDto.QueryParameter.Parameters.IsNotEmpty())
                {
                    // Picks the joining character: none if the URL already ends with '?', '&' if
                    // it already holds a '?', otherwise '?'. For example, "p?a=1" gets '&', "p"
                    // gets '?' and "p?" gets nothing.
                    if (!config.Url.EndsWith('?')) sbUrl.Append(config.Url.Contains('?') ? '&' : '?');
                    var queryParameter = requestDto.QueryParameter;
                    foreach (var queryKeyValue in queryParameter.Parameters)
                    {
                        string queryParameterName = queryKeyValue.Key;
                        string queryParameterValue = queryKeyValue.Value;
                        // A pair is skipped only when both name and value are blank; a blank name
                        // with a value is still appended.
                        if (queryParameterName.IsEmptyTrim() && queryParameterValue.IsEmptyTrim()) continue;
                        // Only values are URL-encoded; names are appended as written.
                        if (queryParameter.IsUrlEnCode)
                        {
                            queryParameterValue = queryParameterValue.ToUrlEncodeString();
                        }
                        sbUrl.AppendByDelimiter($"{queryParameterName}={queryParameterValue}", '&');
                    }
                    sbUrl.RemoveLastChar();
                }
                var url = sbUrl.ToString();
                logger.Info("SendRequest的url:" + url);
                var httpHeader = requestDto.HeaderParameter?.GetDicParameter();
                var httpBody = requestDto.BodyParameter.GetDicParameter();
                logger.Info("开始SendRequest Api接口");
                var watch = new Stopwatch();
                string apiResponseResult = string.Empty;
                logger.Debug($"开始调用第三方Api接口,参数如下:{Environment.NewLine}\r\nUrl是:{url}{Environment.NewLine}\r\nHeader的内容是:{httpHeader.ToStringEx()}{Environment.NewLine}\r\nBody的内容是:{httpBody.ToStringEx()}{Environment.NewLine}");
                // Set only when empty, so an earlier timestamp on the record is kept.
                if (!data.ReadDataBeginTime.HasValue)
                {
                    data.ReadDataBeginTime = DateTime.Now;
                }
                watch.Start();
                try
                {
                    // The timeout is configured in seconds and passed times 1000. The content type
                    // decides, through IsParameterBodyEx, the last argument.
                    apiResponseResult = RestSharpHelper.GetResponseStr(url, config.TimeOutSecond * 1000, config.IsPost ? Method.POST : Method.GET, httpBody, httpHeader, config.ContentType.IsParameterBodyEx());
                    watch.Stop();
                }
                catch (Exception ex)
                {
                    watch.Stop();
                    logger.Error(ex, $"调用第三方Api接口发生错误,耗时:{watch.ElapsedMilliseconds}毫秒\r\nUrl:{url}\r\nHeader:{httpHeader.ToStringEx()}\r\nBody:{httpBody.ToStringEx()}\r\n");
                    // Rethrown after the full request is logged, so the outer catch turns it into
                    // a failed result.
                    throw;
                }
                logger.Info($"成功调用第三方Api接口,耗时:{watch.ElapsedMilliseconds}毫秒,接口返回值:{apiResponseResult}");
                // A blank response counts as failure even when the call itself succeeded.
                if (apiResponseResult.IsEmptyTrim())
                {
                    throw new Exception("三方接口返回为空.");
                }
                return ApiResultDtoStr.CreateSuccessResult(apiResponseResult);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "SendRequest时发生错误");
                return ApiResultDtoStr.CreateFailResult(ex);
            }
            finally
            {
                logger.Info("结束执行SendRequest中间件");
            }
        }
    }
}
