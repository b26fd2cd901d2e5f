/*
 * Passes the raw request body through unchanged as the only element of a success result. A
 * missing, empty or blank body is rejected first. Exceptions are logged and turned into a fail
 * result, and the start and end of each call are always logged.
 */
using ZALRAZO.Extensions;
using ZALRAZO.Middleware.Interface.Inbound.Http;
using ZALRAZO.Models;
using ZALRAZO.Models.Inbound.Http;
using System;
using System.Collections.Generic;

namespace ZALRAZO.Middleware.Inbound.Http
{
    /// <summary>
    /// Body不做任何加工处理
    /// </summary>
    public class BodyNoChangeData : IDtoExchangeMiddleware
    {
        public ApiResultDto<List<object>> ExChangeData(InboundHttpRequest request, InboundHttpConfig config, LoggerEx logger, params object[] args)
        {
            try
            {
                logger.Info("开始执行ExChangeData!");
                // The body is read only after the null and empty checks pass, so a null request
                // never reaches it; a body of only whitespace also fails.
                if (request == null || request.IsEmpty || request.Body.IsEmptyTrim())
                {
                    return ApiResultDto<List<object>>.CreateFailResult("非法请求:参数不能为空!");
                }
                return ApiResultDto<List<object>>.CreateSuccessResult(new List<object>() { request.Body });
            }
            catch (Exception ex)
            {
                logger.Error(ex, "转换数据时发生错误:");
                return ApiResultDto<List<object>>.CreateFailResult(ex);
            }
            finally
            {
                logger.Info("结束执行ExChangeData!");
            }
        }
    }
}
