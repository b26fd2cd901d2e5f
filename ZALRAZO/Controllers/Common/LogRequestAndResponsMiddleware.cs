/*
 * Logs every HTTP request at Debug level, with its URL, headers (Authorization and Cookie masked),
 * POST body or GET query string, under a fresh GUID. It then registers response callbacks that log
 * elapsed time, response headers and body under the same GUID when the response starts and again
 * when it completes. As an IMiddleware it is resolved from dependency injection per request. Any
 * exception thrown while building the log is caught and logged, and the finally block always hands
 * the context to the next middleware, so logging never stops the pipeline.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using ZALRAZO.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using NLog;

namespace ZALRAZO.Controllers.Common
{
    /*
     * AOP实现记录全部请求和响应
     * 
     * */

    public class LogRequestAndResponsMiddleware : IMiddleware
    {
        public async Task InvokeAsync(HttpContext context, RequestDelegate next)
        {
            // Declared outside the try so the catch can use it; it stays null if the failure
            // happens before the logger is resolved, hence the null-conditional call in the catch.
            LoggerEx logger = null;
            // AOP 扩展实现
            try
            {
                // A return inside the try still runs the finally block, so next is invoked even
                // here.
                if (context?.Request == null) return;

                // If LogFactory is not registered this yields null, the next line throws, and the
                // catch swallows it with nothing logged.
                var logFactory = context.RequestServices.GetService<LogFactory>();
                logger = logFactory.GetLoggerEx("Global.RequestAndResponse");

                // The GUID is the only link between the request entry and its response entries in
                // the log.
                var guid = Guid.NewGuid().ToString();
                // Makes the request body seekable so it can be read here and rewound at the end of
                // this block for downstream readers.
                context.Request.EnableBuffering();

                var request = context.Request;
                var sbRequest = new StringBuilder($"请求标识:{guid},收到请求:");
                sbRequest.Append(Environment.NewLine);
                sbRequest.Append("Url是:");
                // The query string is left out of the URL; for GET it is logged separately below.
                var url = $"{context.Request.Scheme}://{context.Request.Host}{context.Request.Path}";
                sbRequest.Append(url);
                sbRequest.Append(Environment.NewLine);
                sbRequest.Append("请求头:");
                sbRequest.Append(Environment.NewLine);
                foreach (var item in request.Headers)
                {
                    // Header names are compared ignoring case, so "cookie: a=1" is logged as
                    // "cookie:***".
                    var headerValue = item.Key.CompareEx("Authorization", true) || item.Key.CompareEx("Cookie", true) ? "***" : item.Value.ToString();
                    sbRequest.Append($"{item.Key}:{headerValue}{Environment.NewLine}");
                }

                sbRequest.Append("报文是:");
                sbRequest.Append(Environment.NewLine);
                // Only POST bodies are logged; PUT, PATCH and other methods log nothing after the
                // body label.
                if (request.Method.CompareEx("POST", true))
                {
                    // A null ContentLength, as with a chunked upload, skips body logging.
                    if (request.ContentLength != null && request.ContentLength > 0)
                    {
                        if (request.Body != null && request.Body.CanRead)
                        {
                            // The reader is not disposed, since disposing a StreamReader closes
                            // the stream it wraps, and later middleware still reads request.Body.
                            var stream = new System.IO.StreamReader(request.Body, Encoding.UTF8);
                            var str = stream.ReadToEndAsync().Result;
                            sbRequest.Append(str);
                            // Rewinds so model binding reads the body from the start; without it
                            // downstream code would find the stream at its end.
                            request.Body.Seek(0, System.IO.SeekOrigin.Begin);
                        }
                    }
                }
                else if (request.Method.CompareEx("get", true))
                {
                    // QueryString.Value includes the leading '?', e.g. "?id=5".
                    if (request.QueryString.Value.IsNotEmptyTrim())
                    {
                        sbRequest.Append(request.QueryString.Value);
                    }
                }

                logger.Debug(sbRequest.ToString());


                // Started after the request entry is written, so the timing covers the rest of the
                // pipeline.
                var watch = new Stopwatch();
                watch.Start();

                //增加Response通知 执行后写入日志
                context.Response.OnStarting(() =>
                {
                    // OnStarting fires just before headers are sent, so the first entry reports
                    // time to first byte.
                    watch.Stop();
                    var sb = new StringBuilder($"请求标识:{guid},共耗时{watch.ElapsedMilliseconds}毫秒,返回结果是:");

                    sb.Append(Environment.NewLine);
                    sb.Append("header信息是:");
                    sb.Append(Environment.NewLine);
                    foreach (var item in context.Response.Headers)
                    {
                        sb.Append($"{item.Key}:{item.Value}{Environment.NewLine}");
                    }

                    sb.Append("报文是:");
                    sb.Append(Environment.NewLine);
                    var response = context.Response;
                    if (response.Body != null && response.Body.CanWrite)
                    {
                        //response_body
                        var responseBodyStream = context.Response.Body;
                        using var responseBody = new System.IO.MemoryStream();
                        response.Body = responseBody;
                        response.Body.Seek(0, System.IO.SeekOrigin.Begin);
                        using var sr = new System.IO.StreamReader(response.Body);
                        var bodyStr = sr.ReadToEndAsync().Result;
                        response.Body.Seek(0, System.IO.SeekOrigin.Begin);
                        //需要把response.body 还原
                        responseBody.CopyToAsync(responseBodyStream);
                        // Puts the original response stream back so later writes go to it.
                        response.Body = responseBodyStream;
                        sb.Append(bodyStr);
                    }

                    logger.Debug(sb.ToString());
                    return Task.CompletedTask;
                });

                //增加Response通知 执行后写入日志
                context.Response.OnCompleted(() =>
                {
                    // Stopping an already stopped Stopwatch does nothing, so if OnStarting ran,
                    // this entry reports the same elapsed time as the first.
                    watch.Stop();
                    var sb = new StringBuilder($"请求标识:{guid},共耗时{watch.ElapsedMilliseconds}毫秒,返回结果是:");

                    sb.Append(Environment.NewLine);
                    sb.Append("header信息是:");
                    sb.Append(Environment.NewLine);
                    // Runs after the response is sent, so these are the final headers; multiple
                    // values of one header print comma-joined.
                    foreach (var item in context.Response.Headers)
                    {
                        sb.Append($"{item.Key}:{item.Value}{Environment.NewLine}");
                    }

                    sb.Append("报文是:");
                    sb.Append(Environment.NewLine);
                    var response = context.Response;
                    if (response.Body != null && response.Body.CanWrite)
                    {
                        //response_body
                        var responseBodyStream = context.Response.Body;
                        using var responseBody = new System.IO.MemoryStream();
                        response.Body = responseBody;
                        response.Body.Seek(0, System.IO.SeekOrigin.Begin);
                        using var sr = new System.IO.StreamReader(response.Body);
                        var bodyStr = sr.ReadToEndAsync().Result;
                        response.Body.Seek(0, System.IO.SeekOrigin.Begin);
                        //需要把response.body 还原
                        responseBody.CopyToAsync(responseBodyStream);
                        response.Body = responseBodyStream;
                        sb.Append(bodyStr);
                    }

                    logger.Debug(sb.ToString());
                    return Task.CompletedTask;
                });
            }
            catch (Exception ex)
            {
                // logger is null when the failure came before it was resolved, and then the error
                // is dropped.
                logger?.Error(ex, "记录Request和Response时发生错误:");
            }
            finally
            {
                //把重构造好的 request和response传给下一个环节
                await next(context);
            }
        }
    }
}
