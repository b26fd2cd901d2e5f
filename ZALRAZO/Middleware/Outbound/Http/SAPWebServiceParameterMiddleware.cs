/*
 * Builds the HTTP request description for a SOAP call that carries one outbound XML payload. It
 * copies the template in the same way as the generic parameter builder, but it requires a
 * non-empty header set that contains SOAPAction and defaults Content-Type to
 * text/xml;charset=UTF-8. Configured UserName and Pwd headers are turned into an Authorization
 * header, and the payload goes into the body under the fixed key text/xml;charset=UTF-8. Missing
 * settings and other exceptions are logged and returned as a failure result.
 */
using ZALRAZO.Middleware.Interface.Outbound.Http;
using ZALRAZO.Models;
using ZALRAZO.Models.Outbound.Http;
using ZALRAZO.Extensions;
using System;
using ZALRAZO.Common;



namespace ZALRAZO.Middleware.Outbound.Http
{
    public class SAPWebServiceParameterMiddleware : IParameterMiddleware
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
                if (config.HttpRequestDto.QueryParameter != null && !config.HttpRequestDto.QueryParameter.Parameters.IsEmpty())
                {
                    requestDto.QueryParameter = config.HttpRequestDto.QueryParameter.DeepCopy();
                }
                // The header checks run before any header is copied, so a template without headers
                // or without SOAPAction fails before the DTO is filled.
                if (config.HttpRequestDto?.HeaderParameter?.Parameters == null || config.HttpRequestDto.HeaderParameter.Parameters.IsEmpty())
                {
                    throw new ArgumentNullException($"HeaderParameter中缺少参数!");
                }
                if (!config.HttpRequestDto.HeaderParameter.Parameters.TryGetValue("SOAPAction", out string soapAction))
                {
                    throw new ArgumentNullException($"HeaderParameter中缺少SOAPAction参数!");
                }

                // Headers go into a new dictionary, so adding Content-Type or removing the
                // credentials below does not change the config.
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
                if (!requestDto.HeaderParameter.Parameters.ContainsKey("Content-Type"))
                {
                    requestDto.HeaderParameter.Parameters.Add("Content-Type", "text/xml;charset=UTF-8");
                }
                // SOAPAction was already copied by the loop; the indexer sets it again without
                // throwing, where Add would throw.
                requestDto.HeaderParameter.Parameters["SOAPAction"] = soapAction;

                // Both UserName and Pwd must be present for the Authorization header to be added;
                // they are then taken out of the headers the loop above copied.
                if (config.HttpRequestDto.HeaderParameter.Parameters.TryGetValue("UserName", out string UserName) && config.HttpRequestDto.HeaderParameter.Parameters.TryGetValue("Pwd", out string Pwd))
                {
                    requestDto.HeaderParameter.Parameters.Remove("UserName");
                    requestDto.HeaderParameter.Parameters.Remove("Pwd");
                    // Add throws if the template already defines an Authorization header, which
                    // turns the call into a failure result. The credentials are read from the
                    // config, not from the copied headers.
                    requestDto.HeaderParameter.Parameters.Add("Authorization", SignHelper.BasicAuthentication(UserName, Pwd));
                }

                // Body parameters start from a new dictionary, so the payload entry added below is
                // never written into the config.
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
                // The body key is fixed rather than taken from the Content-Type header, so a
                // configured Content-Type does not change it. A template body parameter with this
                // same key makes Add throw.
                requestDto.BodyParameter.Parameters.Add("text/xml;charset=UTF-8", data.HttRequestStr);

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
