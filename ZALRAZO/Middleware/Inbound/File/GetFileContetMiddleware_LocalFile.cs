/*
 * Reads every file in the mapping's LocalDir that matches SearchPattern into memory and returns
 * one InboundFileContent per file. Each record carries the name, the full path, the configured
 * file type, the UTC creation time and the text decoded with the mapping's Encoding. A missing
 * folder, or a folder with no matching files, gives a failed result that is passed through
 * LogInfo. Any error while reading fails the whole batch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZALRAZO.Extensions;
using ZALRAZO.Middleware.Interface.Inbound.File;
using ZALRAZO.Common.Ftp;
using ZALRAZO.Models;
using ZALRAZO.Models.Inbound.File;

namespace ZALRAZO.Middleware.Inbound.File
{
    public class GetFileContetMiddleware_LocalFile : IGetFileContentMiddleware
    {
        public ApiResultDto<List<InboundFileContent>> GetFileContet(InboundFileRequest request, InboundFileConfig config,
            IDownloadFileAdapter ftpHelper,
            LoggerEx logger, params object[] args)
        {
            try
            {
                logger.Debug("开始执行GetFileContetMiddleware_LocalFile");
                if (config.UpDownloadFileAdapterDto == null || ftpHelper == null || config.Mapping == null)
                {
                    return ApiResultDto<List<InboundFileContent>>.CreateFailResult("配置有误");
                }

                var newMapping = config.Mapping;
                if (!Directory.Exists(newMapping.LocalDir))
                {
                    return ApiResultDto<List<InboundFileContent>>
                        .CreateFailResult($"本地文件夹{newMapping.LocalDir}不存在,不需要处理.")
                        .LogInfo(logger);
                }

                // SearchPattern follows Directory.GetFiles wildcard rules, such as "*.xml", and
                // only the top folder is searched, not subfolders.
                var files = Directory.GetFiles(newMapping.LocalDir, newMapping.SearchPattern);
                if (files.IsEmpty())
                {
                    return ApiResultDto<List<InboundFileContent>>
                        .CreateFailResult($"本地文件夹{newMapping.LocalDir}没有前缀是[{newMapping.SearchPattern}]地报文需要处理.")
                        .LogInfo(logger);
                }

                List<InboundFileContent> lstFiles = new List<InboundFileContent>();
                foreach (string file in files)
                {
                    FileInfo fileInfo = new FileInfo(file);
                    // A file removed between the listing and this check is skipped instead of
                    // failing the batch.
                    if (fileInfo.Exists)
                    {
                        InboundFileContent inboundFileContent = new InboundFileContent();
                        inboundFileContent.FileName = fileInfo.Name;
                        inboundFileContent.FilePath = fileInfo.FullName;
                        inboundFileContent.FileType = newMapping.FileType;
                        inboundFileContent.RetryCount = 3;

                        inboundFileContent.Content =
                            System.IO.File.ReadAllText(fileInfo.FullName, System.Text.Encoding.GetEncoding(newMapping.Encoding));
                        inboundFileContent.CreateTime = fileInfo.CreationTimeUtc;
                        lstFiles.Add(inboundFileContent);
                    }
                }

                return ApiResultDto<List<InboundFileContent>>.CreateSuccessResult(lstFiles);
            }
            catch (Exception e)
            {
                return ApiResultDto<List<InboundFileContent>>
                    .CreateFailResult(e)
                    .LogError(logger);
            }
            finally
            {
                logger.Debug("结束执行GetFileContetMiddleware_LocalFile");
            }
        }
    }
}
