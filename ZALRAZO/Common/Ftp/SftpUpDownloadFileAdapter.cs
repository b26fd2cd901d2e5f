/*
 * Moves files between a local folder and an SFTP server through SftpHelper, logging each step
 * through LoggerEx instead of throwing. Downloading lists the remote folder, fetches each file
 * that is not already local, then deletes it from the server or moves it into a backup folder.
 * Uploading sends one file or every file of a local folder to a remote folder, and CheckFileExist
 * looks for a flag file on the server. Each method builds its own helper, tests the connection
 * once and closes it in a finally block, while the helper reconnects for every single operation.
 */
using ZALRAZO.Extensions;
using System;
using System.IO;
using System.Linq;

namespace ZALRAZO.Common.Ftp
{
    public class SftpUpDownloadFileAdapter : IDownloadFileAdapter
    {
        /// <summary>
        /// One lock per adapter instance serializes DownLoadFile calls on that instance, so two
        /// runs cannot fetch and remove the same files; uploads and checks take no lock.
        /// </summary>
        private object _LockObj = new object();
        public void DownLoadFile(LoggerEx logger, Models.Inbound.File.UpDownloadFileAdapterDto ftpInfo, string ftpDir, string ftpBakDir, string localDir)
        {
            SftpHelper sftp = null;
            try
            {
                lock(_LockObj)
                {
                    #region 连接客户端,获取文件列表
                    // The password is replaced by asterisks in the log; the other connection
                    // details are written as given.
                    logger.Info("开始下载报文,正在连接Sftp[Server:{0},Port:{1},User:{2},Pwd:{3},SecretKeyFilePath:{4}].."
                        , ftpInfo.Server, ftpInfo.Port, ftpInfo.User, "******", ftpInfo.SecretKeyFilePath);
                    sftp = new SftpHelper(ftpInfo, logger);

                    logger.Info("【Sftp客户端】对象已创建，开始连接服务器..");
                    // This connect only proves the server is reachable; a failure throws to the
                    // outer catch, which logs it, and the finally block still runs.
                    if (!sftp.Connect())
                    {
                        throw new Exception("执行失败:SFTP[" + ftpInfo.Server + "]连接失败,退出执行.");
                    }

                    logger.Info("Sftp连接成功,开始获取Sftp目录[{0}]下的文件列表..", ftpDir);
                    var files = sftp.GetFileList(ftpDir);
                    // Ends the run after logging when the listing holds no files; the return
                    // leaves the lock and the finally block still disconnects.
                    if (files.IsEmpty())
                    {
                        logger.Error("SFTP上没有找到[{0}]文件夹,或是该文件夹下没有文件.", ftpDir);
                        return;
                    }

                    logger.Info("获取到[{0}]个文件,分别是：{1}", files.Count.ToString(), string.Join(",", files.ToArray()));

                    #endregion

                    #region 下载到本地
                    int localCount = 0;

                    foreach (var fileName in files)
                    {
                        try
                        {
                            // Checked for every file, so the local folder is created only when
                            // there is at least one file to fetch.
                            if (!Directory.Exists(localDir))
                            {
                                Directory.CreateDirectory(localDir);
                            }

                            var localPath = FileHelper.CombineRuntimePath(localDir, fileName);
                            bool exists = File.Exists(localPath);
                            // An existing local file is never overwritten. The server copy is
                            // still deleted or backed up below, so a rerun clears files that were
                            // already fetched. A failed download leaves the server copy in place
                            // and removes any partly written local file.
                            if (!exists)
                            {
                                logger.Info("开始下载文件[{0}]", fileName);
                                // Remote paths are joined with "/" whatever the local separator
                                // is, and the local target is the same path as localPath.
                                if (!sftp.Get(ftpDir + "/" + fileName, FileHelper.CombineRuntimePath(localDir, fileName)))
                                {
                                    // Deleting a missing file does nothing, and the exception
                                    // thrown next is caught per file, so the loop goes on with the
                                    // next name.
                                    File.Delete(localPath);
                                    throw new Exception($"下载文件[{fileName}]失败");
                                }
                            }

                            // Reached both after a fresh download and when the file was already
                            // local; in both cases the server copy is removed next.
                            logger.Info("本地目录下存在此文件(" + (localPath) + ")，开始执行移动操作");
                            bool deleted = false;
                            // With no backup folder the server file is deleted; otherwise it is
                            // renamed into the backup folder.
                            if (ftpBakDir.IsEmptyTrim())
                            {
                                deleted = sftp.Delete(ftpDir + "/" + fileName);
                            }
                            else
                            {
                                try
                                {

                                    if (!sftp.IsExists(ftpBakDir))
                                    {
                                        sftp.CreateDir(ftpBakDir);
                                    }
                                    string bakPath = ftpBakDir + "/" + fileName;
                                    // Any earlier backup with the same name is deleted first so
                                    // the rename has a free target; the newer copy replaces the
                                    // older one.
                                    if (sftp.IsExists(bakPath))
                                    {
                                        sftp.Delete(bakPath);
                                    }

                                    // deleted takes Move's result, so a rename that reports false
                                    // leaves the file on the server and is logged as a failure
                                    // below.
                                    deleted = sftp.Move(ftpDir + "/" + fileName
                                        , bakPath);
                                }
                                catch (Exception ex)
                                {
                                    logger.Error("移动FTP文件发生错误,只能执行删除操作,具体移动错误信息:" + ex.GetExMsg());
                                    deleted = sftp.Delete(ftpDir + "/" + fileName);
                                }
                            }

                            // localCount counts files removed from the server, including files
                            // that were already present locally.
                            if (deleted)
                            {
                                logger.Info("成功下载文件至[{0}].", FileHelper.CombineRuntimePath(localDir, fileName));
                                localCount++;
                            }
                            else
                            {
                                logger.Error("下载文件[{0}]失败.", fileName);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure on one file is logged and the loop moves on; files already
                            // handled stay handled.
                            logger.Error("下载文件失败:" + fileName + ",自动下一个文件,错误信息:" + ex.GetExMsg());
                            continue;
                        }
                    }
                    logger.Info("下载文件完成,共下载[{0}]个文件.", localCount.ToString());
                    #endregion
                }
            }
            catch (Exception ex)
            {
                logger.Error("下载文件失败:{0}.", ex.GetExMsg());
            }
            finally
            {
                // Runs on every exit, including the early return inside the lock, so the helper's
                // connection is closed; Disconnect already logs its own errors.
                try
                {
                    if (sftp != null)
                        sftp.Disconnect();
                }
                catch (Exception ex)
                {
                    logger.Error("sftp连接关闭失败:{0}.", ex.GetExMsg());
                }
            }
        }

        /// <summary>
        /// Uploads every file directly inside localDir (subfolders are not searched) to ftpDir
        /// under the same name, leaving the local files in place. A missing localDir is not an
        /// error and logs zero uploads.
        /// </summary>
        public void UpLoadFiles(LoggerEx logger, Models.Inbound.File.UpDownloadFileAdapterDto ftpInfo, string localDir, string ftpDir)
        {
            SftpHelper sftp = null;

            try
            {
                #region 上传文件
                logger.Info("开始上传回馈报文..");
                sftp = new SftpHelper(ftpInfo, logger);
                logger.Info("【Sftp客户端】对象已创建，开始连接服务器..");
                // A failed connect logs and returns early; unlike the download path it does not
                // throw.
                if (!sftp.Connect())
                {
                    logger.Error("SFTP[{0}]连接失败.", ftpInfo.Server);
                    return;
                }

                int localCount = 0;

                if (Directory.Exists(localDir))
                {
                    var localFiles = Directory.GetFiles(localDir);

                    if (localFiles.Count() == 0)
                    {
                        logger.Error("指定文件夹[{0}]下没有要上传的文件.", localDir);
                        return;
                    }

                    foreach (var path in localFiles)
                    {
                        // Each Put reconnects on its own, so one failed upload does not stop the
                        // rest, and only successful uploads are counted.
                        if (!sftp.Put(path, ftpDir + "/" + Path.GetFileName(path)))
                        {
                            logger.Error("文件[{0}]上传失败.", path);
                            continue;
                        }
                        localCount++;
                    }
                }
                logger.Info("上传文件完成,共上传[{0}]个文件.", localCount.ToString());
                #endregion

            }
            catch (Exception ex)
            {
                logger.Error("上传文件失败,{0}.", ex.GetExMsg());
            }
            finally
            {
                try
                {
                    if (sftp != null)
                        sftp.Disconnect();
                }
                catch (Exception ex)
                {
                    logger.Error("sftp连接关闭失败:{0}.", ex.GetExMsg());
                }
            }
        }

        /// <summary>
        /// Returns true only when localPath exists and its upload succeeds; a missing local file
        /// returns false without a log line, and connection failures are logged by the catch below.
        /// </summary>
        public bool UpLoadFile(LoggerEx logger, Models.Inbound.File.UpDownloadFileAdapterDto ftpInfo, string localPath, string ftpDir)
        {
            SftpHelper sftp = null;
            bool result = false;
            try
            {
                #region 上传文件
                logger.Info("开始上传回馈报文..");
                sftp = new SftpHelper(ftpInfo, logger);
                logger.Info("【Sftp客户端】对象已创建，开始连接服务器..");
                if (!sftp.Connect())
                {
                    throw new Exception(string.Format("SFTP[{0}]连接失败."
                        , ftpInfo.Server));
                }

                if (File.Exists(localPath))
                {
                    // The remote name is the local file name under ftpDir, joined with "/".
                    if (sftp.Put(localPath, ftpDir + "/" + Path.GetFileName(localPath)))
                    {
                        logger.Error("文件[{0}]上传成功.", localPath);
                        result = true;
                    }
                    else
                    {
                        logger.Error("文件[{0}]上传失败.", localPath);
                    }
                }
                #endregion

            }
            catch (Exception ex)
            {
                logger.Error("上传文件失败:{0}.", ex.GetExMsg());
            }
            finally
            {
                try
                {
                    if (sftp != null)
                        sftp.Disconnect();
                }
                catch (Exception ex)
                {
                    logger.Error("sftp连接关闭失败:{0}.", ex.GetExMsg());
                }
            }
            return result;
        }

        /// <summary>
        /// Returns true when any name in ftpDir matches syncFlag. A flag starting with "." matches
        /// as a suffix (".lock" matches "a.lock"); any other flag matches as a substring. An empty
        /// flag matches nothing. A failed listing returns null, which throws inside the loop and
        /// is logged, and the method returns false.
        /// </summary>
        public bool CheckFileExist(LoggerEx logger, Models.Inbound.File.UpDownloadFileAdapterDto ftpInfo, string ftpDir, string syncFlag = "")
        {
            bool result = false;
            SftpHelper sftp = null;

            try
            {
                logger.Info("开始检查服务器报文状态是否独占..");
                sftp = new SftpHelper(ftpInfo, logger);

                logger.Info("【Sftp客户端】对象已创建，开始连接服务器..");
                if (!sftp.Connect())
                {
                    throw new Exception(string.Format("执行失败:SFTP[{0}]连接失败,退出执行."
                        , ftpInfo.Server));
                }

                // Only file names are tested, since GetFileList leaves folders out, so a folder
                // named with the flag does not count.
                var files = sftp.GetFileList(ftpDir);
                foreach (var file in files)
                {

                    if (syncFlag.IsNotEmptyTrim() && ((syncFlag.StartsWith(".") && file.EndsWith(syncFlag))
                        || (!syncFlag.StartsWith(".") && file.Contains(syncFlag))))
                    {
                        result = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("失败:{0}.", ex.GetExMsg());
            }
            finally
            {
                try
                {
                    if (sftp != null)
                        sftp.Disconnect();
                }
                catch (Exception ex)
                {
                    logger.Error("sftp连接关闭失败:{0}.", ex.GetExMsg());
                }
            }
            // result stays false on every failure path, because it is set only inside the loop.
            return result;
        }
    }
}
