/*
 * Rejects a null request with a fail result and accepts any other request with an empty success
 * message; config, logger and args are not examined.
 */
using ZALRAZO.Extensions;
using ZALRAZO.Middleware.Interface.Inbound.Http;
using ZALRAZO.Models;
using ZALRAZO.Models.Inbound.Http;

namespace ZALRAZO.Middleware.Inbound.Http
{
    /// <summary>
    /// 数据验证
    /// </summary>
    public class ValidateMiddleware : IValidateMiddleware
    {
        public ApiResultDtoStr Validate(InboundHttpRequest request, InboundHttpConfig config, LoggerEx logger, params object[] args)
        {
            if (request == null)
            {
                return ApiResultDtoStr.CreateFailResult("验证请求失败:参数不能为空!");
            }
            else
            {
                return ApiResultDtoStr.CreateSuccessResult("");
            }
        }
    }
}
