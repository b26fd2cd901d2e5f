/*
 * Wraps an SSH.NET SftpClient for single file operations, where each call connects, performs one
 * remote action and disconnects again. Every public operation catches its exceptions, logs them
 * through LoggerEx and reports failure as false or null, so callers check return values rather
 * than catching. Because Connect does nothing when already connected, a caller may connect once to
 * test the server and then call operations that reconnect on their own.
 */
using ZALRAZO.Extensions;
using Renci.SshNet;
using Renci.SshNet.Sftp;
using System;
using System.Collections.Generic;
using System.IO;

namespace ZALRAZO.Common.Ftp
{
    internal class SftpHelper
    {
        private SftpClient sftp;
        private LoggerEx _Logger;

        /// <summary>
        /// Reads the client's state on each call; the client is set in the constructor and never
        /// replaced.
        /// </summary>
        public bool Connected { get { return sftp.IsConnected; } }
        public SftpHelper(string ip, int port, string user, string pwd
            , string privateKeyFilePath, LoggerEx logger)
        {
            _Logger = logger;
            // Without a key path the password logs in directly; with one, the password is used as
            // the key file's passphrase and key authentication is used.
            if (string.IsNullOrEmpty(privateKeyFilePath))
            {
                sftp = new SftpClient(ip, port, user, pwd);
            }
            else
            {
                PrivateKeyConnectionInfo connInfo =
                   new PrivateKeyConnectionInfo(ip, port, user
                   , new PrivateKeyFile(privateKeyFilePath, pwd));
                sftp = new SftpClient(connInfo);
            }
            // Keep-alive packets go out every five minutes, and remote operations that wait on the
            // server longer than five minutes time out.
            sftp.KeepAliveInterval = TimeSpan.FromMinutes(5);
            sftp.OperationTimeout = TimeSpan.FromMinutes(5);
        }

        public SftpHelper(Models.Inbound.File.UpDownloadFileAdapterDto dto, LoggerEx logger)
            : this(dto.Server, dto.Port, dto.User, dto.Pwd, dto.SecretKeyFilePath, logger)
        {
        }

        #region Connect & Disconnect
        public bool Connect()
        {
            try
            {
                // Returns true without reconnecting when already connected; only a throwing
                // Connect call returns false.
                if (!Connected)
                {
                    sftp.Connect();
                    return true;
                }
                return true;
            }
            catch (Exception ex)
            {
                _Logger.Error(ex, "连接SFTP失败");
                return false;
            }
        }

        public void Disconnect()
        {
            try
            {
                if (sftp != null && Connected)
                {
                    sftp.Disconnect();
                }
            }
            catch (Exception ex)
            {
                _Logger.Error(ex, "断开SFTP失败");
            }
        }
        #endregion

        public bool Put(string localPath, string remotePath)
        {
            try
            {
                // The local file is opened before connecting, so a missing local file fails
                // without touching the server.
                using (FileStream fileStream = File.OpenRead(localPath))
                {
                    // Connect's result is not used here; if it fails, the upload call throws and
                    // the catch below returns false.
                    Connect();
                    sftp.UploadFile(fileStream, remotePath);
                    Disconnect();
                    return true;
                }
            }
            catch (Exception ex)
            {
                _Logger.Error(ex, "SFTP文件上传失败");
                return false;
            }
        }

        public bool Get(string remotePath, string localPath)
        {
            try
            {
                Connect();
                // The whole remote file is read into memory and the connection is closed before
                // the local write, so a local disk error still returns false after the server was
                // read. If reading throws, this Disconnect is skipped and the connection stays
                // open until a later Disconnect.
                byte[] buffer = sftp.ReadAllBytes(remotePath);
                Disconnect();
                File.WriteAllBytes(localPath, buffer);
                return true;
            }
            catch (Exception ex)
            {
                _Logger.Error(ex, "SFTP文件获取失败");
                return false;
            }
        }

        public bool IsExists(string remotePath)
        {
            try
            {
                Connect();
                bool result = sftp.Exists(remotePath);
                Disconnect();
                return result;
            }
            catch (Exception ex)
            {
                _Logger.Error(ex, "SFTP判断文件是否存在失败");
                return false;
            }
        }

        public bool CreateDir(string remoteDir)
        {
            try
            {
                Connect();
                sftp.CreateDirectory(remoteDir);
                Disconnect();
                return true;
            }
            catch (Exception ex)
            {
                _Logger.Error(ex, "SFTP判断文件是否存在失败");
                return false;
            }
        }

        public bool Delete(string remoteFile)
        {
            try
            {
                Connect();
                sftp.Delete(remoteFile);
                Disconnect();
                return true;
            }
            catch (Exception ex)
            {
                _Logger.Error(ex, "SFTP文件删除失败");
                return false;
            }
        }

        /// <summary>
        /// Returns null when listing fails and an empty list for an empty directory. Folders
        /// (with "." and "..") are left out.
        /// </summary>
        public List<string> GetFileList(string remotePath, string fileSuffix = "")
        {
            try
            {
                Connect();
                IEnumerable<SftpFile> items = sftp.ListDirectory(remotePath);
                Disconnect();

                // Entries are bare file names, without the directory path.
                List<string> list = new List<string>();
                foreach (var item in items)
                {
                    if (item.IsDirectory)
                    {
                        continue;
                    }
                    string fileName = item.Name;
                    if (fileSuffix.IsEmptyTrim())
                    {
                        list.Add(fileName);
                    }
                    else
                    {
                        int len = fileName.Length;
                        // The name must be more than one character longer than the suffix and end
                        // with it, compared case-sensitively; with suffix "xml", "a.xml" (5 > 4)
                        // is kept but ".xml" (4 > 4 fails) is not.
                        if (len > (fileSuffix.Length + 1)
                            && fileSuffix == fileName.Substring(len - fileSuffix.Length))
                        {
                            list.Add(fileName);
                        }
                    }
                }
                return list;
            }
            catch (Exception ex)
            {
                _Logger.Error(ex, "SFTP文件列表获取失败");
                return null;
            }
        }

        public bool Move(string oldRemotePath, string newRemotePath)
        {
            try
            {
                Connect();
                // A rename on the server, so both paths are remote; the adapter deletes any
                // existing target before calling this.
                sftp.RenameFile(oldRemotePath, newRemotePath);
                Disconnect();
                return true;
            }
            catch (Exception ex)
            {
                _Logger.Error(ex, "SFTP文件移动失败");
                return false;
            }
        }
    }
}
