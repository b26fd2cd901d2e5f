/*
 * Builds the HTTP request description for one outbound payload from the configured request
 * template. Query parameters are deep-copied, and header and body parameters are copied into new
 * dictionaries so the config is not altered. A Content-Type header is added from ContentType when
 * the template lacks one, and the payload string is placed in the body under the media type taken
 * from that header. Failures are logged and returned as a failure result.
 */
using ZALRAZO.Middleware.Interface.Outbound.Http;
using ZALRAZO.Models;
using ZALRAZO.Models.Outbound.Http;
using ZALRAZO.Extensions;
using System;

namespace ZALRAZO.Middleware.Outbound.Http
{
    public class ParameterMiddleware : IParameterMiddleware
    {
        public ApiResultDto<HttpRequestDto> MakeHttpRequestParameter(OutboundHttpRequest request, OutboundHttpConfig config, ZALRAZO.Models.Outbound.OutboundSqlResultHttp data, LoggerEx logger, params object[] args)
        {
            try
            {
                logger.Info("开始MakeHttpRequestParameter");

                //参数验证
                if (request == null || config == null || config.HttpRequestDto == null || data == null)
                {
                    throw new ArgumentNullException("参数不能为空!");
                }

                HttpRequestDto requestDto = new HttpRequestDto();
                // Query parameters are set only when the template has some; otherwise
                // QueryParameter keeps the new DTO's default.
                if (config.HttpRequestDto.QueryParameter != null && !config.HttpRequestDto.QueryParameter.Parameters.IsEmpty())
                {
                    requestDto.QueryParameter = config.HttpRequestDto.QueryParameter.DeepCopy();
                }
                // Headers always get a new dictionary, even when the template has none, so the
                // Content-Type default below has somewhere to go.
                requestDto.HeaderParameter = new HttpRequestParameterDto();
                requestDto.HeaderParameter.Parameters = new System.Collections.Generic.Dictionary<string, string>();
                if (config.HttpRequestDto.HeaderParameter != null)
                {
                    requestDto.HeaderParameter.IsUrlEnCode = config.HttpRequestDto.HeaderParameter.IsUrlEnCode;
                    if (!config.HttpRequestDto.HeaderParameter.Parameters.IsEmpty())
                    {
                        foreach (var param in config.HttpRequestDto.HeaderParameter.Parameters)
                        {
                            requestDto.HeaderParameter.Parameters.Add(param.Key, param.Value);
                        }
                    }
                }
                // The new dictionary uses the default case-sensitive comparer, so a template key
                // such as content-type does not match here and a second Content-Type entry is
                // added.
                if (!requestDto.HeaderParameter.Parameters.ContainsKey("Content-Type"))
                {
                    requestDto.HeaderParameter.Parameters.Add("Content-Type", config.ContentType.ContentTypeStringEx());
                }

                requestDto.BodyParameter = new HttpRequestParameterDto();
                requestDto.BodyParameter.Parameters = new System.Collections.Generic.Dictionary<string, string>();
                if (config.HttpRequestDto.BodyParameter != null)
                {
                    requestDto.BodyParameter.IsUrlEnCode = config.HttpRequestDto.BodyParameter.IsUrlEnCode;
                    if (!config.HttpRequestDto.BodyParameter.Parameters.IsEmpty())
                    {
                        foreach (var param in config.HttpRequestDto.BodyParameter.Parameters)
                        {
                            requestDto.BodyParameter.Parameters.Add(param.Key, param.Value);
                        }
                    }
                }

                string strHttpRequestType = string.Empty;
                // The block above guarantees a Content-Type entry, so the body key comes from that
                // header with any parameters dropped. For example, application/json;charset=utf-8
                // becomes application/json.
                if (requestDto.HeaderParameter.Parameters.ContainsKey("Content-Type"))
                {
                    strHttpRequestType = requestDto.HeaderParameter.Parameters["Content-Type"];
                    if (strHttpRequestType.ContainsEx(";"))
                    {
                        strHttpRequestType = strHttpRequestType.Split(';')[0];
                    }
                }
                else
                {
                    strHttpRequestType = config.ContentType.ToParameterNameEx(config.DataParameterName);
                }
                // If the template already has a body parameter with this key, Add throws and the
                // whole call returns a failure result.
                requestDto.BodyParameter.Parameters.Add(strHttpRequestType, data.HttRequestStr);

                return ApiResultDto<HttpRequestDto>.CreateSuccessResult(requestDto);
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
