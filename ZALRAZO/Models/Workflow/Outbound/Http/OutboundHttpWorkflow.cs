/*
 * Runs one outbound push: it resolves an interface's cached configuration and middleware set, may
 * reroute the request to another interface, loads rows grouped by key, and sends each row to a
 * third-party HTTP API. StartWork drives the flow and MatchingConfig picks the config. OneGroup
 * fans one group's rows out in parallel batches. RequestApi carries a single row through parameter
 * building, sending, flag updating and an optional follow-up call made through CallNextApi.
 * Failures come back as fail results rather than exceptions, and several failure paths also send a
 * robot text message through config.RobotMsgSetting.
 */
using ZALRAZO.Common;
using ZALRAZO.Extensions;
using ZALRAZO.Middleware.Interface.Inbound.Http;
using ZALRAZO.Middleware.Interface.Outbound.Db;
using ZALRAZO.Middleware.Interface.Outbound.Http;
using ZALRAZO.Models.Enums;
using ZALRAZO.Models.Inbound.Http;
using ZALRAZO.Models.Outbound;
using ZALRAZO.Models.Outbound.Http;
using ZALRAZO.Workflow.Outbound.Http;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace ZALRAZO.Models.Workflow.Outbound.Http
{
    /// <summary>
    /// OutboundHttp工作流
    /// </summary>
    public class OutboundHttpWorkflow
    {
        /// <summary>
        /// 开始执行工作流,请求第三方接口
        /// </summary>
        /// <param name="request">请求对象</param>
        /// <param name="logger">Nlog日志对象</param>
        /// <returns>工作流执行结果</returns>
        public static ApiResultDtoStr StartWork(OutboundHttpRequest request, LoggerEx logger)
        {
            try
            {
                logger.Info($"开始执行OutboundApi工作流!");

                // The first match uses the request as received. It fails early when the request
                // lacks TTID or Interface, or when the config cache is not loaded.
                var resConfig = MatchingConfig(request, logger);

                if (!resConfig.Success)
                {
                    logger.Error(resConfig.Msg + ",退出执行!");
                    return ApiResultDtoStr.CreateFailResult(resConfig.Msg + ",退出执行!");
                }

                OutboundHttpConfigImpl impl = resConfig.Result;

                OutboundHttpConfig config = resConfig.Result.OutboundHttpConfig;

                // When a route middleware is configured, RouteApi may return a different request.
                // The logger is then swapped for one bound to that request and the config is
                // matched again, so the second match drives the rest of the run.
                if (impl.RouteMiddleware != null)
                {
                    var oldInterface = request.InterfaceKey;

                    var resRoute = impl.RouteMiddleware.RouteApi(request, logger);

                    if(!resRoute.Success)
                    {
                        logger.Error(resRoute.Msg + ",退出执行!");
                        return ApiResultDtoStr.CreateFailResult(resRoute.Msg + ",退出执行!");
                    }

                    request = resRoute.Result;

                    if(request.InterfaceKey != oldInterface)
                    {
                        logger.Info($"接口切换从{oldInterface}到{request.InterfaceKey},日志也会记录到新的接口{request.Interface}中");
                    }    

                    // Reassigning logger here also makes the catch and finally blocks below write
                    // to the new interface's log.
                    logger = logger.Factory.GetOutboundHttpLogger(request);

                    resConfig = MatchingConfig(request, logger);

                    if (!resConfig.Success)
                    {
                        logger.Error(resConfig.Msg + ",退出执行!");
                        return ApiResultDtoStr.CreateFailResult(resConfig.Msg + ",退出执行!");
                    }
                }

                // Reassigned on both paths so that, after rerouting, the target interface's
                // middleware set is used.
                impl = resConfig.Result;
                config = resConfig.Result.OutboundHttpConfig;

                DataSet preData = null;

                // Prepare is optional; without it preData stays null and GetRequestData receives
                // null.
                if (impl.PrepareMiddleware != null)
                {
                    var resPrepare = impl.PrepareMiddleware.Prepare(request, config, logger);

                    if(!resPrepare.Success)
                    {
                        logger.Error(resPrepare.Msg + ",退出执行!");
                        RobotMsgHelper.SendTextMsg(config.RobotMsgSetting, resPrepare.Msg,logger);
                        return ApiResultDtoStr.CreateFailResult(resPrepare.Msg + ",退出执行!");
                    }

                    preData = resPrepare.Result;
                }

                var resRWD = impl.GetRequestDataMiddleware.GetRequestData(request, config, preData, logger);

                if (!resRWD.Success)
                {
                    logger.Error(resRWD.Msg + ",退出执行!");
                    RobotMsgHelper.SendTextMsg(config.RobotMsgSetting, resRWD.Msg, logger);
                    return ApiResultDtoStr.CreateFailResult(resRWD.Msg + ",退出执行!");
                }

                // Keys are group ids, and each value holds the rows of that group, which OneGroup
                // handles.
                Dictionary<string, List<OutboundSqlResultHttp>> datas = resRWD.Result;

                if (datas.IsEmpty())
                {
                    string msg = "没有数据需要回馈,退出执行!";
                    logger.Info(msg);

                    // IsNoDataReturnFalse decides whether having nothing to send is a failure,
                    // reported with a robot message naming the interface, or a plain success.
                    if (config.IsNoDataReturnFalse)
                    {
                        RobotMsgHelper.SendTextMsg(config.RobotMsgSetting, msg, logger, request.Interface);
                        return ApiResultDtoStr.CreateFailResult(msg);
                    }

                    return ApiResultDtoStr.CreateSuccessResult(msg);
                }

                List<ApiResultDtoStr> listRes = new List<ApiResultDtoStr>();

                // Groups run one after another. OneGroup catches its own exceptions, so one
                // failing group does not stop the rest.
                foreach (var data in datas)
                {
                    var res = OneGroup(request, logger, impl, config, data.Key, data.Value);
                    listRes.Add(res); 
                }

                // The run counts as successful when at least one group succeeded, and a fail
                // result is returned only when every group failed; results [fail, success] give
                // success.
                bool allSuccess = listRes.Any(r => r.Success);

                // Only entries passing IsNotEmptyTrim are joined, so group messages "a", "" and
                // "b" yield "a;b".
                string msgStr = listRes.Where(s => s.Msg.IsNotEmptyTrim()).Select(s => s.Msg).Join(";");
                string resultStr = listRes.Where(s => s.Result.IsNotEmptyTrim()).Select(s => s.Result).Join(";");

                if (!allSuccess)
                {
                    return ApiResultDtoStr.CreateFailMsgAndResult(resultStr,msgStr);
                }

                return ApiResultDtoStr.CreateSuccessResult(resultStr, msgStr);
            }
            catch (Exception ex)
            {
                // Exceptions not caught by the helpers below end here and become a fail result;
                // the finally block still logs the end.
                logger.Error(ex, "执行OutboundApi工作流时发生错误:");
                return ApiResultDtoStr.CreateFailResult(ex);
            }
            finally
            {
                logger.Info($"结束执行OutboundApi工作流!");
            }
        }

        #region 辅助方法  
        
        /// <summary>
        /// Sends a group's rows in consecutive batches of threadCount rows, each row on its own
        /// Task.Run calling RequestApi. It waits for a whole batch before starting the next, then
        /// merges the row results the same way StartWork merges groups.
        /// </summary>
        static ApiResultDtoStr OneGroup(OutboundHttpRequest request,LoggerEx logger, OutboundHttpConfigImpl impl, OutboundHttpConfig config, string groupId, List<OutboundSqlResultHttp> listResult)
        {
            try
            {
                logger.Info($"开始回馈分组{groupId}的数据");

                // An empty group returns a fail result, which changes the overall outcome only if
                // every group fails.
                if (listResult.IsEmpty())
                {
                    logger.Info($"分组{groupId}的数据为空,自动下一个!");
                    return ApiResultDtoStr.CreateFailResult($"分组{groupId}的数据为空,自动下一个");
                }
                List<ApiResultDtoStr> listApiResult = new List<ApiResultDtoStr>();

                int threadCount = config.ThreadCount;
                // A zero or negative ThreadCount falls back to Consts.MaxThreadCount, which also
                // keeps the divisor below non-zero.
                if (threadCount <= 0)
                {
                    threadCount = Consts.MaxThreadCount;
                }

                // batchCount is the ceiling of rows over threadCount. For 25 rows and threadCount
                // 10, 25 / 10 = 2 and the remainder 5 bumps it to 3, so the batches hold 10, 10
                // and 5 rows.
                int batchCount = listResult.Count / threadCount;

                if (listResult.Count % threadCount != 0)
                {
                    batchCount++;
                }

                logger.Debug($"共有{listResult.Count}个数据,切分{batchCount}份,每份{threadCount}个线程!");
                for (int i = 0; i < batchCount; i++)
                {
                    var batch = listResult.Skip(i * threadCount).Take(threadCount);

                    List<Task> listThread = new List<Task>();
                    foreach (var data in batch)
                    {
                        // Each lambda captures its own data, because in C# the foreach variable is
                        // a fresh variable on every iteration.
                        var task = Task.Run(() =>
                        {
                            var sendRequestRes = RequestApi(request, logger, impl, config, groupId, data);

                            // The batch's tasks share listApiResult, so each addition is locked;
                            // entries end up in completion order, not row order.
                            lock (listApiResult)
                            {
                                listApiResult.Add(sendRequestRes);
                            }
                        });
                        listThread.Add(task);
                    }

                    // Each batch waits threadCount times TimeOutSecond, capped at two hours. With
                    // threadCount 10 and TimeOutSecond 30 the wait is 300 seconds; with
                    // threadCount 50 and TimeOutSecond 300 it would be 15000, so it is capped at
                    // 7200.
                    TimeSpan timeOut = TimeSpan.FromHours(2);
                    if (threadCount * config.TimeOutSecond < timeOut.TotalSeconds)
                    {
                        timeOut = TimeSpan.FromSeconds(threadCount * config.TimeOutSecond);
                    }

                    // When the wait expires, the exception is caught below. The group then returns
                    // a fail result and drops the row results gathered so far, and Task.WaitAll
                    // does not cancel the tasks still running. The batch index in the message is
                    // zero-based.
                    if (!Task.WaitAll(listThread.ToArray(), timeOut))
                    {
                        throw new Exception($"仓库{groupId}第{i}组线程Request失败!");
                    }
                }

                // As in StartWork, one successful row makes the whole group successful.
                bool allSuccess = listApiResult.Any(s => s.Success);

                // Messages and results pass through HtmlDecode before being joined with ";".
                string msgStr = listApiResult.Where(s => s.Msg.IsNotEmptyTrim()).Select(s => s.Msg.HtmlDecode()).Join(";");
                string resultStr = listApiResult.Where(s => s.Result.IsNotEmptyTrim()).Select(s => s.Result.HtmlDecode()).Join(";");

                if (!allSuccess)
                {
                    return ApiResultDtoStr.CreateFailMsgAndResult(resultStr, msgStr);
                }

                return ApiResultDtoStr.CreateSuccessResult(resultStr,msgStr);
            }
            catch (Exception ex)
            {
                // The error is logged at Info level and returned as a fail result, so StartWork
                // goes on to the next group.
                logger.Info(ex, $"回馈分组{groupId}的数据时发生错误,自动下一个!");
                return ApiResultDtoStr.CreateFailResult(ex);
            }
            finally
            {
                logger.Info($"结束回馈分组{groupId}的数据");
            }
        }
        /// <summary>
        /// Calls NextApiMiddleware with the built request parameters and the response text from
        /// SendRequest, and logs the elapsed milliseconds and the serialized result. On an
        /// exception it logs the elapsed time and rethrows to RequestApi's catch. Callers check
        /// that NextApiMiddleware is not null first.
        /// </summary>
        static ApiResultDtoStr CallNextApi(OutboundHttpRequest request, LoggerEx logger, OutboundHttpConfigImpl impl, OutboundHttpConfig config,OutboundSqlResultHttp data,ApiResultDto<HttpRequestDto> resParameter, ApiResultDtoStr resSendRequest)
        {
            logger.Info("开始调用NextApi");

            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                var resNextApi = impl.NextApiMiddleware.Execute(request, config, resParameter.Result, data, resSendRequest.Result, logger);
                stopwatch.Stop();

                logger.Info($"成功调用NextApi接口,耗时:{stopwatch.ElapsedMilliseconds}毫秒,接口返回值:{JsonConvert.SerializeObject(resNextApi) }");

                return resNextApi;
            }
            catch(Exception ex)
            {
                stopwatch.Stop();
                logger.Error(ex,$"调用NextApi接口发生错误,耗时:{stopwatch.ElapsedMilliseconds}毫秒");
                // A bare throw keeps the original stack trace.
                throw;
            }
        }

        /// <summary>
        /// 匹配配置文件
        /// </summary>
        /// <param name="request">请求对象</param>
        /// <param name="logger">Nlog日志对象</param>
        /// <returns>匹配结果</returns>
        public static ApiResultDto<OutboundHttpConfigImpl> MatchingConfig(OutboundHttpRequest request, LoggerEx logger)
        {
            try
            {
                logger.Info("开始匹配ApiInterface");

                // This check covers Interface, while the lookups below use InterfaceKey.
                if(request == null || request.TTID.IsEmptyTrim() || request.Interface.IsEmptyTrim())
                {
                    return ApiResultDto<OutboundHttpConfigImpl>.CreateFailResult("请求参数不能为空!");
                }

                // The config table lives in the shared memory cache under "Outbound.Http"; a
                // missing or empty entry means nothing is loaded.
                if (!MemoryCacheManager.Cacher.TryGetValue("Outbound.Http", out Dictionary<string, OutboundHttpConfigImpl> cacheDictionary) || cacheDictionary.IsEmpty())
                {
                    return ApiResultDto<OutboundHttpConfigImpl>.CreateFailResult("配置文件未加载,请检查!");
                }

                // An exact key lookup is tried first. Only on a miss is every key scanned with
                // CompareEx(..., true), and the first match is taken.
                if (!cacheDictionary.TryGetValue(request.InterfaceKey, out OutboundHttpConfigImpl hit))
                {
                    var keyValue = cacheDictionary.FirstOrDefault(c => c.Key.CompareEx(request.InterfaceKey, true));

                    // FirstOrDefault on a dictionary returns a default KeyValuePair whose Value is
                    // null when nothing matches, which is what this tests.
                    if(keyValue.Value == null)
                    {
                        return ApiResultDto<OutboundHttpConfigImpl>.CreateFailResult("未匹配到接口" + request.Interface + "!");
                    }

                    hit = keyValue.Value;
                }   

                // A key mapped to null, or an impl without OutboundHttpConfig, counts as a failure
                // rather than a match.
                if (hit == null || hit.OutboundHttpConfig == null)
                {
                    return ApiResultDto<OutboundHttpConfigImpl>.CreateFailResult("匹配到接口" + request.Interface + "的配置,但是配置为空!");
                }


                return ApiResultDto<OutboundHttpConfigImpl>.CreateSuccessResult(hit);
            }
            catch(Exception ex)
            {
                logger.Error(ex, "匹配ApiInterface时发生错误:");
                return ApiResultDto<OutboundHttpConfigImpl>.CreateFailResult(ex);
            }
            finally
            {
                logger.Info("结束匹配ApiInterface");
            }
        }

        /// <summary>
        /// Handles one row: it builds parameters, sends the request and updates the flag. If
        /// configured, it also calls NextApi before or after UpdateFlag, depending on
        /// IsBeforeUpdateFlag. Every exception is turned into a fail result plus a robot message
        /// instead of propagating.
        /// </summary>
        static ApiResultDtoStr RequestApi(OutboundHttpRequest request, LoggerEx logger, OutboundHttpConfigImpl impl, OutboundHttpConfig config, string groupId, OutboundSqlResultHttp data)
        {
            try
            {
                // 获取Http请求参数
                var resParameter = impl.ParameterMiddleware.MakeHttpRequestParameter(request, config, data, logger);

                // Parameter and send failures return here, so UpdateFlag is never called for that
                // row.
                if (!resParameter.Success)
                {
                    string msg = "MakeHttpRequestParameter失败,原因:" + resParameter.Msg;
                    logger.Error(msg);
                    RobotMsgHelper.SendTextMsg(config.RobotMsgSetting, msg, logger);
                    return ApiResultDtoStr.CreateFailResult(msg);
                }

                //获取Http请求结果
                var resSendRequest = impl.SendRequestMiddleware.SendRequest(request, config, resParameter.Result, data, logger);

                if (!resSendRequest.Success)
                {
                    string msg = "SendRequest失败,原因:" + resSendRequest.Msg;
                    logger.Error(msg);
                    RobotMsgHelper.SendTextMsg(config.RobotMsgSetting, msg, logger);
                    return ApiResultDtoStr.CreateFailResult(msg);
                }

                // The && short-circuit means NextApiDto is read only when a NextApi middleware
                // exists. Returning on failure or on ResultCode.Stop skips UpdateFlag and the
                // last-read-time update for this row.
                if (impl.NextApiMiddleware != null && config.HttpMiddlewareDto.NextApiDto.IsBeforeUpdateFlag)
                {
                    var resNextApi = CallNextApi(request, logger, impl, config, data, resParameter, resSendRequest);

                    if(!resNextApi.Success || resNextApi.ResultCode == ResultCodeEnum.Stop)
                    {
                        return resNextApi;
                    }
                }

                ApiResultDto<bool> resUpdateFlag = impl.UpdateFlagMiddleware.UpdateFlag(request, config, resParameter.Result, data, resSendRequest.Result, logger);

                if (!resUpdateFlag.Success)
                {
                    logger.Error($"UpdateFlag失败,原因:" + resUpdateFlag.Msg);
                    // The response text is prefixed so the robot message shows what the API
                    // returned, and the bool Result becomes "True" or "False" in the string
                    // result.
                    resUpdateFlag.Msg = $"接口返回结果是:" + resSendRequest.Result + Environment.NewLine + $"UpdateFlag失败,原因:" + resUpdateFlag.Msg;
                    RobotMsgHelper.SendTextMsg(config.RobotMsgSetting, resUpdateFlag.Msg, logger);
                    return new ApiResultDtoStr() { Success = resUpdateFlag.Success, Msg = resUpdateFlag.Msg, Result = resUpdateFlag.Result.ToString(), ResultCode = resUpdateFlag.ResultCode };
                }

                //当更新成功且数据中带有读取开始时间,那么记录该时间作为最后读取时间
                if (resUpdateFlag.Result)
                {
                    if (data.ReadDataBeginTime != null)
                    {
                        OutboundHelper.SetLastReadDataTime(data.ReadDataBeginTime.Value, config.TTID, request.Interface, logger);
                    }
                }
                else
                {
                    // A false flag result only sends a robot message; the row still ends with the
                    // send result, or with NextApi's result below.
                    RobotMsgHelper.SendTextMsg(config.RobotMsgSetting, "调用第三方Api返回失败,接口返回的报文是:" + resSendRequest.Result, logger);
                }

                if (impl.NextApiMiddleware != null && !config.HttpMiddlewareDto.NextApiDto.IsBeforeUpdateFlag)
                {
                    // In the after-flag mode, NextApi's result replaces the send result as the
                    // row's outcome.
                    return CallNextApi(request, logger, impl, config, data, resParameter, resSendRequest);
                }

                return resSendRequest;
            }
            catch (Exception ex)
            {
                // This also catches the exceptions CallNextApi rethrows.
                logger.Info(ex, $"发生错误,自动下一个!");
                RobotMsgHelper.SendTextMsg(config.RobotMsgSetting, ex.GetExMsg(),logger);
                return ApiResultDtoStr.CreateFailResult("发生错误:" + ex.GetExMsg());
            }
        }

        #endregion
    }
}
