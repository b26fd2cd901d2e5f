/*
 * Runs one database-to-target transfer for a request. It first finds the cached configuration
 * bundle for the request's interface key. It then runs an optional prepare step, reads source data
 * grouped by key and applies an optional transform. Each group is then processed on its own task.
 * Within a group, each row is checked for existence in the target when its mapping table asks for
 * updates, then updated or inserted, after which the source flag is written back and the last read
 * time stored. Stage failures after matching stop the run with a robot message, while row and
 * group failures are gathered into semicolon-joined messages.
 */
using ZALRAZO.Common;
using ZALRAZO.Extensions;
using ZALRAZO.Middleware.Interface.Outbound.Db;
using ZALRAZO.Models;
using ZALRAZO.Models.Outbound;
using ZALRAZO.Models.Outbound.Db;
using ZALRAZO.Models.Workflow.Outbound.Db;
using ZALRAZO.Workflow.Outbound.Db;
using Microsoft.Extensions.Caching.Memory;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace ZALRAZO.Models.Workflow.Outbound.Db
{
    /// <summary>
    /// Holds no fields, so every piece of state lives inside a single StartWork call.
    /// </summary>
    public class OutboundDbWorkflow
    {
        /// <summary>
        /// Reports every outcome as an ApiResultDtoStr rather than throwing, because the outer
        /// catch turns any exception into a failure result.
        /// </summary>
        public ApiResultDtoStr StartWork(OutboundDbRequest request, LoggerEx logger)
        {
            // Declared outside the try so the catch can send a robot message, and it is still null
            // if matching failed or threw, since no robot settings are known yet.
            OutboundDbConfig config = null;
            try
            {
                logger.Info("开始执行OutboundApi工作流!");
                //匹配获取对应的接口配置
                var matchConfigRes = MatchingConfig(request, logger);
                if (!matchConfigRes.Success)
                {
                    logger.Error(matchConfigRes.Msg + ",退出执行!");
                    return ApiResultDtoStr.CreateFailResult(matchConfigRes.Msg + ",退出执行!");
                }
                // preparedConfig carries the middleware set, while config is the plain settings
                // object passed into every middleware call.
                var preparedConfig = matchConfigRes.Result;
                config = matchConfigRes.Result.OutboundDbConfig;
                //开始定义中间件
                System.Data.DataSet dsPrepareParam = null;
                // Preparing is optional, and when no prepare middleware is configured
                // dsPrepareParam stays null and GetSourceData receives null.
                if (preparedConfig.PrepareDbMiddleware != null)
                {
                    var prepareResult = preparedConfig.PrepareDbMiddleware.Prepare(request, config, logger);
                    if (!prepareResult.Success)
                    {
                        var msg = prepareResult.Msg + ",退出执行!";
                        logger.Error(msg);
                        RobotMsgHelper.SendTextMsg(config.RobotMsgSetting, msg, logger, request.Interface);
                        return ApiResultDtoStr.CreateFailResult(msg);
                    }
                    dsPrepareParam = prepareResult.Result;
                }
                //获取数据
                var sw_Begin = new Stopwatch();
                // sw_Begin is stopped after the read and never restarted, so the group-end log
                // inside each task reports this same read duration.
                sw_Begin.Start();
                var getResult = preparedConfig.GetSourceDataMiddleware.GetSourceData(request, config, dsPrepareParam, logger);
                sw_Begin.Stop();
                logger.Info(string.Format("结束GetSourceDataMiddleware,共耗时{0}ms", sw_Begin.ElapsedMilliseconds));
                if (!getResult.Success)
                {
                    var msg = getResult.Msg + ",退出执行!";
                    logger.Error(msg);
                    RobotMsgHelper.SendTextMsg(config.RobotMsgSetting, msg, logger, request.Interface);
                    return ApiResultDtoStr.CreateFailResult(msg);
                }
                var sqlResult = getResult.Result;
                // Whether an empty read counts as failure depends on IsNoDataReturnFalse, and only
                // that failure case sends a robot message.
                if (sqlResult.IsEmpty())
                {
                    var msg = "没有数据需要回馈,退出执行!";
                    logger.Info(msg);
                    if (config.IsNoDataReturnFalse)
                    {
                        RobotMsgHelper.SendTextMsg(config.RobotMsgSetting, msg, logger, request.Interface);
                        return ApiResultDtoStr.CreateFailResult(msg);
                    }
                    return ApiResultDtoStr.CreateSuccessResult(msg);
                }
                // When a transform middleware exists, its result replaces sqlResult entirely for
                // the grouping below.
                if (preparedConfig.ExChangeDbDataMiddleware != null)
                {
                    var exChangeRes = preparedConfig.ExChangeDbDataMiddleware.ChangeDbData(request, config, sqlResult, logger);
                    if (!exChangeRes.Success)
                    {
                        var msg = exChangeRes.Msg + ",退出执行!";
                        logger.Error(msg);
                        RobotMsgHelper.SendTextMsg(config.RobotMsgSetting, msg, logger, request.Interface);
                        return ApiResultDtoStr.CreateFailResult(msg);
                    }
                    sqlResult = exChangeRes.Result;
                }
                //开始分组并发执行数据
                var taskList = new List<Task<ApiResultDto<string>>>();
                // Each key/value pair is one group: the key labels logs and lock keys, and the
                // value is the row list.
                foreach (var kvData in sqlResult)
                {
                    var groupId = kvData.Key;
                    // Each task converts its own exceptions into a failure result, so waiting on
                    // it and reading Result do not throw for group errors.
                    var task = Task.Run<ApiResultDto<string>>(() =>
                    {
                        try
                        {
                            logger.Info("开始回馈分组" + groupId + "的数据");
                            var data = kvData.Value;
                            // An empty group returns a failure, which only decides the final
                            // outcome when no other group succeeds.
                            if (data.IsEmpty())
                            {
                                logger.Info("分组" + groupId + "的数据为空,自动下一个!");
                                return ApiResultDto<string>.CreateFailResult("分组" + groupId + "的数据为空,自动下一个");
                            }
                            var resList = new List<ApiResultDto<string>>();
                            var sw = new Stopwatch();
                            foreach (var d in data)
                            {
                                // Skipped rows add nothing to resList, so a group made only of
                                // such rows ends with no successes and an empty message.
                                if (d == null || d.DrData.IsEmpty())
                                {
                                    continue;
                                }
                                try
                                {
                                    sw.Restart();
                                    sw.Start();
                                    // Stays false when the mapping table is not marked IsUpdate or
                                    // no CheckTargetExists middleware is configured, so such rows
                                    // always take the insert path.
                                    var isUpdate = false;
                                    if (d.MappingTable.IsUpdate && preparedConfig.CheckTargetExistsMiddleware != null)
                                    {
                                        //有更新目标数据字段设定时,检查目标数据是否存在
                                        var chkExistRes = preparedConfig.CheckTargetExistsMiddleware.CheckTargetExists(request, config, d, logger);
                                        if (!chkExistRes.Success)
                                        {
                                            var msg = "CheckeTargetExists失败,原因:" + chkExistRes.Msg;
                                            logger.Error(msg);
                                            resList.Add(ApiResultDto<string>.CreateFailResult(msg));
                                            continue;
                                        }
                                        // A true result means the target row already exists, which
                                        // selects the update path.
                                        isUpdate = chkExistRes.Result;
                                        logger.Debug(string.Format("CheckTargetExists的结果是:{0}", isUpdate));
                                    }
                                    ApiResultDtoStr runRes;
                                    if (isUpdate)
                                    {
                                        //执行更新逻辑
                                        if (preparedConfig.UpdateTargetMiddleware == null)
                                        {
                                            logger.Error("目标数据已经存在,但是没有配置UpdateTargetMiddleware,因此无法执行,自动下一条数据.");
                                            resList.Add(ApiResultDto<string>.CreateFailResult("目标数据已经存在,但是没有配置UpdateTargetMiddleware,因此无法执行,自动下一条数据."));
                                            continue;
                                        }
                                        runRes = preparedConfig.UpdateTargetMiddleware.UpdateTarget(request, config, d, logger);
                                    }
                                    else
                                    {
                                        //执行插入逻辑
                                        if (preparedConfig.InsertTargetMiddleware == null)
                                        {
                                            logger.Error("目标数据不存在,但是没有配置InsertTargetMiddleware,因此无法执行,自动下一条数据.");
                                            resList.Add(ApiResultDto<string>.CreateFailResult("目标数据不存在,但是没有配置InsertTargetMiddleware,因此无法执行,自动下一条数据."));
                                            continue;
                                        }
                                        runRes = preparedConfig.InsertTargetMiddleware.InsertTarget(request, config, d, logger);
                                    }
                                    //更新源数据
                                    var updateSourceFlagRes = preparedConfig.UpdateSourceFlagMiddleware.UpdateSourceFlag(request, config, runRes, d, logger);
                                    if (!updateSourceFlagRes.Success)
                                    {
                                        logger.Error("UpdateSourceFlag失败,原因:" + updateSourceFlagRes.Msg);
                                        // In this branch runRes is not added to resList, so only
                                        // the prefixed flag failure is recorded for the row.
                                        updateSourceFlagRes.Msg = "UpdateSourceFlag失败,原因:" + updateSourceFlagRes.Msg;
                                        resList.Add(updateSourceFlagRes);
                                        continue;
                                    }
                                    // The row's recorded outcome is the insert or update result,
                                    // so a failed insert still counts as a failed row even when
                                    // the flag write succeeded.
                                    resList.Add(runRes);
                                    // Always true here, because flag failures already continued to
                                    // the next row above.
                                    if (updateSourceFlagRes.Success)
                                    {
                                        //结束则回写db的datatime
                                        if (d.ReadDataBeginTime != null)
                                        {
                                            // Stores the row's read start time under TTID and
                                            // interface after each successful flag write, whatever
                                            // runRes was.
                                            OutboundHelper.SetLastReadDataTime(d.ReadDataBeginTime.Value, config.TTID, request.Interface, logger);
                                        }
                                    }

                                }
                                catch (Exception ex)
                                {
                                    // An exception in one row is logged and recorded as a failure,
                                    // and the loop moves on to the next row.
                                    logger.Error(ex, "发生错误,自动下一个!");
                                    resList.Add(ApiResultDto<string>.CreateFailResult("发生错误:" + ex.GetExMsg()));
                                }
                                finally
                                {
                                    sw.Stop();
                                    logger.Info(string.Format("结束一条数据的执行,共耗时{0}ms", sw.ElapsedMilliseconds));
                                }
                            }
                            // A group succeeds if any row succeeded: results fail/success/fail
                            // give success, with their non-empty messages joined as "a;b;c".
                            var success = resList.Any(s => s.Success);
                            var groupMsg = resList.Where(s => s.Msg.IsNotEmptyTrim()).Select(s => s.Msg).Join(";");
                            if (!success)
                            {
                                return ApiResultDto<string>.CreateFailResult(groupMsg);
                            }
                            else
                            {
                                return ApiResultDto<string>.CreateSuccessResult(groupMsg);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Group-level exceptions become a failure result for that group only,
                            // so the other groups are unaffected.
                            logger.Error(ex, "回馈分组" + groupId + "的数据时发生错误,自动下一个!");
                            return ApiResultDto<string>.CreateFailResult(ex);
                        }
                        finally
                        {
                            logger.Info(string.Format("结束回馈分组{0}的数据,共耗时{1}ms", groupId, sw_Begin.ElapsedMilliseconds));
                        }
                    });
                    taskList.Add(task);
                    // For web requests each group's task is also passed to LockDistributed under
                    // the key LogKey:groupId, with a delegate that blocks on that task's result.
                    if (request.IsWebWork)
                    {
                        RedisCacheHelper.LockDistributed(request.LogKey + ":" + groupId, 10, logger, () => task.Result, true);
                    }
                }
                var tasks = taskList.ToArray();
                // Waits at most two hours in total for all groups, and on timeout returns a
                // generic failure without a robot message or any cancellation of running tasks.
                if (!Task.WaitAll(tasks, TimeSpan.FromHours(2)))
                {
                    return ApiResultDtoStr.CreateFailResult("线程执行失败!");
                }
                // Every task has completed at this point, so reading Result does not block.
                var taskRes = taskList.Select(t => t.Result);
                // The run succeeds if any group succeeded, and partial failures appear only inside
                // the joined message.
                var finalRes = taskRes.Any(r => r.Success);
                var finalMsg = taskRes.Where(s => s.Msg.IsNotEmptyTrim()).Select(s => s.Msg).Join(";");
                if (!finalRes)
                {
                    logger.Info(finalMsg);
                    // A robot message is sent only when every group failed.
                    RobotMsgHelper.SendTextMsg(config.RobotMsgSetting, finalMsg, logger, request.Interface);
                    return ApiResultDtoStr.CreateFailResult(finalMsg);
                }
                else
                {
                    return ApiResultDtoStr.CreateSuccessResult(finalMsg);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "执行OutboundDbApi工作流时发生错误:");
                // config is still null when the failure happened during matching, so no robot
                // setting is available.
                if (config != null)
                {
                    RobotMsgHelper.SendTextMsg(config.RobotMsgSetting, "执行OutboundDbApi工作流时发生错误:" + ex.GetExMsg(), logger, request.Interface);
                }
                return ApiResultDtoStr.CreateFailResult(ex);
            }
            finally
            {
                logger.Info("结束执行OutboundDbApi工作流!");
            }
        }

        /// <summary>
        /// Validates the request, reads the "Outbound.Db" dictionary from the memory cache and
        /// looks up InterfaceKey exactly, falling back to the first key for which CompareEx with
        /// true matches.
        /// </summary>
        public ApiResultDto<OutboundDbConfigImpl> MatchingConfig(OutboundDbRequest request, LoggerEx logger)
        {
            try
            {
                logger.Info("开始匹配ApiInterface");
                // TTID and Interface are checked here, although the lookup itself uses
                // InterfaceKey.
                if (request == null || request.TTID.IsEmptyTrim() || request.Interface.IsEmptyTrim())
                {
                    return ApiResultDto<OutboundDbConfigImpl>.CreateFailResult("请求参数不能为空!");
                }
                //取得全部接口
                if (!MemoryCacheManager.Cacher.TryGetValue("Outbound.Db", out Dictionary<string, OutboundDbConfigImpl> interfaceConfigs) || interfaceConfigs.IsEmpty())
                {
                    return ApiResultDto<OutboundDbConfigImpl>.CreateFailResult("配置文件未加载,请检查!");
                }
                OutboundDbConfigImpl curConfig;
                if (!interfaceConfigs.TryGetValue(request.InterfaceKey, out curConfig))
                {
                    var kvRes = interfaceConfigs.FirstOrDefault(c => c.Key.CompareEx(request.InterfaceKey, true));
                    // FirstOrDefault on a dictionary yields a default pair with a null Value when
                    // nothing matches, and a matching key holding a null value also ends here.
                    if (kvRes.Value == null)
                    {
                        return ApiResultDto<OutboundDbConfigImpl>.CreateFailResult("未匹配到接口" + request.Interface + "!");
                    }

                    curConfig = kvRes.Value;
                }
                // Catches a null value reached by the exact-key lookup as well as an entry that
                // lacks OutboundDbConfig.
                if (curConfig == null || curConfig.OutboundDbConfig == null)
                {
                    return ApiResultDto<OutboundDbConfigImpl>.CreateFailResult("匹配到接口" + request.Interface + "的配置,但是配置为空!");
                }
                return ApiResultDto<OutboundDbConfigImpl>.CreateSuccessResult(curConfig);
            }
            catch (Exception ex)
            {
                // Exceptions become failure results, which StartWork returns without a robot
                // message because config is still null at that point.
                logger.Error(ex, "匹配ApiInterface时发生错误:");
                return ApiResultDto<OutboundDbConfigImpl>.CreateFailResult(ex);
            }
            finally
            {
                logger.Info("结束匹配ApiInterface");
            }
        }

    }
}
