/*
 * Implements the fill-in-missing-data step as a no-op. The incoming data list is dropped and a
 * success result built from an empty string is returned, so the result carries none of the
 * original items.
 */
using ZALRAZO.Extensions;
using ZALRAZO.Middleware.Interface.Inbound.Http;
using ZALRAZO.Models;
using ZALRAZO.Models.Inbound.Http;
using System.Collections.Generic;

namespace ZALRAZO.Middleware.Inbound.Http
{
    /// <summary>
    /// 转换数据缺失的部分
    /// </summary>
    public class ExChangeOtherDataMiddleware : IExChangeOtherDataMiddleware
    {
        public ApiResultDto<List<object>> ChangeOtherData(InboundHttpRequest request,
            InboundHttpConfig config, List<object> data, LoggerEx logger, params object[] args)
        {
            return ApiResultDto<List<object>>.CreateSuccessResult("");
        }
    }
}
