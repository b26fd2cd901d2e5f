/*
 * Accepts inbound calls either as generic HTTP requests handed to InboundHttpWorkflow, or as
 * file-processing requests in a JSON body. FileApi runs a fixed sequence: reject a null body,
 * build a logger from the request, log the raw body, and validate it with WorkflowHelper. It then
 * runs InboundFileWorkflow, inside a Redis distributed lock keyed by LogKey when IsWebWork is set.
 * Finally it wraps the outcome in an ApiResultSCM carrying the logger's transaction id and logs
 * the elapsed time with the reply.
 */
using System;
using System.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ZALRAZO.Common;
using ZALRAZO.Extensions;
using ZALRAZO.Models;
using ZALRAZO.Models.Enums;
using ZALRAZO.Workflow.Common;
using ZALRAZO.Workflow.Inbound.File;
using ZALRAZO.Workflow.Inbound.Http;
using NLog;
using Newtonsoft.Json;

namespace ZALRAZO.Controllers
{
    /// <summary>
    /// 接口控制器-入向
    /// </summary>
    public class InboundController : ControllerBase
    {
        private readonly LogFactory _LogFactory;
        public InboundController(LogFactory loggerFactory)
        {
            this._LogFactory = loggerFactory;
        }

        /// <summary>
        /// 接口交互地址
        /// </summary>
        [Route("Inbound/Api/{method?}/{apikey?}")]
        [HttpPost]
        [HttpGet]
        public IActionResult Api(string method = "", string apikey = "")
        {
            // Non-blank route segments overwrite any Method or apikey header the client sent.
            // Blank segments leave the client's own headers in place, so both calling styles reach
            // the workflow with the same headers.
            if (method.IsNotEmptyTrim())
                base.Request.Headers["Method"] = method;

            if (apikey.IsNotEmptyTrim())
                base.Request.Headers["apikey"] = apikey;

            // .Result blocks the request thread until the asynchronous workflow finishes.
            return InboundHttpWorkflow.StartWorkApiSync(base.Request, _LogFactory).Result;
        }
        /// <summary>
        /// 接口交互地址
        /// </summary>
        [Route("Inbound/FileApi")]
        [HttpPost]
        [HttpGet]
        public IActionResult FileApi([FromBody] InboundFileRequest apiRequest)
        {
            if (apiRequest == null)
            {
                _LogFactory.GetLoggerEx("Global.SystemLog", "", "", "ZALRAZO").Error("参数不能为空!");
                // No request-scoped logger exists yet, so the error goes to the shared system
                // logger.
                return ApiResultDtoStr.CreateFailResult("参数不能为空").ToJsonResult();
            }

            var logger = _LogFactory.GetInboundFileLogger(apiRequest);
            Stopwatch sw = new Stopwatch();
            sw.Start();

            string postDataStr = "收到的原始报文请求是:" + Environment.NewLine + JsonConvert.SerializeObject(apiRequest);
            logger.Debug(postDataStr);

            //检查websvr转发过来的请求体是否符合规范
            ApiResultDto<ApiResultSCM> ardsr = WorkflowHelper.CheckWebworkRequest(apiRequest);
            if (!ardsr.Success)
            {
                logger.Error(ardsr.Msg);
                // Validation failures return the validator's own result, not the ApiResultSCM
                // envelope built below, and no duration is logged.
                return ardsr.ToJsonResult();
            }

            ApiResultDto<string> ard;
            try
            {
                if (apiRequest.IsWebWork)
                    ard = RedisCacheHelper.LockDistributed<string>(apiRequest.LogKey, 10, logger, () =>
                     {
                         // The workflow is created inside the delegate, so it is built only when
                         // LockDistributed invokes it.
                         InboundFileWorkflow fl = new InboundFileWorkflow();
                         //执行工作流
                         return fl.StartWork(apiRequest, logger);
                     });
                else
                {
                    InboundFileWorkflow fl = new InboundFileWorkflow();
                    //执行工作流
                    ard = fl.StartWork(apiRequest, logger);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Outbound未捕获的异常!");
                // Exceptions from the workflow or the lock become a failure result, so the caller
                // still gets the envelope.
                ard = ApiResultDtoStr.CreateFailResult(ex);
            }

            ApiResultSCM ar;
            if (ard.Success)
            {
                ar = new ApiResultSCM
                {
                    resultCode = ResultCodeEnum.Success.ToInt(),
                    msg = ard.Msg.IsEmptyTrim() ? "调用成功!" : ard.Msg,
                    data = ard.Result,
                    transactionId = logger.TransactionId
                };
            }
            else
            {
                ar = new ApiResultSCM
                {
                    resultCode = ResultCodeEnum.Fail.ToInt(),
                    msg = ard.Msg,
                    data = ard.Result,
                    transactionId = logger.TransactionId
                };
            }

            sw.Stop();
            string du = string.Format("接口共执行{0}ms,返回的报文是:{1}{2}", sw.ElapsedMilliseconds, Environment.NewLine, JsonConvert.SerializeObject(ar));
            logger.Debug(du);

            return ar.ToJsonResult();
        }
    }
}
