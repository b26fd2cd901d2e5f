/*
 * Implements the token step as a pass-through. The data list it is given, null or empty included,
 * comes back unchanged inside a success result, with no token request made and nothing logged.
 */
using ZALRAZO.Extensions;
using ZALRAZO.Middleware.Interface.Inbound.Http;
using ZALRAZO.Models;
using ZALRAZO.Models.Inbound.Http;
using System.Collections.Generic;

namespace ZALRAZO.Middleware.Inbound.Http
{
    /// <summary>
    /// 获取Token
    /// </summary>
    public class EmptyGetTokenMiddleware : IGetTokenMiddleware
    {
        public ApiResultDto<List<object>> GetToken(InboundHttpRequest request,
            InboundHttpConfig config, List<object> data, LoggerEx logger, params object[] args)
        {
            return ApiResultDto<List<object>>.CreateSuccessResult(data);
        }
    }
}
