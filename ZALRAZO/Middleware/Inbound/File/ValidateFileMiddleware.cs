/*
 * Validation stage that accepts every file: it returns a success result with an empty string
 * whatever request, configuration or content it receives.
 */
using ZALRAZO.Extensions;
using ZALRAZO.Middleware.Interface.Inbound.File;
using ZALRAZO.Models;
using ZALRAZO.Models.Inbound.File;

namespace ZALRAZO.Middleware.Inbound.File
{
    public class ValidateFileMiddleware: IValidateFileMiddleware
    {
        public ApiResultDtoStr ValidateFile(InboundFileRequest request, InboundFileConfig config,
            InboundFileContent fileContent,
            LoggerEx logger, params object[] args)
        {
            return ApiResultDtoStr.CreateSuccessResult("");
        }
    }
}
