/*
 * Chains a follow-up call after an outbound HTTP call, chosen by the NextApiDto type in the
 * config. "InboundHttp" forwards the previous API response string as JSON request data into the
 * inbound workflow. "OutboundHttp" starts a new outbound workflow that reuses the identifying
 * fields of the previous request. Any other type fails, and exceptions, including a missing
 * NextApiDto, become failure results.
 */
using ZALRAZO.Extensions;
using ZALRAZO.Middleware.Interface.Outbound.Http;
using ZALRAZO.Models;
using ZALRAZO.Models.Inbound.Http;
using ZALRAZO.Models.Outbound;
using ZALRAZO.Models.Outbound.Http;
using ZALRAZO.Models.Workflow.Outbound.Http;
using ZALRAZO.Workflow.Inbound.Http;
using System;

namespace ZALRAZO.Workflow.Outbound.Http
{
    public class NextApiMiddleware : INextApiMiddlware
    {
        public ApiResultDtoStr Execute(OutboundHttpRequest preRequest, OutboundHttpConfig config, HttpRequestDto requestDto, OutboundSqlResult data, string apiResult, LoggerEx logger, params object[] args)
        {
            try
            {
                logger.Info("开始执行NextApi中间件");
                // A null or IsNull NextApiDto throws, and the catch below turns that into a
                // failure result.
                if (config.HttpMiddlewareDto.NextApiDto == null || config.HttpMiddlewareDto.NextApiDto.IsNull)
                {
                    throw new ArgumentException("NextApi不能是Null");
                }
                var nextApiDto = config.HttpMiddlewareDto.NextApiDto;
                if (nextApiDto.Type.CompareEx("InboundHttp", true))
                {
                    var request = new InboundHttpStringRequest()
                    {
                        ApiKey = config.ApiKey,
                        Method = nextApiDto.Interface,
                        RequestData = apiResult,
                        StrContentType = "json"
                    };
                    // Runs the inbound workflow synchronously with the logger's factory and
                    // returns the inner Result of its response.
                    var response = InboundHttpWorkflow.StartWorkStringRequestSync(request, logger.Factory);
                    return response.Result;
                }
                else if (nextApiDto.Type.CompareEx("OutboundHttp", true))
                {
                    // Only Interface comes from nextApiDto, and every other field is copied from
                    // preRequest, so the next workflow runs with the same SqlWhere, TTID and
                    // transaction.
                    var request = new OutboundHttpRequest();
                    request.Interface = nextApiDto.Interface;
                    request.EventId = preRequest.EventId;
                    request.JobName = preRequest.JobName;
                    request.SqlWhere = preRequest.SqlWhere;
                    request.TransactionId = preRequest.TransactionId;
                    request.TTID = preRequest.TTID;
                    request.UserID = preRequest.UserID;
                    return OutboundHttpWorkflow.StartWork(request, logger);
                }
                else
                {
                    return ApiResultDtoStr.CreateFailResult("未匹配到任何NextApi执行逻辑!");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "NextApi时发生错误");
                return ApiResultDtoStr.CreateFailResult(ex);
            }
            finally
            {
                logger.Info("结束执行NextApi中间件");
            }
        }
    }
}
