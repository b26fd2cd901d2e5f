/*
 * Runs the adapter's download from the mapping's FtpDir into LocalDir, also passing FtpBakDir. It
 * refuses to start when the adapter, the adapter settings or the mapping is missing, or when the
 * adapter's existence check on FtpDir returns true. Otherwise it runs the download on a worker
 * task and waits up to 30 minutes for it.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using ZALRAZO.Common.Ftp;
using ZALRAZO.Extensions;
using ZALRAZO.Middleware.Interface.Inbound.File;
using ZALRAZO.Models;
using ZALRAZO.Models.Inbound.File;

namespace ZALRAZO.Middleware.Inbound.File
{
    public class DownLoadMiddleware : IDownLoadMiddleware
    {
        public ApiResultDtoStr DownFile(InboundFileRequest request, InboundFileConfig config,
            IDownloadFileAdapter ftpHelper,
            LoggerEx logger, params object[] args)
        {
            try
            {
                logger.Debug("开始执行DownLoadMiddleware");
                if (config.UpDownloadFileAdapterDto == null || ftpHelper == null || config.Mapping == null)
                {
                    return ApiResultDtoStr.CreateFailResult("配置有误");
                }

                var newMapping = config.Mapping;
                // The check is given an empty file name. A true answer stops the step with a
                // failure, and nothing is downloaded.
                if (ftpHelper.CheckFileExist(logger, config.UpDownloadFileAdapterDto, newMapping.FtpDir, ""))
                {
                    return ApiResultDtoStr.CreateFailResult("执行失败,原因:服务器报文处于独占状态,无法下载报文.");
                }

                // 使用异步下载文件,防止内存过高+防止文件执行Move时抛出异常
                if (!Task.Run(() =>
                {
                    // Wait gives up after 30 minutes and the step fails; a download still
                    // running keeps going in the background.
                    ftpHelper.DownLoadFile(logger, config.UpDownloadFileAdapterDto, newMapping.FtpDir, newMapping.FtpBakDir,
                        newMapping.LocalDir);
                }).Wait(TimeSpan.FromMinutes(30)))
                {
                    return ApiResultDtoStr.CreateFailResult("执行失败,原因:下载报文超时.");
                }
                return ApiResultDtoStr.CreateSuccessResult("");
            }
            catch (Exception e)
            {
                // A download that throws within the wait surfaces here as an exception from Wait.
                // It is returned as a failure without being logged.
                return ApiResultDtoStr.CreateFailResult(e);
            }
            finally
            {
                logger.Debug("结束执行DownLoadMiddleware");
            }
        }
    }
}
