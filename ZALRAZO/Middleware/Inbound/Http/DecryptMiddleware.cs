/*
 * Implements the decrypt step as a no-op. Whatever request, config or arguments it gets, it
 * returns a success result whose value is an empty string, and it logs nothing.
 */
using ZALRAZO.Extensions;
using ZALRAZO.Middleware.Interface.Inbound.Http;
using ZALRAZO.Models;
using ZALRAZO.Models.Inbound.Http;

namespace ZALRAZO.Middleware.Inbound.Http
{
    /// <summary>
    /// 解密
    /// </summary>
    public class DecryptMiddleware : IDecryptMiddleware
    {
        public ApiResultDtoStr Decrypt(InboundHttpRequest request, InboundHttpConfig config, LoggerEx logger, params object[] args)
        {
            return ApiResultDtoStr.CreateSuccessResult("");
        }
    }
}
