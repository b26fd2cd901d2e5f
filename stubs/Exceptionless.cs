// Stand-in for the Exceptionless client library (namespace Exceptionless), written from this
// project's callers (ZALRAZO/Controllers/Common/ApplicationBuilderExtension.cs); only the
// members those callers use. It only records the storage folder and creates it.
using System;
using System.IO;

namespace Exceptionless
{
    /// <summary>
    /// Exceptionless客户端
    /// </summary>
    public class ExceptionlessClient
    {
        /// <summary>
        /// 默认的共享客户端
        /// </summary>
        public static ExceptionlessClient Default { get; } = new ExceptionlessClient();

        /// <summary>
        /// 客户端配置
        /// </summary>
        public ExceptionlessConfiguration Configuration { get; } = new ExceptionlessConfiguration();
    }

    /// <summary>
    /// Exceptionless客户端配置
    /// </summary>
    public class ExceptionlessConfiguration
    {
        /// <summary>
        /// 本地存储的文件夹(绝对路径), 未设置时为 null
        /// </summary>
        public string StorageFolder { get; private set; }

        /// <summary>
        /// 使用文件夹存储; 相对路径基于程序目录, 文件夹不存在时创建
        /// </summary>
        public void UseFolderStorage(string folder)
        {
            string path = Path.IsPathRooted(folder) ? folder : Path.Combine(AppContext.BaseDirectory, folder);
            Directory.CreateDirectory(path);
            StorageFolder = path;
        }
    }
}
