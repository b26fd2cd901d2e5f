/*
 * Declares the stage contracts of the HTTP-driven inbound flow: checking and decrypting the
 * incoming request, turning it into records, adding data, getting a token, calling the OpenApi and
 * building the reply. ExChangeData creates the record list from the request and config alone; the
 * stages after it take and return that list, and ToResult turns a result and the records into the
 * IActionResult sent back.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using ZALRAZO.Extensions;
using ZALRAZO.Models;
using ZALRAZO.Models.Inbound.Http;

namespace ZALRAZO.Middleware.Interface.Inbound.Http
{
    /// <summary>
    /// 请求校验中间件
    /// </summary>
    public interface IValidateMiddleware
    {
        ApiResultDtoStr Validate(InboundHttpRequest request, InboundHttpConfig config, LoggerEx logger, params object[] args);
    }

    /// <summary>
    /// 解密中间件
    /// </summary>
    public interface IDecryptMiddleware
    {
        ApiResultDtoStr Decrypt(InboundHttpRequest request, InboundHttpConfig config, LoggerEx logger, params object[] args);
    }

    /// <summary>
    /// 报文转Dto中间件
    /// </summary>
    public interface IDtoExchangeMiddleware
    {
        /// <summary>
        /// Unlike the file flow, there is no per-file content here; the records come straight from
        /// the request.
        /// </summary>
        ApiResultDto<List<object>> ExChangeData(InboundHttpRequest request, InboundHttpConfig config, LoggerEx logger, params object[] args);
    }

    /// <summary>
    /// 补充其他数据中间件
    /// </summary>
    public interface IExChangeOtherDataMiddleware
    {
        ApiResultDto<List<object>> ChangeOtherData(InboundHttpRequest request, InboundHttpConfig config, List<object> data, LoggerEx logger, params object[] args);
    }

    /// <summary>
    /// 获取Token中间件
    /// </summary>
    public interface IGetTokenMiddleware
    {
        ApiResultDto<List<object>> GetToken(InboundHttpRequest request, InboundHttpConfig config, List<object> data, LoggerEx logger, params object[] args);
    }

    /// <summary>
    /// 请求OpenApi中间件
    /// </summary>
    public interface IRequestOpenApiMiddleware
    {
        ApiResultDto<List<string>> RequestOpenApi(InboundHttpRequest request, InboundHttpConfig config, List<object> data, LoggerEx logger, params object[] args);
    }

    /// <summary>
    /// 返回结果中间件
    /// </summary>
    public interface IResultMiddleware
    {
        /// <summary>
        /// Generic in T so one method can answer with any stage's result, such as the record list
        /// or the OpenApi's string list.
        /// </summary>
        IActionResult ToResult<T>(InboundHttpRequest request, List<object> data, InboundHttpConfig config, ApiResultDto<T> result, LoggerEx logger, params object[] args);
    }
}
