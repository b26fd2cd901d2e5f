using ZALRAZO.Extensions;
using ZALRAZO.Models.Inbound.File;
using FluentFTP;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace ZALRAZO.Common.Ftp
{
    /// <summary>
    /// Wraps one FtpClient (FluentFTP, passive data connections). Every operation connects, makes
    /// one call and disconnects, and any failure is logged and returned as false, null or
    /// FtpStatus.Failed, never thrown.
    /// </summary>
    internal class FtpHelper
    {
        private FtpClient ftp;
        private LoggerEx _Logger;

        public FtpHelper(UpDownloadFileAdapterDto dto, LoggerEx logger)
        {
            _Logger = logger;
            // Port 0 means the FTP default 21. Without a user the client logs in anonymously.
            ftp = new FtpClient(dto.Server) { Port = dto.Port > 0 ? dto.Port : 21 };
            if (dto.User.IsNotEmptyTrim())
            {
                ftp.Credentials = new NetworkCredential(dto.User, dto.Pwd ?? string.Empty);
            }
            // EPSV first, then PASV: the data connection is always opened by the client.
            ftp.DataConnectionType = FtpDataConnectionType.AutoPassive;
        }

        /// <summary>
        /// Connects, runs the operation and disconnects. Failures are logged and give failValue.
        /// </summary>
        private T Run<T>(Func<FtpClient, T> operation, T failValue, string errMsg)
        {
            try
            {
                if (!ftp.IsConnected)
                {
                    ftp.Connect();
                }
                return operation(ftp);
            }
            catch (Exception ex)
            {
                _Logger.Error(ex, errMsg);
                return failValue;
            }
            finally
            {
                try
                {
                    if (ftp.IsConnected)
                    {
                        ftp.Disconnect();
                    }
                }
                catch (Exception ex)
                {
                    _Logger.Error(ex, "断开FTP失败");
                }
            }
        }

        /// <summary>
        /// Lists remoteDir. type names the entries kept ("file", "directory" or "link", any case);
        /// empty keeps all. Null when listing fails.
        /// </summary>
        public List<FtpListItem> ListDirectory(string remoteDir, string type)
        {
            return Run(c => c.GetListing(remoteDir)
                    .Where(i => type.IsEmptyTrim() || i.Type.ToString().Equals(type, StringComparison.OrdinalIgnoreCase))
                    .ToList(),
                null, $"FTP获取文件列表[{remoteDir}]失败");
        }

        /// <summary>
        /// Downloads remoteFullName into localDir under its own name, overwriting a local file.
        /// </summary>
        public FtpStatus DownloadFile(string localDir, string remoteFullName)
        {
            var localPath = FileHelper.CombineRuntimePath(localDir, remoteFullName.Substring(remoteFullName.LastIndexOf('/') + 1));
            return Run(c => c.DownloadFile(localPath, remoteFullName, FtpLocalExists.Overwrite), FtpStatus.Failed, $"FTP下载文件[{remoteFullName}]失败");
        }

        public bool DelFile(string remoteFile)
        {
            return Run(c => { c.DeleteFile(remoteFile); return true; }, false, $"FTP删除文件[{remoteFile}]失败");
        }

        public bool IsDirExists(string remoteDir)
        {
            return Run(c => c.DirectoryExists(remoteDir), false, $"FTP判断文件夹[{remoteDir}]是否存在失败");
        }

        /// <summary>
        /// Creates remoteDir with any missing parents. True when it exists afterwards.
        /// </summary>
        public bool MakeDir(string remoteDir)
        {
            return Run(c => c.CreateDirectory(remoteDir, true) || c.DirectoryExists(remoteDir), false, $"FTP创建文件夹[{remoteDir}]失败");
        }

        public bool IsFileExists(string remoteFile)
        {
            return Run(c => c.FileExists(remoteFile), false, $"FTP判断文件[{remoteFile}]是否存在失败");
        }

        /// <summary>
        /// Renames or moves a remote file. Whether an existing target is replaced depends on the
        /// server; the adapter deletes it first.
        /// </summary>
        public bool Rename(string fromPath, string toPath)
        {
            return Run(c => { c.Rename(fromPath, toPath); return true; }, false, $"FTP移动文件[{fromPath}]至[{toPath}]失败");
        }

        /// <summary>
        /// Uploads localPath to remotePath, overwriting it and creating missing remote folders.
        /// </summary>
        public bool UploadFile(string localPath, string remotePath)
        {
            return Run(c => c.UploadFile(localPath, remotePath, FtpRemoteExists.Overwrite, true).IsSuccess(), false, $"FTP上传文件[{localPath}]失败");
        }

        /// <summary>
        /// Releases the client; later operations on this helper fail (logged, not thrown).
        /// </summary>
        public void Clean()
        {
            try
            {
                ftp.Dispose();
            }
            catch (Exception ex)
            {
                _Logger.Error(ex, "释放FTP连接失败");
            }
        }
    }
}
