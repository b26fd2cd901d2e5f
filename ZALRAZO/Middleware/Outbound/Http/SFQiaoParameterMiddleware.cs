/*
 * Builds the request for a signed call. The fixed partnerID, serviceCode and checkCode values come
 * from the configured body parameters, and the body is then rebuilt from scratch with a timestamp,
 * a digest over the message and the message itself. Only a Content-Type header is sent; configured
 * headers and query parameters are not carried over. checkCode is used only for signing and is
 * never sent. Validation failures are thrown and turned into failed results by the catch.
 */
using ZALRAZO.Middleware.Interface.Outbound.Http;
using System;
using System.Collections.Generic;
using ZALRAZO.Common;
using ZALRAZO.Extensions;
using ZALRAZO.Models.Outbound;
using ZALRAZO.Models;
using ZALRAZO.Models.Outbound.Http;

namespace ZALRAZO.Middleware.Outbound.Http
{
    public class SFQiaoParameterMiddleware : IParameterMiddleware
    {
        public ApiResultDto<HttpRequestDto> MakeHttpRequestParameter(OutboundHttpRequest request, OutboundHttpConfig config, OutboundSqlResultHttp data, LoggerEx logger, params object[] args)
        {
            try
            {
                logger.Info($"开始MakeHttpRequestParameter");
                if (request == null || config == null || config.HttpRequestDto == null || data == null)
                {
                    throw new ArgumentNullException("参数不能为空!");
                }
                if (data.HttRequestStr.IsEmptyTrim())
                {
                    throw new ArgumentNullException("msgData", "请求报文msgData不能为空!");
                }
                HttpRequestDto httpRequest = new HttpRequestDto
                {
                    HeaderParameter = new HttpRequestParameterDto { Parameters = new Dictionary<string, string> { { "Content-Type", config.ContentType.ContentTypeStringEx() } } }
                };
                // All three keys must be present; each missing key gets its own message, checked
                // in the order partnerID, serviceCode, checkCode.
                if (config.HttpRequestDto?.BodyParameter?.Parameters == null || config.HttpRequestDto.BodyParameter.Parameters.IsEmpty())
                {
                    throw new ArgumentNullException("BodyParameter中缺少partnerID和serviceCode参数!");
                }
                if (!config.HttpRequestDto.BodyParameter.Parameters.TryGetValue("partnerID", out var partnerID))
                {
                    throw new ArgumentNullException("BodyParameter中缺少partnerID参数!");
                }
                if (!config.HttpRequestDto.BodyParameter.Parameters.TryGetValue("serviceCode", out var serviceCode))
                {
                    throw new ArgumentNullException("BodyParameter中缺少serviceCode参数!");
                }
                if (!config.HttpRequestDto.BodyParameter.Parameters.TryGetValue("checkCode", out var checkCode))
                {
                    throw new ArgumentNullException("BodyParameter中缺少checkCode参数!");
                }
                // The local DateTime.Now tick count, written as a decimal string. The same string
                // feeds both the digest and the timestamp field, so the two must never be computed
                // separately.
                var strTimestamp = DateTime.Now.Ticks.ToString();
                // The signed text is the message, then the timestamp, then checkCode, joined with
                // no separator.
                var msgDigest = SignHelper.URLEncodeMd5Base64(data.HttRequestStr + strTimestamp + checkCode, true);
                // requestID reuses the logger's transaction id, so the call can be matched to its
                // log lines. If config.DataParameterName equals one of the fixed keys, or is null,
                // the initializer throws and the request fails.
                var dicBodyParameter = new Dictionary<string, string>
                {
                    { "partnerID", partnerID },
                    { "requestID", logger.TransactionId },
                    { "serviceCode", serviceCode },
                    { "timestamp", strTimestamp },
                    { "msgDigest", msgDigest },
                    { config.DataParameterName, data.HttRequestStr }
                };
                httpRequest.BodyParameter = new HttpRequestParameterDto { Parameters = dicBodyParameter };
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
    }
}
