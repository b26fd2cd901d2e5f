/*
 * Implements the DTO exchange step without doing any work. It ignores the request, config and
 * arguments and always returns a success result built from an empty string, so no DTO list is
 * produced.
 */
using ZALRAZO.Extensions;
using ZALRAZO.Middleware.Interface.Inbound.Http;
using ZALRAZO.Models;
using ZALRAZO.Models.Inbound.Http;
using System.Collections.Generic;

namespace ZALRAZO.Middleware.Inbound.Http
{
    /// <summary>
    /// 数据转换
    /// </summary>
    public class DtoExchangeMiddleware : IDtoExchangeMiddleware
    {
        public ApiResultDto<List<object>> ExChangeData(InboundHttpRequest request, InboundHttpConfig config, LoggerEx logger, params object[] args)
        {
            return ApiResultDto<List<object>>.CreateSuccessResult("");
        }
    }
}
