/*
 * Turns inbound requests into calls on configured interfaces. A request is first normalized into
 * an InboundHttpRequest and matched to a configured ApiKey. It is then matched to one
 * InboundHttpConfigImpl under that key and pushed through that config's middleware chain, which
 * ends in the open API call and a response built by a result middleware. Three entry points share
 * this path: a raw ASP.NET Core request, a string request and a SOAP payload, the last running its
 * own chain instead of Work. The configs are read from the memory cache entry "Inbound.Http",
 * which must be loaded before any matching can succeed, and the steps report failures as result
 * objects.
 */
using ZALRAZO.Common;
using ZALRAZO.Extensions;
using ZALRAZO.Middleware.Inbound.Http;
using ZALRAZO.Middleware.Interface.Inbound.Http;
using ZALRAZO.Models;
using ZALRAZO.Models.Enums;
using ZALRAZO.Models.Inbound.Http;
using ZALRAZO.Workflow.Common;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

namespace ZALRAZO.Workflow.Inbound.Http
{
    /// <summary>
    /// InboundHttp工作流
    /// </summary>
    public class InboundHttpWorkflow
    {
        /// <summary>
        /// 开始工作
        /// </summary>
        /// <param name="httpRequest"></param>
        /// <param name="logFactory"></param>
        /// <returns></returns>
        public static async Task<IActionResult> StartWorkApiSync(HttpRequest httpRequest, LogFactory logFactory)
        {
            // The synchronous pipeline runs on a thread-pool thread via Task.Run, and the returned
            // task completes with whichever result ends it first.
            return await Task.Run(() =>
            {
                var logger = logFactory.GetLoggerEx("Inbound.Api");
                // Order matters: both matching steps read the dictionaries and body that
                // ExChangeRequest fills, so it must run first.
                var er = ExChangeRequest(httpRequest, logger);
                if (!er.Success)
                {
                    // No request object exists yet, so the content type is unknown and this
                    // failure is rendered as JSON.
                    return er.ToActionResult(ContentTypeEnum.Json);
                }
                var request = er.Result;
                var mar = MatchingConfigApiKey(request, logger);
                if (!mar.Success)
                {
                    // From here on, failures are rendered according to the content type detected
                    // from the request.
                    return mar.ToActionResult(request.ContentType);
                }
                var apiKey = mar.Result;
                // The matched key is stored on the request, so field mapping in Work receives it
                // as request.ApiKey.
                request.ApiKey = apiKey;
                var mcar = MatchingConfigApi(request, apiKey, logger);
                if (!mcar.Success)
                {
                    return mcar.ToActionResult(request.ContentType);
                }
                var impl = mcar.Result;
                var config = impl.InboundHttpConfig;
                // Method is taken from the matched config rather than from the request, so later
                // middlewares see the configured interface name.
                request.Method = config.Method;
                logger.Info($"确定了接口,后续的日志记录在{config.LogKey}文件夹中!");
                // Logging moves to the interface's LogKey folder but keeps the same TransactionId
                // and UserId, so one request's entries can be joined across the generic
                // "Inbound.Api" log and the per-interface log; TTID comes from the config.
                logger = logFactory.GetLoggerEx(config.LogKey, logger.TransactionId, config.TTID, logger.UserId);
                // The config's own ResultMiddleware shapes the response, and no data is passed, so
                // Work runs its validate, decrypt and exchange steps on the raw request.
                var result = Work(request, impl, logger, impl.ResultMiddleware);
                return result;
            });
        }

        /// <summary>
        /// 开始工作
        /// </summary>
        /// <param name="stringRequest"></param>
        /// <param name="logFactory"></param>
        /// <param name="logger"></param>
        /// <returns></returns>
        public static async Task<ApiResultDtoStr> StartWorkStringRequestSync(InboundHttpStringRequest stringRequest, LogFactory logFactory, LoggerEx logger = null)
        {
            // Entry point for callers that already hold the payload as a string; the result is an
            // ApiResultDtoStr rather than an HTTP action result.
            return await Task.Run(() =>
            {
                // A caller-supplied logger is kept for the whole run; only when none is given does
                // this method create one and later switch it to the interface's log folder.
                var useDefaultLogger = logger == null;
                if (useDefaultLogger)
                {
                    logger = logFactory.GetLoggerEx("Inbound.Api");
                }
                // All three fields must be non-blank after trimming, so a Method of "   " fails
                // here before any matching.
                if (stringRequest == null || stringRequest.ApiKey.IsEmptyTrim() || stringRequest.Method.IsEmptyTrim() || stringRequest.RequestData.IsEmptyTrim())
                {
                    return ApiResultDtoStr.CreateFailResult("参数不正确!");
                }
                // The request is synthesized: it has no headers, form or URL, and it is treated as
                // a POST whose body is the string payload, with the content type derived from the
                // string request.
                var request = new InboundHttpRequest
                {
                    ApiKey = stringRequest.ApiKey,
                    Body = stringRequest.RequestData,
                    ContentType = stringRequest.GetContentType(),//Xml Json
                    IsHttpPost = true,
                };
                // With its own logger, a fresh tick count becomes the transaction id; with the
                // caller's logger, its id is reused so the caller's log lines and this run's lines
                // correlate.
                if (useDefaultLogger)
                {
                    request.TransactionId = DateTime.Now.Ticks.ToString();
                }
                else
                {
                    request.TransactionId = logger.TransactionId;
                }
                // The key and method go into the query dictionary under the literal names "ApiKey"
                // and "Method". The matching methods find them there when a config's
                // ApiKeyParamName or MethodParamName compares equal to those names; otherwise
                // matching falls through to the other dictionaries and the body.
                request.DicQuery = new Dictionary<string, string>
                {
                    {"ApiKey",request.ApiKey },
                    {"Method",stringRequest.Method },
                };
                request.ReadDataBeginTime = stringRequest.ReadDataBeginTime;
                var mar = MatchingConfigApiKey(request, logger);
                if (!mar.Success)
                {
                    return ApiResultDtoStr.CreateFailResult(mar.Msg);
                }
                var apiKey = mar.Result;
                var mcar = MatchingConfigApi(request, apiKey, logger);
                if (!mcar.Success)
                {
                    return ApiResultDtoStr.CreateFailResult(mcar.Msg);
                }
                var impl = mcar.Result;
                var config = mcar.Result.InboundHttpConfig;
                // With a caller logger nothing is switched, so this run's log lines stay wherever
                // the caller's logger writes instead of in config.LogKey.
                if (useDefaultLogger)
                {
                    logger.Info($"确定了接口,后续的日志记录在{config.LogKey}文件夹中!");
                    logger = logFactory.GetLoggerEx(config.LogKey, logger.TransactionId, config.TTID, logger.UserId);
                }
                // SoapResultMiddleware is used here regardless of impl.ResultMiddleware, and its
                // action result is converted back into an ApiResultDtoStr for the caller.
                return Work(request, impl, logger, new SoapResultMiddleware()).ToApiResultDtoStr();
            });
        }

        /// <summary>
        /// Soap工作
        /// </summary>
        /// <param name="dto"></param>
        /// <param name="impl"></param>
        /// <param name="method"></param>
        /// <param name="logFactory"></param>
        /// <returns></returns>
        public static ApiResultDtoStr StartWorkSoap(dynamic dto, InboundHttpConfigImpl impl, string method, LogFactory logFactory)
        {
            // The work runs on a thread-pool thread and this method blocks on .Result, so it is
            // synchronous for its caller; exceptions thrown inside the try are returned as a fail
            // result instead.
            return Task.Run(() =>
            {
                // impl may be null here, and the null-conditional then passes a null TTID to the
                // logger factory; the logger's TransactionId later becomes the request's
                // transaction id.
                var logger = logFactory.GetInboundHttpLogger(impl?.InboundHttpConfig.TTID, method);
                try
                {
                    // A string payload is JSON text, so its key is read from the parsed text.
                    string apiKey = dto is string ? (string)JToken.Parse(dto)["ApiKey"] : (string)dto?.ApiKey;
                    // A null dto yields a null apiKey through dto?.ApiKey, so it is rejected here
                    // together with a blank key or method.
                    if (dto == null || StringExtension.IsEmptyTrim(apiKey) || method.IsEmptyTrim())
                    {
                        throw new Exception("参数不正确!");
                    }
                    // Without an interface the key is checked by the matching below.
                    if (impl != null && apiKey != impl.InboundHttpConfig.ApiKey)
                    {
                        throw new Exception("参数ApiKey不正确!");
                    }
                    // The payload becomes a one-element list holding a JToken, the shape the
                    // middlewares take. A JSON string is parsed, a JToken is used as is, and any
                    // other object is round-tripped through JSON serialization: an anonymous {
                    // ApiKey = "k" } becomes the JObject {"ApiKey":"k"}.
                    var data = new List<object>();
                    if (dto is string)
                    {
                        data.Add(JToken.Parse(dto));
                    }
                    else if (dto is JToken token)
                    {
                        data.Add(token);
                    }
                    else
                    {
                        data.Add(JToken.Parse(JsonConvert.SerializeObject(dto)));
                    }

                    // The request is synthesized without headers, form or body, so the key and
                    // method travel only through DicQuery.
                    var request = new InboundHttpRequest();
                    request.ApiKey = apiKey;
                    // A blank key on the payload falls back to the configured key. Since blank
                    // keys were already rejected above, this does not happen.
                    if (request.ApiKey.IsEmptyTrim())
                    {
                        request.ApiKey = impl.InboundHttpConfig.ApiKey;
                    }
                    // The request is flagged as application/xml even though the data travels as
                    // JTokens; later steps see this content type.
                    request.ContentType = ContentTypeEnum.XmlApplication;
                    request.IsHttpPost = true;//当做POST请求
                    request.TransactionId = logger.TransactionId;
                    request.DicQuery = new Dictionary<string, string>
                    {
                        {"ApiKey",request.ApiKey },
                        {"Method",method },
                    };
                    request.ReadDataBeginTime = DateTime.Now;
                    // Only the interface is matched when no impl is passed; MatchingConfigApiKey
                    // is not called, because MatchingConfigApi already restricts its candidates to
                    // configs whose ApiKey equals the payload's key.
                    if (impl == null)
                    {
                        var mcar = MatchingConfigApi(request, request.ApiKey, logger);
                        if (!mcar.Success)
                        {
                            return ApiResultDtoStr.CreateFailResult(mcar.Msg);
                        }
                        impl = mcar.Result;
                    }

                    // The interface's own result middleware is used when set; SoapResultMiddleware
                    // is the default.
                    IResultMiddleware resultMiddleware;
                    if (impl.ResultMiddleware != null)
                    {
                        resultMiddleware = impl.ResultMiddleware;
                    }
                    else
                    {
                        resultMiddleware = new SoapResultMiddleware();
                    }
                    //数据转换
                    var config = impl.InboundHttpConfig;
                    // The payload's key is written onto impl's config object, and later steps read
                    // it from there as config.ApiKey.
                    config.ApiKey = apiKey;
                    // Unlike Work, this chain has no validate, decrypt, exchange or ClearTemp
                    // steps, and each middleware also receives the SOAP method name.
                    if (impl.FieldMappingMiddleware != null)
                    {
                        var fmr = impl.FieldMappingMiddleware.Change(config.MiddlewareDto.FieldMappingDto, config.TTID, config.ApiKey, data, logger, method);
                        if (!fmr.Success)
                        {
                            throw new Exception($"FieldMapping时发生错误{fmr.Msg}!");
                        }
                        // A Stop code ends the chain early: the mapped data is returned through
                        // the result middleware without fetching a token or calling the open API.
                        if (fmr.ResultCode == ResultCodeEnum.Stop)
                        {
                            return InboundWorkflowHelper.GetSoapRetrunResult(resultMiddleware, request, config, fmr.ToApiResultDtoListString(), fmr.Result, logger, method);
                        }
                        data = fmr.Result;
                    }
                    // Failures here and below throw, and the catch at the end turns each exception
                    // into a fail result, whereas Work renders each failure through the result
                    // middleware.
                    if (impl.ExChangeOtherDataMiddleware != null)
                    {
                        var cr = impl.ExChangeOtherDataMiddleware.ChangeOtherData(request, config, data, logger, method);
                        if (!cr.Success)
                        {
                            throw new Exception($"ChangeOtherData时发生错误{cr.Msg}!");
                        }
                        data = cr.Result;
                    }

                    // A missing token middleware is replaced by a default instance assigned onto
                    // impl, and the request middleware below is handled the same way, so later
                    // calls with the same impl reuse these instances.
                    impl.GetTokenMiddleware ??= new GetTokenMiddleware();
                    var gtr = impl.GetTokenMiddleware.GetToken(request, config, data, logger);
                    if (!gtr.Success)
                    {
                        throw new Exception($"GetToken时发生错误{gtr.Msg}!");
                    }

                    data = gtr.Result;

                    // Only the open API call is timed here.
                    impl.RequestOpenApiMiddleware ??= new RequestOpenApiMiddleware();
                    var watch = new Stopwatch();
                    logger.Info("开始RequestOpenApi");
                    watch.Start();
                    var rr = impl.RequestOpenApiMiddleware.RequestOpenApi(request, config, data, logger, method);
                    watch.Stop();
                    logger.Info($"结束RequestOpenApi,共耗时{watch.ElapsedMilliseconds}ms");

                    if (!rr.Success)
                    {
                        throw new Exception($"RequestOpenApi时发生错误{rr.Msg}!");
                    }

                    // On success, the open API result rr and the data that was sent go to the
                    // result middleware, which builds the SOAP response.
                    return InboundWorkflowHelper.GetSoapRetrunResult(resultMiddleware, request, config, rr, data, logger, method);
                }
                catch (Exception ex)
                {
                    // Exceptions thrown in the try, including those raised for failed middleware
                    // steps, end here and are logged and returned as a fail result.
                    logger.Error(ex, "发生错误:");
                    return ApiResultDtoStr.CreateFailResult(ex);
                }
            }).Result;
        }

        /// <summary>
        /// 工作
        /// </summary>
        /// <param name="request"></param>
        /// <param name="impl"></param>
        /// <param name="logger"></param>
        /// <param name="resultMiddleware"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public static IActionResult Work(InboundHttpRequest request, InboundHttpConfigImpl impl, LoggerEx logger, IResultMiddleware resultMiddleware, List<object> data = null)
        {
            // This stopwatch spans the whole workflow, and the finally block logs its total on
            // every path, including early returns.
            var watcher = new Stopwatch();
            watcher.Start();
            // There are two try levels. The inner catch renders errors through resultMiddleware in
            // the caller's format. The outer catch covers failures outside it, such as serializing
            // the request for the log or ToResult itself throwing, and falls back to a plain JSON
            // error.
            try
            {
                logger.Info($"收到的原始请求报文为:{JsonConvert.SerializeObject(request)}");
                //开始工作流
                var config = impl.InboundHttpConfig;
                logger.Info($"开始执行InboundApi工作流!");
                try
                {
                    // When the caller supplies data, validation, decryption and DTO exchange are
                    // skipped and the chain starts at field mapping.
                    if (data == null)
                    {
                        if (impl.ValidateMiddleware != null)
                        {
                            var vr = impl.ValidateMiddleware.Validate(request, config, logger);
                            if (!vr.Success)
                            {
                                // Each failed step returns at once through the result middleware
                                // with the data reached so far (here still null), so the later
                                // steps never run.
                                return resultMiddleware.ToResult(request, data, config, vr, logger);
                            }
                        }
                        if (impl.DecryptMiddleware != null)
                        {
                            var dr = impl.DecryptMiddleware.Decrypt(request, config, logger);
                            if (!dr.Success)
                            {
                                return resultMiddleware.ToResult(request, data, config, dr, logger);
                            }
                        }
                        // DtoExchangeMiddleware is called without a null check, so an impl
                        // reaching this branch must carry one; its result becomes the request data
                        // list.
                        var cr = impl.DtoExchangeMiddleware.ExChangeData(request, config, logger);
                        if (!cr.Success)
                        {
                            return resultMiddleware.ToResult(request, data, config, cr, logger);
                        }
                        data = cr.Result;
                    }
                    // An exchange can report success yet return null; that case stops here with an
                    // explicit fail result instead of reaching the middlewares below.
                    if (data == null)
                    {
                        return resultMiddleware.ToResult(request, data, config, ApiResultDtoStr.CreateFailResult("请求数据不能为空!"), logger);
                    }
                    // Field mapping receives request.ApiKey, which StartWorkApiSync sets from the
                    // matched key, and its output replaces data.
                    if (impl.FieldMappingMiddleware != null)
                    {
                        var fmr = impl.FieldMappingMiddleware.Change(config.MiddlewareDto.FieldMappingDto, config.TTID, request.ApiKey, data, logger);
                        if (!fmr.Success)
                        {
                            return resultMiddleware.ToResult(request, data, config, fmr, logger);
                        }
                        data = fmr.Result;
                    }
                    if (impl.ExChangeOtherDataMiddleware != null)
                    {
                        var cr = impl.ExChangeOtherDataMiddleware.ChangeOtherData(request, config, data, logger);
                        if (!cr.Success)
                        {
                            return resultMiddleware.ToResult(request, data, config, cr, logger);
                        }
                        data = cr.Result;
                    }
                    // ClearTemp runs after all mapping steps and before the token step, using the
                    // config's XmlJsonMapping, and its result replaces data.
                    var clear = InboundHelper.ClearTemp(config.InboundMapping.XmlJsonMapping, data, logger);

                    if (!clear.Success)
                    {
                        return resultMiddleware.ToResult(request, data, config, clear, logger);
                    }
                    data = clear.Result;

                    // GetTokenMiddleware and RequestOpenApiMiddleware are called without null
                    // checks; StartWorkSoap fills in defaults for them, but this method needs impl
                    // to carry them already.
                    var gtr = impl.GetTokenMiddleware.GetToken(request, config, data, logger);
                    if (!gtr.Success)
                    {
                        return resultMiddleware.ToResult(request, data, config, gtr, logger);
                    }
                    data = gtr.Result;

                    var watch = new Stopwatch();
                    logger.Info("开始RequestOpenApi");
                    watch.Start();
                    // The open API result rr goes straight to the result middleware whether it
                    // succeeded or not, and the middleware decides how a failure is rendered.
                    var rr = impl.RequestOpenApiMiddleware.RequestOpenApi(request, config, data, logger);
                    watch.Stop();
                    logger.Info($"结束RequestOpenApi,共耗时{watch.ElapsedMilliseconds}ms");

                    return resultMiddleware.ToResult(request, data, config, rr, logger);
                }
                catch (Exception ex)
                {
                    // Exceptions from any step are logged and rendered through the same result
                    // middleware, together with whatever data had been reached.
                    logger.Error(ex, "执行InboundApi工作流时发生错误:");
                    return resultMiddleware.ToResult<string>(request, data, config, ApiResultDtoStr.CreateFailResult(ex), logger);
                }
            }
            catch (Exception ex)
            {
                // Reached when logging, config access or the result middleware itself throws; the
                // response is then JSON whatever the request's content type.
                logger.Error(ex, "发生错误:");
                return ApiResultDtoStr.CreateFailResult(ex).ToJsonResult();
            }
            finally
            {
                // finally runs after every return above, so the total time is logged once per
                // call.
                watcher.Stop();
                logger.Info($"接口执行共花费{watcher.ElapsedMilliseconds}ms");
            }
        }

        /// <summary>
        /// 数据转换
        /// </summary>
        /// <param name="httpRequest"></param>
        /// <param name="logger"></param>
        /// <returns></returns>
        public static ApiResultDto<InboundHttpRequest> ExChangeRequest(HttpRequest httpRequest, LoggerEx logger)
        {
            try
            {
                logger.Info("开始转换Request");
                var request = new InboundHttpRequest();
                // The tick count of the current local time serves as the transaction id.
                request.TransactionId = DateTime.Now.Ticks.ToString();
                // The HTTP verb is compared with CompareEx against "post"; any other verb, or a
                // blank one, leaves IsHttpPost false.
                request.IsHttpPost = httpRequest.Method.IsNotEmptyTrim() && httpRequest.Method.CompareEx("post");
                request.StrContentType = httpRequest.ContentType;//text/xml
                // Content types are matched by substring, in this order, and the first hit wins,
                // so parameters are ignored. For example, "application/json; charset=utf-8" maps
                // to Json and "text/xml; charset=utf-8" to XmlText. A type such as
                // "application/soap+xml" contains none of the tested strings and falls to None.
                if (request.StrContentType.IsEmptyTrim())
                {
                    request.ContentType = ContentTypeEnum.None;
                }
                else if (request.StrContentType.Contains("multipart/form-data", StringComparison.OrdinalIgnoreCase))
                {
                    request.ContentType = ContentTypeEnum.Formdata;
                }
                else if (request.StrContentType.Contains("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
                {
                    request.ContentType = ContentTypeEnum.FormUrlencoded;
                }
                else if (request.StrContentType.Contains("application/json", StringComparison.OrdinalIgnoreCase))
                {
                    request.ContentType = ContentTypeEnum.Json;
                }
                else if (request.StrContentType.Contains("application/octet-stream", StringComparison.OrdinalIgnoreCase))
                {
                    request.ContentType = ContentTypeEnum.Steam;
                }
                else if (request.StrContentType.Contains("application/xml", StringComparison.OrdinalIgnoreCase))
                {
                    request.ContentType = ContentTypeEnum.XmlApplication;
                }
                else if (request.StrContentType.Contains("text/xml", StringComparison.OrdinalIgnoreCase))
                {
                    request.ContentType = ContentTypeEnum.XmlText;
                }
                else
                {
                    request.ContentType = ContentTypeEnum.None;
                }
                request.IsHttps = httpRequest.IsHttps;
                request.Url = httpRequest.Path.Value;
                // Only the first value of each header, query and form key is kept, passed through
                // HtmlDecode; further values for the same key are dropped.
                if (!httpRequest.Headers.IsEmpty() && !httpRequest.Headers.Keys.IsEmpty())
                {
                    httpRequest.Headers.Each(kv =>
                    {
                        request.DicHeader.Add(kv.Key, kv.Value.FirstOrDefault()?.HtmlDecode());
                    });
                }
                if (!httpRequest.Query.IsEmpty())
                {
                    httpRequest.Query.Each(kv =>
                    {
                        request.DicQuery.Add(kv.Key, kv.Value.FirstOrDefault()?.HtmlDecode());
                    });
                }
                // Form is read only for form content types; ASP.NET Core throws when Form is
                // accessed on a request with any other content type.
                if (request.ContentType == ContentTypeEnum.Formdata || request.ContentType == ContentTypeEnum.FormUrlencoded)
                {
                    if (!httpRequest.Form.IsEmpty())
                    {
                        httpRequest.Form.Each(kv =>
                        {
                            request.DicForm.Add(kv.Key, kv.Value.FirstOrDefault()?.HtmlDecode());
                        });
                    }
                }
                // The body is read only when a positive Content-Length is declared, so a body sent
                // without that header leaves Body unset.
                if (httpRequest.ContentLength.HasValue && httpRequest.ContentLength > 0 && httpRequest.Body != null && httpRequest.Body.CanRead)
                {
                    using (var reader = new StreamReader(httpRequest.Body, Encoding.UTF8))
                    {
                        // The stream is decoded as UTF-8 regardless of any charset parameter, read
                        // by blocking on ReadToEndAsync, and the text is passed through HtmlDecode
                        // before any parsing.
                        request.Body = reader.ReadToEndAsync().Result?.HtmlDecode();
                        reader.Close();
                    }
                }
                return ApiResultDto<InboundHttpRequest>.CreateSuccessResult(request);
            }
            catch (Exception ex)
            {
                // Any failure while copying the request, such as a body read error, becomes a fail
                // result, which StartWorkApiSync renders as JSON.
                logger.Error(ex, "转换HttpRequest时发生错误:");
                return ApiResultDto<InboundHttpRequest>.CreateFailResult(ex);
            }
        }

        /// <summary>
        /// 匹配接口Key
        /// </summary>
        /// <param name="request"></param>
        /// <param name="logger"></param>
        /// <returns></returns>
        public static ApiResultDtoStr MatchingConfigApiKey(InboundHttpRequest request, LoggerEx logger)
        {
            try
            {
                logger.Info($"开始匹配ApiKey");
                if (request == null || request.IsEmpty)
                {
                    return ApiResultDtoStr.CreateFailResult("请求参数不能为空!");
                }
                // The configs live in the memory cache under "Inbound.Http" as a dictionary of
                // InboundHttpConfigImpl; a missing or empty entry fails before any matching.
                if (!MemoryCacheManager.Cacher.TryGetValue("Inbound.Http", out Dictionary<string, InboundHttpConfigImpl> configDic) || configDic.IsEmpty())
                {
                    return ApiResultDtoStr.CreateFailResult("配置文件未加载,请检查!");
                }
                // Configs are tried in dictionary order. For each one, the key is looked up under
                // that config's ApiKeyParamName in query, form, header and authorization, then in
                // the body. The first config whose expected key is found wins, and its configured
                // ApiKey is returned. Example: with configs expecting "k1" under "key" and "k2"
                // under "ApiKey", a query ?ApiKey=k2 fails the first config's lookups and matches
                // the second.
                foreach (var (key, value) in configDic)
                {
                    var config = value.InboundHttpConfig;
                    // When nothing matches, FirstOrDefault on a dictionary yields a default pair
                    // with a null Key, which the IsNotEmptyTrim check on the key rules out.
                    var query = request.DicQuery.FirstOrDefault(kv => kv.Key.CompareEx(config.ApiKeyParamName));
                    if (query.Key.IsNotEmptyTrim() && query.Value.CompareEx(config.ApiKey))
                    {
                        return ApiResultDtoStr.CreateSuccessResult(config.ApiKey);
                    }

                    var form = request.DicForm.FirstOrDefault(kv => kv.Key.CompareEx(config.ApiKeyParamName));
                    if (form.Key.IsNotEmptyTrim() && form.Value.CompareEx(config.ApiKey))
                    {
                        return ApiResultDtoStr.CreateSuccessResult(config.ApiKey);
                    }

                    var header = request.DicHeader.FirstOrDefault(kv => kv.Key.CompareEx(config.ApiKeyParamName));
                    if (header.Key.IsNotEmptyTrim() && header.Value.CompareEx(config.ApiKey))
                    {
                        return ApiResultDtoStr.CreateSuccessResult(config.ApiKey);
                    }

                    var authorization = request.DicAuthorization.FirstOrDefault(kv => kv.Key.CompareEx(config.ApiKeyParamName));
                    if (authorization.Key.IsNotEmptyTrim() && authorization.Value.CompareEx(config.ApiKey))
                    {
                        return ApiResultDtoStr.CreateSuccessResult(config.ApiKey);
                    }
                    // The body is parsed again for every config tried, and only JSON and the two
                    // XML content types are searched; form, stream and untyped bodies are matched
                    // only through the dictionaries above.
                    if (request.ContentType == ContentTypeEnum.Json)
                    {
                        var jobj = request.Body2JToken();
                        var apiKey = jobj.GetDeepStringValue(config.ApiKeyParamName);
                        if (apiKey.IsNotEmptyTrim() && apiKey.CompareEx(config.ApiKey))
                        {
                            return ApiResultDtoStr.CreateSuccessResult(config.ApiKey);
                        }
                    }
                    else if (request.ContentType == ContentTypeEnum.XmlApplication || request.ContentType == ContentTypeEnum.XmlText)
                    {
                        // The XML lookup falls back in three steps. First it reads a child or
                        // attribute of the root element named after the parameter. Next it takes
                        // the first element with that name anywhere in the document (XPath
                        // //name). Last it reads that element's "Value" child or attribute.
                        var xmlDoc = request.Body2XmlDoc();

                        var apiKey = xmlDoc.DocumentElement.GetChildNodeOrAttrValue(config.ApiKeyParamName);
                        if (apiKey.IsEmptyTrim())
                        {
                            var apiNode = xmlDoc.SelectSingleNode($"//{config.ApiKeyParamName}");
                            if (apiNode != null)
                            {
                                apiKey = apiNode.GetNodeValue();
                            }
                            if (apiKey.IsEmptyTrim())
                            {
                                apiKey = apiNode.GetChildNodeOrAttrValue("Value");
                            }
                        }
                        if (apiKey.IsNotEmptyTrim() && apiKey.CompareEx(config.ApiKey))
                        {
                            return ApiResultDtoStr.CreateSuccessResult(config.ApiKey);
                        }
                    }
                }
                // Reached only when no config matched; the exception is caught just below, logged
                // and returned as a fail result.
                throw new Exception("没有匹配到配置文件中的ApiKey!");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "匹配ApiKey时发生错误:");
                return ApiResultDtoStr.CreateFailResult(ex);
            }
        }

        /// <summary>
        /// 匹配接口
        /// </summary>
        /// <param name="request"></param>
        /// <param name="apiKey"></param>
        /// <param name="logger"></param>
        /// <returns></returns>
        public static ApiResultDto<InboundHttpConfigImpl> MatchingConfigApi(InboundHttpRequest request, string apiKey, LoggerEx logger)
        {
            try
            {
                logger.Info($"开始匹配Api");
                if (request == null || request.IsEmpty)
                {
                    return ApiResultDto<InboundHttpConfigImpl>.CreateFailResult("请求参数不能为空!");
                }
                if (!MemoryCacheManager.Cacher.TryGetValue("Inbound.Http", out Dictionary<string, InboundHttpConfigImpl> configDic) || configDic.IsEmpty())
                {
                    return ApiResultDto<InboundHttpConfigImpl>.CreateFailResult("配置文件未加载,请检查!");
                }
                // The candidates are only the configs whose ApiKey equals the matched key, copied
                // with ToList, so several interfaces can share one key and are told apart by their
                // Method. Example: configs "k1"/"Order" and "k1"/"Stock" with MethodParamName
                // "method", and a query ?method=Stock, skip the first and return the second.
                foreach (var (key, value) in configDic.Where(kv => kv.Value.InboundHttpConfig.ApiKey.CompareEx(apiKey)).ToList())
                {
                    var impl = value;
                    var config = impl.InboundHttpConfig;
                    var query = request.DicQuery.FirstOrDefault(kv => kv.Key.CompareEx(config.MethodParamName));
                    if (query.Key.IsNotEmptyTrim() && query.Value.CompareEx(config.Method))
                    {
                        return ApiResultDto<InboundHttpConfigImpl>.CreateSuccessResult(impl);
                    }
                    // Headers are searched before form fields here, the reverse of the order used
                    // for the ApiKey.
                    var header = request.DicHeader.FirstOrDefault(kv => kv.Key.CompareEx(config.MethodParamName));
                    if (header.Key.IsNotEmptyTrim() && header.Value.CompareEx(config.Method))
                    {
                        return ApiResultDto<InboundHttpConfigImpl>.CreateSuccessResult(impl);
                    }
                    var form = request.DicForm.FirstOrDefault(kv => kv.Key.CompareEx(config.MethodParamName));
                    if (form.Key.IsNotEmptyTrim() && form.Value.CompareEx(config.Method))
                    {
                        return ApiResultDto<InboundHttpConfigImpl>.CreateSuccessResult(impl);
                    }
                    var authorization = request.DicAuthorization.FirstOrDefault(kv => kv.Key.CompareEx(config.MethodParamName));
                    if (authorization.Key.IsNotEmptyTrim() && authorization.Value.CompareEx(config.Method))
                    {
                        return ApiResultDto<InboundHttpConfigImpl>.CreateSuccessResult(impl);
                    }
                    if (request.ContentType == ContentTypeEnum.Json)
                    {
                        var jobj = request.Body2JToken();
                        var method = jobj.GetDeepStringValue(config.MethodParamName);
                        if (method.IsNotEmptyTrim() && method.CompareEx(config.Method))
                        {
                            return ApiResultDto<InboundHttpConfigImpl>.CreateSuccessResult(impl);
                        }
                    }
                    else if (request.ContentType == ContentTypeEnum.XmlApplication || request.ContentType == ContentTypeEnum.XmlText)
                    {
                        // The same three-step XML fallback as the ApiKey lookup, here using
                        // MethodParamName.
                        var xmlDoc = request.Body2XmlDoc();
                        var method = xmlDoc.DocumentElement.GetChildNodeOrAttrValue(config.MethodParamName);
                        if (method.IsEmptyTrim())
                        {
                            var methodNode = xmlDoc.SelectSingleNode($"//{config.MethodParamName}");
                            if (methodNode != null)
                            {
                                method = methodNode.GetNodeValue();
                            }
                            if (method.IsEmptyTrim())
                            {
                                method = methodNode.GetChildNodeOrAttrValue("Value");
                            }
                        }
                        if (method.IsNotEmptyTrim() && method.CompareEx(config.Method))
                        {
                            return ApiResultDto<InboundHttpConfigImpl>.CreateSuccessResult(impl);
                        }
                    }
                }
                // Reached when no candidate interface matched the method, or no config carries the
                // key; the catch turns this into a fail result.
                throw new Exception("没有匹配到配置文件中的Api!");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "匹配Api时发生错误:");
                return ApiResultDto<InboundHttpConfigImpl>.CreateFailResult(ex);
            }
        }
    }
}
