/*
 * Pass-through stage that hands back the DTO list it receives, unchanged, as a success result, so
 * this pipeline stage alters no data.
 */
using System.Collections.Generic;
using ZALRAZO.Extensions;
using ZALRAZO.Middleware.Interface.Inbound.File;
using ZALRAZO.Models;
using ZALRAZO.Models.Inbound.File;

namespace ZALRAZO.Middleware.Inbound.File
{
    public class ExChangeOtherDataMiddleware : IExChangeOtherDataMiddleware
    {
        public ApiResultDto<List<object>> ChangeOtherData(InboundFileRequest request, InboundFileConfig config,
            InboundFileContent fileContent,
            List<object> data,
            LoggerEx logger, params object[] args)
        {
            return ApiResultDto<List<object>>.CreateSuccessResult(data);
        }
    }
}
