/*
 * Moves message files between a local folder and an FTP server through FtpHelper, which each call
 * builds from an UpDownloadFileAdapterDto. Downloading lists the server folder and copies each
 * file that is not already in the local folder. It then removes the file from the server folder,
 * either by renaming it into a backup folder or by deleting it. If that server step fails, it
 * drops the local copy. Uploading sends one file, or every file in a folder, to a server folder
 * under its own file name, and CheckFileExist scans a server listing for a name matching a marker.
 * Every public method catches and logs its errors instead of throwing.
 */
using ZALRAZO.Extensions;
using ZALRAZO.Models.Inbound.File;
using FluentFTP;
using System;
using System.Linq;

namespace ZALRAZO.Common.Ftp
{
    /// <summary>
    /// 上下载FTP的适配器。
    /// </summary>
    public class FtpUpDownloadFileAdapter : IDownloadFileAdapter
    {
        /// <summary>
        /// Static, so one lock is shared by all instances and downloads from any adapter run one at
        /// a time within the process; uploads and checks take no lock.
        /// </summary>
        private static object _LockObj = new object();

        ///<inheritdoc />
        public void DownLoadFile(LoggerEx logger, UpDownloadFileAdapterDto ftpInfo, string ftpDir, string ftpBakDir, string localDir)
        {
            // Declared outside the try so the outer catch can delete the last local path assigned
            // if an error escapes the per-file handling.
            string localDestPath = string.Empty;
            try
            {
                lock (_LockObj)
                {
                    logger.Info($"开始下载报文..");
                    var ftpHelper = new FtpHelper(ftpInfo, logger);
                    var listDir = ftpHelper.ListDirectory(ftpDir, "file");
                    if (listDir == null || !listDir.Any())
                    {
                        logger.Error($"FTP上没有找到[{ftpDir}]文件夹,或是该文件夹下没有文件.");
                        return;
                    }

                    int iCountDown = 0;
                    // Entries whose Type is not File, such as folders, are skipped.
                    foreach (var item in listDir)
                    {
                        if (item.Type == FtpFileSystemObjectType.File)
                        {
                            // Per-file try: an error on one file is logged and the loop goes on
                            // with the next file.
                            try
                            {
                                if (!System.IO.Directory.Exists(localDir))
                                {
                                    System.IO.Directory.CreateDirectory(localDir);
                                }
                                localDestPath = FileHelper.CombineRuntimePath(localDir, item.Name);
                                // A file already present locally is not downloaded again, but its
                                // server copy is still backed up or deleted below and counted if
                                // that succeeds.
                                if (!System.IO.File.Exists(localDestPath))
                                {
                                    var st = ftpHelper.DownloadFile(localDir, item.FullName);
                                    if (!st.IsSuccess())
                                    {
                                        logger.Error($"下载文件[{item.FullName}]失败.");
                                        // A failed download skips the backup and delete, so the
                                        // file stays in ftpDir for a later run.
                                        continue;
                                    }
                                    else
                                    {
                                        logger.Info($"成功下载文件至[{FileHelper.CombineRuntimePath(localDestPath)}].");
                                    }
                                }
                                // Records whether the delete or rename reported success; this
                                // decides whether the local copy is kept.
                                bool mvSt = false;
                                //若备份目录为空,则直接删除服务器上的文件.
                                if (ftpBakDir.IsEmptyTrim())
                                {
                                    mvSt = ftpHelper.DelFile(System.IO.Path.Combine(ftpDir, item.Name));
                                }
                                else
                                {
                                    try
                                    {
                                        if (!ftpHelper.IsDirExists(ftpBakDir))
                                        {
                                            ftpHelper.MakeDir(ftpBakDir);
                                        }
                                        var dest = FileHelper.CombineRuntimePath(ftpBakDir, item.Name);
                                        // An older copy of the same name in the backup folder is
                                        // removed first, so after the rename only the newest copy
                                        // remains; a.xml processed twice ends as one a.xml in
                                        // ftpBakDir.
                                        if (ftpHelper.IsFileExists(dest))
                                        {
                                            ftpHelper.DelFile(dest);
                                        }
                                        mvSt = ftpHelper.Rename(System.IO.Path.Combine(ftpDir, item.Name), dest);
                                    }
                                    catch (Exception ex1)
                                    {
                                        // Any error while checking, creating or renaming in the
                                        // backup folder falls back to deleting the server file, so
                                        // it still leaves ftpDir.
                                        logger.Error($"移动FTP文件发生错误,只能执行删除操作,具体移动错误信息:{ex1.GetExMsg()}");
                                        mvSt = ftpHelper.DelFile(System.IO.Path.Combine(ftpDir, item.Name));
                                    }
                                }
                                if (mvSt)
                                {
                                    logger.Info($"成功下载文件至[{FileHelper.CombineRuntimePath(localDir, item.Name)}].");
                                    // Counts only files whose server-side step succeeded,
                                    // including ones that were already local and not downloaded
                                    // this run.
                                    iCountDown++;
                                }
                                else
                                {
                                    // While the file still sits in ftpDir the local copy is
                                    // deleted, so it is fetched again on a later run instead of
                                    // being kept twice; this also removes a local file that
                                    // existed before this run.
                                    logger.Error($"FTP服务器报文[{item.FullName}]下载失败，将删除本地已下载报文{localDestPath}.");
                                    if (System.IO.File.Exists(localDestPath))
                                        System.IO.File.Delete(localDestPath);
                                }
                            }
                            catch (Exception ex)
                            {
                                logger.Error($"下载文件失败:{item},自动下一个文件,错误信息:{ex.GetExMsg()}");
                            }
                        }
                    }
                    logger.Info($"下载文件完成,共下载[{iCountDown}]个文件.");
                    // Reached only after the loop finishes; the early return and any escaping
                    // exception skip Clean.
                    ftpHelper.Clean();
                }//lock
            }
            catch (Exception ex)
            {
                // Reached for errors outside the per-file try, such as listing or FtpHelper
                // construction; localDestPath then holds the last file's path or is empty.
                if (System.IO.File.Exists(localDestPath))
                    System.IO.File.Delete(localDestPath);
                logger.Error($"下载文件失败:{ex.GetExMsg()}.");
            }
        }

        ///<inheritdoc />
        public void UpLoadFiles(LoggerEx logger, UpDownloadFileAdapterDto ftpInfo, string localDir, string ftpDir)
        {
            try
            {
                logger.Info($"开始上传回馈报文..");
                var ftpHelper = new FtpHelper(ftpInfo, logger);
                int iCountUp = 0;
                // A missing localDir is not treated as an error: the method just logs a count of
                // zero.
                if (System.IO.Directory.Exists(localDir))
                {
                    // Directory.GetFiles returns only top-level files, so subfolders are not
                    // uploaded.
                    string[] localFiles = System.IO.Directory.GetFiles(localDir);
                    if (localFiles.Length == 0)
                    {
                        logger.Error($"指定文件夹[{localDir}]下没有要上传的文件.");
                        // An existing but empty folder logs an error and returns without the count
                        // message.
                        return;
                    }
                    foreach (var filePath in localFiles)
                    {
                        // A file that vanishes between listing and upload throws, and the outer
                        // catch ends the whole batch so later files are not tried; a failed upload
                        // only logs and continues.
                        if (!System.IO.File.Exists(filePath))
                        {
                            throw new Exception($"本地文件{filePath}不存在,无法上传.");
                        }
                        // Remote path is ftpDir joined with the local file name by Path.Combine
                        // using the platform separator, e.g. ftpDir "/in" and C:\out\r1.xml give
                        // "/in" plus separator plus "r1.xml".
                        if (!ftpHelper.UploadFile(filePath, System.IO.Path.Combine(ftpDir, System.IO.Path.GetFileName(filePath))))
                        {
                            logger.Error($"文件[{filePath}]上传失败.");
                        }
                        else
                        {
                            iCountUp++;
                        }
                    }
                }
                logger.Info($"上传文件完成,共上传[{iCountUp}]个文件.");
            }
            catch (Exception ex)
            {
                logger.Error($"上传文件失败:{ex.GetExMsg()}.");
            }
        }

        /// <inheritdoc />
        /// <returns>是否上传成功.</returns>
        public bool UpLoadFile(LoggerEx logger, UpDownloadFileAdapterDto ftpInfo, string localPath, string ftpDir)
        {
            // Stays false on a missing file, a failed upload or any exception, so only a reported
            // upload returns true.
            bool bSucess = false;
            try
            {
                logger.Info($"开始上传回馈报文..");
                var ftpHelper = new FtpHelper(ftpInfo, logger);
                if (!System.IO.File.Exists(localPath))
                {
                    // Thrown only to reach the catch below, which logs it; the method then returns
                    // false.
                    throw new Exception($"本地文件{localPath}不存在,无法上传.");
                }
                if (ftpHelper.UploadFile(localPath, System.IO.Path.Combine(ftpDir, System.IO.Path.GetFileName(localPath))))
                {
                    logger.Info($"文件[{localPath}]上传成功.");
                    bSucess = true;
                }
                else
                {
                    logger.Error($"文件[{localPath}]上传失败.");
                }
            }
            catch (Exception ex)
            {
                logger.Error($"上传文件失败:{ex.GetExMsg()}.");
            }
            return bSucess;
        }

        /// <inheritdoc />
        public bool CheckFileExist(LoggerEx logger, UpDownloadFileAdapterDto ftpInfo, string ftpDir, string syncFlag = "")
        {
            bool sucess = false;
            try
            {
                logger.Info($"开始检查服务器报文状态是否独占..");
                var ftp = new FtpHelper(ftpInfo, logger);
                var listDir = ftp.ListDirectory(ftpDir, "file");
                // A null listing makes this foreach throw; the catch logs it and false is
                // returned.
                foreach (FtpListItem item in listDir)
                {
                    // A marker IsNotEmptyTrim rejects never matches, so the result stays false.
                    if (syncFlag.IsNotEmptyTrim())
                    {
                        // A marker starting with "." matches by suffix (".ok" matches "a.ok"), any
                        // other by substring ("done" matches "a_done.xml"); the first match ends
                        // the scan.
                        if (syncFlag.StartsWith(".") && item.Name.EndsWith(syncFlag))
                        {
                            sucess = true;
                            break;
                        }
                        else if (!syncFlag.StartsWith(".") && item.Name.Contains(syncFlag))
                        {
                            sucess = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error($"失败:{ex.GetExMsg()}.");
            }
            return sucess;
        }
    }
}
