/*
 * Posts each item of a list to the configured OpenApi URL in parallel batches and collects the raw
 * response strings. RequestOpenApi checks the URL and data, then splits the data into batches
 * sized by the current thread pool thread count. It starts one task per item and blocks until a
 * batch finishes before starting the next. Each task calls RequestApiSync, which always returns a
 * string. Results go into one list shared under a lock.
 */
using ZALRAZO.Common;
using ZALRAZO.Extensions;
using ZALRAZO.Middleware.Interface.Inbound.Http;
using ZALRAZO.Models;
using ZALRAZO.Models.Inbound.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZALRAZO.Middleware.Inbound.Http
{
    public class TaskRequestOpenApi : IRequestOpenApiMiddleware
    {
        public ApiResultDto<List<string>> RequestOpenApi(InboundHttpRequest request, InboundHttpConfig config, List<object> data, LoggerEx logger, params object[] args)
        {
            try
            {
                // InboundMapping must be present too, since RequestApiSync reads
                // config.InboundMapping.OpenApiUrl without checking it.
                if (config == null || config.InboundMapping == null || config.InboundMapping.OpenApiUrl.IsEmptyTrim())
                {
                    return ApiResultDto<List<string>>.CreateFailResult("请求OpenApi时发生错误:OpenApiUrl不能为空!");
                }

                if (data.IsEmpty())
                {
                    return ApiResultDto<List<string>>.CreateFailResult("请求OpenApi时发生错误:请求数据不能为空!");
                }

                Dictionary<string, string> dicHeader = new Dictionary<string, string>();
                dicHeader.Add("Content-Type", "application/json");

                //启用独立线程请求Api
                List<string> listResult = new List<string>();

                int threadCount = ThreadPool.ThreadCount;
                // This is ceiling division. With 10 items and 4 pool threads, 10/4 = 2 with
                // remainder 2, so forCount becomes 3 and the batches hold 4, 4 and 2 items.
                int forCount = data.Count / threadCount;
                if (data.Count % threadCount != 0)
                {
                    forCount++;
                }
                logger.Debug($"共有{data.Count}个数据,切分{forCount}份,每份{threadCount}个线程!");
                for (int i = 0; i < forCount; i++)
                {
                    List<Task> listTask = new List<Task>();
                    // Each lambda captures its own actionData because a foreach variable is new on
                    // every iteration.
                    foreach (var actionData in data.Skip(i * threadCount).Take(threadCount))
                    {
                        var task = Task.Run(() =>
                        {
                            var resultApi = RequestApiSync(config, logger, dicHeader, actionData);
                            // The lock serializes adds from concurrent tasks, and entries land in
                            // completion order, so listResult need not match data order.
                            lock (listResult)
                            {
                                listResult.Add(resultApi);
                            }
                        });
                        listTask.Add(task);
                    }

                    //等待所有的线程完成
                    var waitTime = TimeSpan.FromHours(2);
                    //直接阻塞主线程
                    if (threadCount*  Consts.ConstTimeOut.RequestOpeApiOnceTimeOutMilliSecond < waitTime.TotalMilliseconds)
                    {
                        // Allows the per-call timeout (16 minutes) per thread, capped
                        // at two hours. With 8 threads, 7680000 ms exceeds the 7200000 ms cap, so
                        // the cap applies.
                        waitTime= TimeSpan.FromMilliseconds(threadCount * Consts.ConstTimeOut.RequestOpeApiOnceTimeOutMilliSecond);
                    }
                    // The wait is the smaller of threadCount times the per-call timeout and two
                    // hours. On timeout this throws, the catch turns it into a fail result, and
                    // results already gathered are dropped.
                    if (!Task.WaitAll(listTask.ToArray(), waitTime))
                    {
                        throw new Exception($"第{i}组线程RequestApi失败!");
                    }
                }

                return ApiResultDto<List<string>>.CreateSuccessResult(listResult);
            }
            catch (Exception exp)
            {
                // exp is interpolated through ToString, so the message includes the exception type
                // and stack trace.
                return ApiResultDto<List<string>>.CreateFailResult($"请求OpenApi时发生错误:{exp}");
            }
        }

        private string RequestApiSync(InboundHttpConfig config, LoggerEx logger, Dictionary<string, string> dicHeader, dynamic data)
        {
            try
            {
                string postData = "";
                // JToken values, which include JObject, are sent as their own JSON text, while any
                // other object is serialized with Json.NET.
                if (data is JToken)
                {
                    postData = data.ToString();
                }
                else if (data is JObject)
                {
                    postData = data.ToString();
                }
                else
                {
                    postData = JsonConvert.SerializeObject(data);
                }


                Dictionary<string, string> body = new Dictionary<string, string>();
                body.Add("application/json", postData);

                logger.Info("调用OpenApi的Url:\r\n" + config.InboundMapping.OpenApiUrl + "\r\n参数:\r\n" + postData);

                logger.Info("开始调用OpenApi");

                string resultApi = RestSharpHelper.GetResponseStr(config.InboundMapping.OpenApiUrl, Consts.ConstTimeOut.RequestOpeApiOnceTimeOutMilliSecond, Method.POST, body, dicHeader, true);

                logger.Info("结束调用OpenApi,返回值是:" + resultApi);

                // An empty or whitespace-only response is replaced by a serialized ApiResultSCM,
                // so the item still yields JSON carrying the transaction id.
                if (resultApi.IsEmptyTrim())
                {
                    ApiResultSCM apiResultSCM = new ApiResultSCM()
                    {
                        resultCode = (int)ApiResultEnumSCM.ProgramBusinessAbnormal,
                        transactionId = logger.TransactionId,
                        msg = "请求OpenApi时发生错误:openApi返回结果为空!"
                    };
                    var apiResultSCMJson = JsonConvert.SerializeObject(apiResultSCM);

                    return apiResultSCMJson;
                }
                return resultApi;

            }
            catch (Exception exp)
            {
                // Exceptions are returned in the same ApiResultSCM shape with only the message, so
                // a failed call still adds an entry instead of faulting its task.
                ApiResultSCM apiResultSCM = new ApiResultSCM()
                {
                    resultCode = (int)ApiResultEnumSCM.ProgramBusinessAbnormal,
                    transactionId = logger.TransactionId,
                    msg = exp.Message
                };
                var apiResultSCMJson = JsonConvert.SerializeObject(apiResultSCM);

                return apiResultSCMJson;
            }
        }
    }
}
