/*
 * Moves an inbound file out of its pick-up location based on the result of the earlier steps. A
 * failed result sends it to the mapping's LocalErrDir and a successful one to LocalBakDir, with
 * the target path built by FileHelper.CombineRuntimePath from that folder and the file's name.
 * When there is no result, the content is blank or the chosen folder is not configured, the file
 * stays where it is and the step still reports success. The step fails only when an exception is
 * thrown.
 */
using ZALRAZO.Common;
using ZALRAZO.Extensions;
using ZALRAZO.Middleware.Interface.Inbound.File;
using ZALRAZO.Models;
using ZALRAZO.Models.Inbound.File;
using System;
using System.Collections.Generic;
using System.IO;

namespace ZALRAZO.Middleware.Inbound.File
{
    public class BakFileMiddleware : IBakFileMiddleware
    {
        public ApiResultDtoStr BakFile(InboundFileRequest request, InboundFileConfig config, InboundFileContent fileContent, List<object> data, ApiResultDtoStr apiResult, LoggerEx logger, params object[] args)
        {
            try
            {
                logger.Debug("开始执行BakFileMiddleware");
                if (apiResult == null || fileContent.Content.IsEmptyTrim())
                {
                    return ApiResultDtoStr.CreateSuccessResult("");
                }
                // The earlier steps' outcome, not this step's, decides which folder is used.
                bool hasErr = !apiResult.Success;
                // 文件的当前路径
                string fileNewPath = string.Empty;
                if (hasErr)
                {
                    if (config == null || config.Mapping?.LocalErrDir == null || config.Mapping.LocalErrDir.IsEmptyTrim())
                    {
                        return ApiResultDtoStr.CreateSuccessResult("");
                    }
                    fileNewPath = FileHelper.CombineRuntimePath(config.Mapping.LocalErrDir, fileContent.FileName);
                }
                else
                {
                    if (config == null || config.Mapping?.LocalBakDir == null || config.Mapping.LocalBakDir.IsEmptyTrim())
                    {
                        return ApiResultDtoStr.CreateSuccessResult("");
                    }
                    fileNewPath = FileHelper.CombineRuntimePath(config.Mapping.LocalBakDir, fileContent.FileName);
                }
                // The third argument overwrites any file of the same name already in the target
                // folder, so a later file with that name replaces the earlier copy instead of
                // throwing.
                System.IO.File.Move(fileContent.FilePath, fileNewPath, true);
                logger.Info($"文件{fileContent.FilePath}成功备份到{fileNewPath}");
                return ApiResultDtoStr.CreateSuccessResult("");
            }
            catch (Exception e)
            {
                logger.Error(e, "BakFile时发生错误");
                return ApiResultDtoStr.CreateFailResult(e);
            }
            finally
            {
                logger.Debug("结束执行BakFileMiddleware");
            }
        }
    }
}
