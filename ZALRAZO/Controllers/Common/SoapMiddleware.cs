/*
 * Handles SOAP calls in the ASP.NET Core pipeline: a request is taken only when InboundHelper
 * marks it as a SOAP service request and it has SOAPAction and non-blank ApiKey headers and a
 * readable body of positive length; anything else goes to the next middleware. The first element
 * inside Body names the method, and Body's inner XML is passed with the API key to SoapService.
 * The result, or any parse or invoke error, is written back as XML and ends the request.
 */
using ZALRAZO.Common;
using ZALRAZO.Controllers.Soap;
using ZALRAZO.Extensions;
using ZALRAZO.Models;
using ZALRAZO.Models.Enums;
using ZALRAZO.Models.Inbound.Http;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

namespace ZALRAZO.Controllers.Common
{

    public class SoapMiddleware : IMiddleware
    {
        /// <summary>
        /// Resolved as a singleton and shared by all requests, while this middleware itself is
        /// transient.
        /// </summary>
        private readonly SoapService _SoapService;

        public SoapMiddleware(SoapService soapService)
        {
            _SoapService = soapService;
        }

        public Task InvokeAsync(HttpContext context, RequestDelegate next)
        {
            // Stays null until the guards pass, so a failure before that point is not logged.
            LoggerEx logger = null;
            try
            {

                if (context?.Request == null)
                    return next(context);

                var request = context.Request;
                if (!InboundHelper.IsRequestSoapService(request))
                    return next(context);

                //soap
                if (request.Headers.GetFirstOrDefaultValue("SOAPAction", StringValues.Empty).IsEmpty())
                    return next(context);

                //apikey 验证
                var authHeader = request.Headers.GetFirstOrDefaultValue("ApiKey", StringValues.Empty);
                if (authHeader.IsEmpty())
                    return next(context);

                var apiKey = authHeader.First();
                if (apiKey.IsEmptyTrim())
                    return next(context);


                //必须要有值
                if (request.ContentLength == null || request.ContentLength < 1 || request.Body == null || !request.Body.CanRead)
                    return next(context);

                logger = context.RequestServices.GetService<NLog.LogFactory>().GetLoggerEx("Global.SoapMiddleware", "", "", "ZALRAZO");

                // Buffering lets the body be rewound after reading, so later readers see it from
                // the start.
                context.Request.EnableBuffering();
                //默认xml 返回
                context.Response.ContentType = ContentTypeEnum.XmlText.ContentTypeStringEx();


                try
                {
                    //最后转换为xml,无encode
                    var method = string.Empty;
                    var soapStr = new StreamReader(request.Body, Encoding.UTF8).ReadToEndAsync().Result;
                    request.Body.Seek(0, SeekOrigin.Begin);
                    //处理无namespace的问题
                    soapStr = XmlDocumentExtHelper.RemoveAllNamespaces(soapStr);
                    var xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(soapStr);
                    // The XPath names Body without a prefix, which works only because namespaces
                    // were removed before loading.
                    var bodyNode = xmlDoc.SelectSingleNodeEx("//Body");
                    if (bodyNode == null)
                        throw new Exception("缺少Body节点!");
                    // For example, <Body><GetOrder><Id>1</Id></GetOrder></Body> gives Method
                    // GetOrder and RequestData <GetOrder><Id>1</Id></GetOrder>.
                    method = bodyNode.FirstChild.Name;
                    //请求数据
                    var soapContext = new InboundHttpStringRequest
                    {
                        Method = method,
                        ApiKey = apiKey,
                        RequestData = bodyNode.InnerXml
                    };

                    //处理请求
                    var apiResult = _SoapService.Invoke(soapContext);
                    //返回
                    return context.Response.WriteAsync(apiResult.ToXmlStrEx());
                }
                catch (Exception ex)
                {
                    //返还系统错误
                    return context.Response.WriteAsync(ex.ToXmlStrEx());
                }
            }
            catch (Exception ex)
            {
                logger?.Error(ex,"执行SoapMiddleware发生错误:");
                // Errors outside the inner try hand the request on unchanged instead of answering
                // it.
                return next(context);
            }
        }
    }
}
