/*
 * Produces a JSON response whatever the request's content type. A list-of-strings result is merged
 * through GetResultByListStr with the request's transaction id. Any other result is copied field
 * by field into a string result. An exception becomes a fail result, also returned as JSON.
 */
using ZALRAZO.Common;
using ZALRAZO.Extensions;
using ZALRAZO.Middleware.Interface.Inbound.Http;
using ZALRAZO.Models;
using ZALRAZO.Models.Inbound.Http;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;

namespace ZALRAZO.Middleware.Inbound.Http
{
    public class SoapResultMiddleware : IResultMiddleware
    {
        public IActionResult ToResult<T>(InboundHttpRequest request, List<object> data, InboundHttpConfig config, ApiResultDto<T> result, LoggerEx logger, params object[] args)
        {
            try
            {
                if (!(result is ApiResultDto<List<string>> res))
                {
                    var resultStr = ApiResultDtoStr.CreateSuccessResult("");
                    resultStr.Success = result.Success;
                    resultStr.ResultCode = result.ResultCode;
                    resultStr.Msg = result.Msg;
                    // Only a non-null Result is copied, as its ToString() text; a null one keeps
                    // the value CreateSuccessResult("") gave.
                    if (result.Result != null)
                    {
                        resultStr.Result = result.Result.ToString();
                    }
                    return resultStr.ToJsonResult();
                }
                return res.GetResultByListStr(request.TransactionId).ToJsonResult();
            }
            catch (Exception ex)
            {
                return ApiResultDtoStr.CreateFailResult(ex).ToJsonResult();
            }
        }
    }
}
