/*
 * Runs an inbound file workflow: it resolves a cached configuration for the requested interface,
 * has its middlewares download and list files, then processes the files in parallel batches and
 * merges the per-file results into one. Each file goes through these stages in order: an in-use
 * check, an expiry check, optional validation, conversion, optional field mapping, optional
 * other-data change, temp clearing, an optional token fetch and the API request. StartWork is the
 * entry point; it calls MatchingConfig once, then OneFile once per file. OneFile catches its own
 * exceptions, so one bad file does not stop the others. FllowWork starts backup, result upload and
 * email in the background, but only for failures from conversion onward and after the API request;
 * files skipped earlier never reach it.
 */
using ZALRAZO.Extensions;
using ZALRAZO.Models;
using ZALRAZO.Models.Inbound;
using ZALRAZO.Models.Inbound.File;
using Microsoft.Extensions.Caching.Memory;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using ZALRAZO.Common;

namespace ZALRAZO.Workflow.Inbound.File
{
    public class InboundFileWorkflow
    {
        #region StartWork

        /// <summary>
        /// Returns a fail result if no configuration matches, a success result with an empty Result
        /// if there are no files, and otherwise the merged outcome of every processed file.
        /// </summary>
        public ApiResultDtoStr StartWork(InboundFileRequest request, LoggerEx logger)
        {
            try
            {
                logger.Info("开始执行InboundFile工作流!");

                var apiInterface = MatchingConfig(request, logger);
                if (apiInterface.Success == false)
                {
                    // The matching error becomes the fail message, so the caller sees why no
                    // configuration was used.
                    return ApiResultDtoStr.CreateFailResult($"{apiInterface.Msg},退出执行!").LogError(logger);
                }
                var impl = apiInterface.Result;
                var config = apiInterface.Result.FileConfig;
                //3.文件下载
                impl.DownLoadMiddleware.DownFile(request, config, impl.DownloadFileAdapter, logger);

                //4.获取已经下载的文件列表
                var fileContentResult = impl.GetFileContentMiddleware.GetFileContet(request, config, impl.DownloadFileAdapter, logger);

                //5.遍历每一个文件
                if (fileContentResult.Success == false || fileContentResult.Result.IsEmpty())
                {
                    // An empty or failed file list is returned as success with an empty Result
                    // string, so having nothing to process does not count as a failure, although
                    // the message is logged at error level.
                    return ApiResultDtoStr.CreateSuccessResult(string.Empty, $"获取要处理的文件失败,{fileContentResult.Msg},退出执行!").LogError(logger);
                }

                var fileContentResults = fileContentResult.Result;

                logger.Debug($"共有{fileContentResults.Count}个文件需要处理!");

                //计算每次处理的数量
                var tc = config.ThreadCount;
                // A ThreadCount of zero or less falls back to Consts.MaxThreadCount, which also
                // keeps the division below from dividing by zero.
                if (tc <= 0)
                    tc = Consts.MaxThreadCount;
                // This is ceiling division. For example, 10 files with tc 4 gives 10/4 = 2 with
                // remainder 2, so times becomes 3 and the batches hold 4, 4 and 2 files.
                var times = fileContentResults.Count / tc;
                if (fileContentResults.Count % tc != 0)
                {
                    times++;
                }

                logger.Debug($"共有{fileContentResults.Count}个数据,切分{times}份,每份{tc}个线程!");
                var listApiResult = new List<ApiResultDtoStr>();
                for (var i = 0; i < times; i++)
                {
                    // Each batch runs at most tc files at once, and the next batch starts only
                    // after this one finishes.
                    var batch = fileContentResults.Skip(i * tc).Take(tc);
                    var tasks = new List<Task>();
                    //进行并行任务
                    foreach (var fileContent in batch)
                    {
                        // The lambda captures the foreach variable, which C# scopes to each
                        // iteration, so each task works on its own file.
                        var t = Task.Run(() =>
                        {
                            //遍历每一个文件
                            var innerResult = OneFile(request, impl, fileContent, logger);
                            // The tasks add results at the same time and List is not thread-safe,
                            // so every Add goes through this lock.
                            lock (listApiResult)
                            {
                                listApiResult.Add(innerResult);
                            }
                        });
                        tasks.Add(t);
                    }

                    //等待这个批次完成
                    if (!Task.WaitAll(tasks.ToArray(), TimeSpan.FromHours(2)))
                    {
                        // WaitAll timing out does not cancel the tasks that are still running. The
                        // exception is caught below and becomes a fail result for the whole run,
                        // and i is zero-based in the message.
                        throw new Exception($"第{i}组线程处理OneFile失败!");
                    }
                }

                // One successful file is enough. For example, three files where only one succeeds
                // still produce an overall success result, with the other two files' messages
                // joined in.
                var success = listApiResult.Any(s => s.Success);

                // Blank messages are dropped, and the rest are HTML-decoded and joined with ";"
                // into one string. The Result strings are merged the same way.
                var msgStr = listApiResult
                    .Where(s => s.Msg.IsNotEmptyTrim())
                    .Select(s => s.Msg.HtmlDecode())
                    .Join(";");
                var resultStr = listApiResult
                    .Where(s => s.Result.IsNotEmptyTrim())
                    .Select(s => s.Result.HtmlDecode())
                    .Join(";");
                if (success == false)
                {
                    // This branch is reached only when every file failed. Both merged strings are
                    // kept so each file's outcome stays visible.
                    return ZALRAZO.Models.ApiResultDtoStr.CreateFailMsgAndResult(resultStr, msgStr);
                }

                return ZALRAZO.Models.ApiResultDtoStr.CreateSuccessResult(resultStr, msgStr);
            }
            catch (Exception e)
            {
                // Catches exceptions from the download and listing middlewares and from a batch
                // timeout.
                return ZALRAZO.Models.ApiResultDtoStr.CreateFailResult(e)
                    .LogError(logger);
            }
            finally
            {
                // Runs on every path, including the early returns and the exception.
                logger.Info("结束执行InboundFile工作流!");
            }
        }


        #endregion

        #region MatchingConfig
        /// <summary>
        /// Looks the request's InterfaceKey up in the dictionary cached under "Inbound.File". It
        /// tries an exact key match first, then a CompareEx scan. It returns a fail result for
        /// every missing piece instead of throwing.
        /// </summary>
        public ApiResultDto<InboundFileConfigImpl> MatchingConfig(InboundFileRequest request, LoggerEx logger)
        {
            try
            {
                logger.Info("开始匹配ApiInterface");
                //基本验证
                if (request == null || request.TTID.IsEmptyTrim() || request.Interface.IsEmptyTrim())
                {
                    // The check covers TTID and Interface, while the lookup below uses
                    // InterfaceKey.
                    return ApiResultDto<InboundFileConfigImpl>.CreateFailResult("请求参数不能为空!");
                }

                if (MemoryCacheManager.Cacher.TryGetValue("Inbound.File",
                        out Dictionary<string, InboundFileConfigImpl> cacheDatas) == false ||
                    cacheDatas.IsEmpty())
                {
                    // The cache entry missing and the cache entry being empty are treated the same
                    // way.
                    return ApiResultDto<InboundFileConfigImpl>.CreateFailResult("配置文件未加载,请检查!");
                }

                //匹配配置文件
                if (cacheDatas.TryGetValue(request.InterfaceKey, out var result) == false)
                {
                    //进行英文大小写的二次匹配.
                    var kv = cacheDatas.FirstOrDefault(c => c.Key.CompareEx(request.InterfaceKey, true));
                    // FirstOrDefault on a dictionary returns a default pair with a null Value when
                    // nothing matches. If several keys match, the first one enumerated wins.
                    if (kv.Value == null)
                    {
                        return ApiResultDto<InboundFileConfigImpl>.CreateFailResult($"未匹配到接口{request.Interface}!");
                    }
                    result = kv.Value;
                }
                // A key can exist with a null entry or a null FileConfig, and every later step
                // dereferences FileConfig.
                if (result == null || result.FileConfig == null)
                {
                    return ApiResultDto<InboundFileConfigImpl>.CreateFailResult($"匹配到接口{request.Interface}的配置,但是配置为空!");
                }
                return ApiResultDto<InboundFileConfigImpl>.CreateSuccessResult(result, "");
            }
            catch (Exception e)
            {
                logger.Error(e, "匹配ApiKey时发生错误:");
                // The exception is logged here and also returned, so StartWork reports it as a
                // normal matching failure.
                return ApiResultDto<InboundFileConfigImpl>.CreateFailResult(e);
            }
        }

        #endregion

        #region OneFile

        /// <summary>
        /// Each stage that fails returns a fail result through RobotMsgHelper.SendTextMsg, which
        /// sends an alert and passes the result back. Each stage's output replaces data for the
        /// next stage.
        /// </summary>
        private ApiResultDtoStr OneFile(InboundFileRequest request, InboundFileConfigImpl impl,
            InboundFileContent fileContent, LoggerEx logger)
        {
            try
            {
                var config = impl.FileConfig;
                var mapping = config.Mapping;
                logger.Info("开始处理报文" + fileContent.FilePath);

                //如果是占有的文件,就先跳过
                if (FileHelper.IsFileOnUsed(fileContent.FilePath))
                {
                    // A file that is in use is skipped without calling FllowWork, so it is not
                    // backed up, uploaded or emailed.
                    return RobotMsgHelper.SendTextMsg(ApiResultDtoStr
                        .CreateFailResult("文件" + fileContent.FilePath + "正在被占用,跳过该文件!").LogError(logger), config.RobotMsgSetting, logger);
                }

                //如果超期了,就过期处理.
                if (mapping.FileExpireDays != 0)
                {
                    var createTime = fileContent.CreateTime;
                    // A FileExpireDays of zero turns this check off. For example, with 3 days a
                    // file created 5 days ago fails because creation time plus 3 days is before
                    // now.
                    if (createTime.AddDays(mapping.FileExpireDays) < DateTime.Now)
                    {
                        return RobotMsgHelper.SendTextMsg(ApiResultDtoStr
                            .CreateFailResult(
                                $"文件{fileContent.FilePath}不在设置的过期时间{mapping.FileExpireDays}之内,跳过该文件!")
                            .LogError(logger), config.RobotMsgSetting, logger);
                    }
                }

                // If no validation middleware is configured, every file passes.
                if (impl.ValidateFileMiddleware != null && impl.ValidateFileMiddleware
                        .ValidateFile(request, config, fileContent, logger)
                        .Success == false)
                {
                    return RobotMsgHelper.SendTextMsg(ApiResultDtoStr
                        .CreateFailResult("文件" + fileContent.FilePath + "验证未通过,跳过该文件!").LogError(logger), config.RobotMsgSetting, logger);
                }

                //4.DtoExchange
                var dtoExchangeResult = impl.DtoExchangeMiddleware.DtoExchange(request, config, fileContent, logger);
                if (dtoExchangeResult.Success == false)
                {
                    // FllowWork still runs on a conversion failure, with null data, so backup,
                    // upload and email see the failure result.
                    var t = dtoExchangeResult.ToApiResultDtoStr();
                    //成功或者失败的处理
                    FllowWork(request, impl, fileContent, logger, config, null, t);

                    return RobotMsgHelper.SendTextMsg(ApiResultDtoStr
                        .CreateFailResult("文件" + fileContent.FilePath + "转换失败,跳过该文件,错误信息:" + dtoExchangeResult.Msg)
                        .LogError(logger), config.RobotMsgSetting, logger); //如果没有转换成功,就跳过该文件
                }

                // This value flows through field mapping, other-data change and ClearTemp, and
                // each stage may replace it.
                var data = dtoExchangeResult.Result;
                //4.1FieldMapping
                if (impl.FieldMappingMiddleware != null)
                {
                    // The mapping is driven by the configured FieldMappingDto along with the TTID
                    // and ApiKey.
                    var fieldMappingResult = impl.FieldMappingMiddleware.Change(config.MiddlewareDto.FieldMappingDto,
                        request.TTID, config.ApiKey,
                        data, logger);

                    if (fieldMappingResult.Success == false)
                    {
                        var t = fieldMappingResult.ToApiResultDtoStr();
                        //成功或者失败的处理
                        FllowWork(request, impl, fileContent, logger, config, null, t);
                        return RobotMsgHelper.SendTextMsg(ApiResultDtoStr
                            .CreateFailResult("文件" + fileContent.FilePath + "在执行FieldMapping时失败,跳过该文件,错误信息:" +
                                              fieldMappingResult.Msg).LogError(logger), config.RobotMsgSetting, logger); //如果没有转换成功,就跳过该文件
                    }
                    data = fieldMappingResult.Result;
                }

                //4.2 这里进行其他数据的处理
                if (impl.ExChangeOtherDataMiddleware != null)
                {
                    var changeOtherDataResult =
                        impl.ExChangeOtherDataMiddleware.ChangeOtherData(request, config, fileContent, data, logger);

                    if (changeOtherDataResult.Success == false)
                    {
                        var t = changeOtherDataResult.ToApiResultDtoStr();
                        //成功或者失败的处理
                        FllowWork(request, impl, fileContent, logger, config, null, t);
                        return RobotMsgHelper.SendTextMsg(ApiResultDtoStr
                            .CreateFailResult("文件" + fileContent.FilePath + "ChangeOtherData时失败,跳过该文件,错误信息:" +
                                              changeOtherDataResult.Msg).LogError(logger), config.RobotMsgSetting, logger); //如果没有转换成功,就跳过该文件
                    }
                    data = changeOtherDataResult.Result;
                }

                {
                    // The ClearTemp overload is chosen by the mapping's runtime type: Txt, then
                    // Edi, and otherwise an "as" cast to InboundXmlJsonMapping, which yields null
                    // for any other type.
                    var fieldMapping = config.Mapping.GetFeildMapping();
                    var r = fieldMapping is InboundTxtMapping txtMapping ? InboundHelper.ClearTemp(txtMapping, data, logger)
                        : fieldMapping is InboundEdiMapping ediMapping ? InboundHelper.ClearTemp(ediMapping, data, logger)
                        : InboundHelper.ClearTemp(fieldMapping as InboundXmlJsonMapping, data, logger);
                    if (r.Success == false)
                    {
                        FllowWork(request, impl, fileContent, logger, config, null,
                            r.ToApiResultDtoStr());
                        return RobotMsgHelper.SendTextMsg(ApiResultDtoStr
                                .CreateFailResult($"文件{fileContent.FilePath}ClearTemp时失败,跳过该文件,错误信息:{r.Msg}")
                                .LogError(logger),
                            config.RobotMsgSetting, logger);
                    }
                    data = r.Result;
                }

                //如果不需要验证Token,就不需要进行Token验证
                var dataList = data;
                // If no token middleware is configured, the data goes to the request unchanged.
                // Otherwise the token result replaces it.
                if (impl.GetTokenMiddleware != null)
                {
                    //5.GetToken
                    var tokenResult = impl.GetTokenMiddleware.GetToken(request, config, dataList, logger);
                    if (tokenResult.Success == false)
                    {
                        var t = tokenResult.ToApiResultDtoStr();
                        //成功或者失败的处理
                        FllowWork(request, impl, fileContent, logger, config, null, t);
                        return RobotMsgHelper.SendTextMsg(ApiResultDtoStr
                            .CreateFailResult("文件" + fileContent.FilePath + "GetToken时失败,跳过该文件,错误信息:" + tokenResult.Msg)
                            .LogError(logger), config.RobotMsgSetting, logger); //如果没有转换成功,就跳过该文件
                    }

                    dataList = tokenResult.Result;
                }

                // Only the API request is timed, so the logged milliseconds leave out every
                // earlier stage.
                var sw = new Stopwatch();
                logger.Info("开始RequestOpenApi");
                sw.Start();
                var requestOpenResult = impl.RequestOpenApiMiddleware.RequestOpenApi(request, config, dataList, logger);
                sw.Stop();
                logger.Info($"结束RequestOpenApi,共耗时{sw.ElapsedMilliseconds}ms");

                // A failed API call raises an alert. It still falls through to FllowWork and then
                // returns a fail result for this file.
                if (requestOpenResult.Success == false)
                {
                    logger.Debug("RequestOpenApi失败" + requestOpenResult.Msg);
                    // This alert uses a different SendTextMsg overload, and its return value is
                    // not used.
                    RobotMsgHelper.SendTextMsg(config.RobotMsgSetting, "RequestOpenApi失败" + requestOpenResult.Msg, logger, "");
                }

                //成功或者失败的处理
                FllowWork(request, impl, fileContent, logger, config, dataList, requestOpenResult.ToApiResultDtoStr());

                // This second check comes after FllowWork so the follow-up work starts before the
                // fail result is returned.
                if (requestOpenResult.Success == false)
                {
                    return ApiResultDtoStr.CreateFailResult("文件" + fileContent.FilePath + "RequestOpenApi失败," + requestOpenResult.Msg).LogError(logger);
                }
                return ApiResultDtoStr.CreateSuccessResult("文件" + fileContent.FilePath + "处理完成,自动下一个").LogDebug(logger);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "处理报文" + fileContent.FilePath + "时发生异常.");
                // An exception here skips FllowWork for the stage that threw, but the file still
                // counts as a failure in StartWork.
                return ApiResultDtoStr.CreateFailResult(ex);
            }
        }

        /// <summary>
        /// Starts up to three independent background tasks and returns without waiting for them.
        /// They may finish after OneFile and StartWork have returned, in any order, and their
        /// exceptions never reach the caller. The data argument is null on every failure path
        /// before the API request.
        /// </summary>
        private static void FllowWork(InboundFileRequest request, InboundFileConfigImpl impl,
            InboundFileContent fileContent, LoggerEx logger, InboundFileConfig config, List<object> data,
            ApiResultDtoStr apiResult)
        {
            if (impl.BakFileMiddleware != null)
            {
                // The existing comment's intent relies on BakFile itself reading apiResult to
                // choose the target directory.
                Task.Run(() =>
                {
                    //如果是成功的话,需要备份文件,失败的话,也需要备份文件(备份到失败目录)
                    impl.BakFileMiddleware.BakFile(request, config, fileContent, data, apiResult, logger);
                });
            }

            if (impl.UploadResultMiddleware != null)
            {
                Task.Run(() =>
                {
                    // This receives the same apiResult as the backup, so an upload reflects the
                    // outcome of whichever stage ended the file.
                    impl.UploadResultMiddleware.UploadResult(request, config, fileContent, data, apiResult, logger);
                });
            }

            if (impl.SendEmailMiddleware != null)
            {
                Task.Run(() =>
                {
                    // Like the others, the email runs even on failure paths, receiving that
                    // stage's result and null data.
                    impl.SendEmailMiddleware.SendEmail(request, config, fileContent, data, apiResult, logger);
                });
            }
        }

        #endregion
    }
}
