/*
 * Exposes a SoapCore service contract with a greeting operation and a generic Invoke operation
 * that passes the request to InboundHttpWorkflow and waits for its result. The operation tuner
 * runs per call and writes the raw request body to the inbound logger for the named operation.
 */
using System.IO;
using System.ServiceModel;
using System.Text;
using ZALRAZO.Extensions;
using ZALRAZO.Models;
using ZALRAZO.Models.Inbound.Http;
using ZALRAZO.Workflow.Inbound.Http;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using SoapCore.Extensibility;
using SoapCore.ServiceModel;

namespace ZALRAZO.Controllers.Soap
{
    [ServiceContract]
    public class SoapService
    {
        private LogFactory _LogFactory = null;

        public SoapService(LogFactory loggerFactory)
        {
            _LogFactory = loggerFactory;
        }

        /// <summary>
        ///  打招呼
        /// </summary>
        [OperationContract]
        public string Hello()
        {
            return "欢迎使用DEC接口平台.";
        }

        /// <summary>
        ///  Soap调用接口
        /// </summary>
        /// <param name="request">请求实体</param>
        /// <returns></returns>
        [OperationContract]
        public ApiResultDtoStr Invoke(InboundHttpStringRequest request)
        {
            // Result blocks the calling thread until the workflow finishes. A failure inside it
            // surfaces wrapped in an AggregateException.
            return InboundHttpWorkflow.StartWorkStringRequestSync(request, _LogFactory, null).Result;
        }
    }

    /// <summary>
    ///  SoapServiceOperationTuner
    /// </summary>
    public class SoapServiceOperationTuner : IServiceOperationTuner
    {
        /// <summary>
        ///  Tune
        /// </summary>
        /// <param name="httpContext">httpContext</param>
        /// <param name="serviceInstance">serviceInstance</param>
        /// <param name="operation">operation</param>
        public void Tune(HttpContext httpContext, object serviceInstance, OperationDescription operation)
        {
            {
                // Without a request there is nothing to log, so the tuner does nothing.
                if (httpContext?.Request == null)
                {
                    return;
                }

                // The log factory comes from the request's service provider because the tuner is
                // not built with constructor dependencies.
                var logFactory = httpContext.RequestServices.GetService<LogFactory>();

                var request = httpContext.Request;

                var method = operation.Name;

                {
                    //记录请求报文日志
                    if (request.ContentLength is > 0 && request.Body != null && request.Body.CanRead)
                    {
                        var logger = LogExtension.GetInboundHttpLogger(logFactory, string.Empty, method);
                        using var reader = new StreamReader(request.Body, Encoding.UTF8);
                        // The body is rewound to the start before reading. This needs a seekable
                        // body stream, since setting Position on a non-seekable stream throws.
                        request.Body.Position = 0;
                        var body = reader.ReadToEndAsync().Result;
                        body = body?.HtmlDecode();
                        reader.Close();
                        reader.Dispose();
                        logger.Debug("收到原始请求报文:" + body);
                    }
                }
            }
        }
    }
}
