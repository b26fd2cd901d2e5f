/*
 * Declares the stages of the outbound HTTP flow: RouteApi can hand back a different request,
 * Prepare returns a DataSet, GetRequestData groups OutboundSqlResultHttp records by string key,
 * and each record is then turned into an HttpRequestDto, sent, flagged with the response and
 * passed on to a following API. From SendRequest on, the stages take the record as
 * OutboundSqlResult together with the HttpRequestDto built for it.
 */
using System.Collections.Generic;
using System.Data;
using ZALRAZO.Extensions;
using ZALRAZO.Models;
using ZALRAZO.Models.Outbound;
using ZALRAZO.Models.Outbound.Http;

namespace ZALRAZO.Middleware.Interface.Outbound.Http
{
    /// <summary>
    /// 路由接口中间件
    /// </summary>
    public interface IRouteApiMiddleware
    {
        /// <summary>
        /// Unlike every other stage it takes no config and returns the request itself, so it can
        /// rewrite the request the later stages see.
        /// </summary>
        ApiResultDto<OutboundHttpRequest> RouteApi(OutboundHttpRequest request, LoggerEx logger, params object[] args);
    }

    /// <summary>
    /// 准备数据中间件
    /// </summary>
    public interface IPrepareMiddleware
    {
        ApiResultDto<DataSet> Prepare(OutboundHttpRequest request, OutboundHttpConfig config, LoggerEx logger, params object[] args);
    }

    /// <summary>
    /// 获取请求数据中间件
    /// </summary>
    public interface IGetRequestDataMiddleware
    {
        ApiResultDto<Dictionary<string, List<OutboundSqlResultHttp>>> GetRequestData(OutboundHttpRequest request, OutboundHttpConfig config, DataSet dsPrepare, LoggerEx logger, params object[] args);
    }

    /// <summary>
    /// 生成请求参数中间件
    /// </summary>
    public interface IParameterMiddleware
    {
        ApiResultDto<HttpRequestDto> MakeHttpRequestParameter(OutboundHttpRequest request, OutboundHttpConfig config, OutboundSqlResultHttp data, LoggerEx logger, params object[] args);
    }

    /// <summary>
    /// 发送请求中间件
    /// </summary>
    public interface ISendRequestMiddleware
    {
        ApiResultDtoStr SendRequest(OutboundHttpRequest request, OutboundHttpConfig config, HttpRequestDto requestDto, OutboundSqlResult data, LoggerEx logger, params object[] args);
    }

    /// <summary>
    /// 更新标识中间件
    /// </summary>
    public interface IUpdateFlagMiddleware
    {
        /// <summary>
        /// Receives the response as a plain string, not as the ApiResultDtoStr that SendRequest
        /// returns.
        /// </summary>
        ApiResultDto<bool> UpdateFlag(OutboundHttpRequest request, OutboundHttpConfig config, HttpRequestDto requestDto, OutboundSqlResult data, string apiResult, LoggerEx logger, params object[] args);
    }

    /// <summary>
    /// 下一个接口中间件
    /// </summary>
    public interface INextApiMiddlware
    {
        /// <summary>
        /// Gets the same record, request and response text as UpdateFlag, so a further API call can
        /// build on them.
        /// </summary>
        ApiResultDtoStr Execute(OutboundHttpRequest request, OutboundHttpConfig config, HttpRequestDto requestDto, OutboundSqlResult data, string apiResult, LoggerEx logger, params object[] args);
    }
}
