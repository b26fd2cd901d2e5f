/*
 * Utilities for runtime-relative paths, per-tenant config folders, environment-specific file
 * variants, file-lock checks, recursive file listing and zipping a folder with retention of older
 * archives. Every method is static and keeps no state. Paths are built from
 * AppDomain.CurrentDomain.BaseDirectory and the ASPNETCORE_ENVIRONMENT or DOTNET_ENVIRONMENT
 * variables. Missing inputs give empty results instead of exceptions, and ZipDir reports every
 * failure through its ApiResultDto instead of throwing.
 */
using ZALRAZO.Extensions;
using ZALRAZO.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace ZALRAZO.Common
{
    /// <summary>
    /// 文件、目录辅助类
    /// </summary>
    public static class FileHelper
    {
        /// <summary>
        /// 以程序运行目录为基础组合路径;某段为绝对路径时从该段开始
        /// </summary>
        /// <param name="paths"></param>
        /// <returns></returns>
        public static string CombineRuntimePath(params string[] paths)
        {
            // The base directory always comes first. Path.Combine starts over at any rooted
            // segment, and it throws on null, which is why null and empty segments are filtered
            // out. Example: ("Config","t1","a.xml") gives BaseDirectory/Config/t1/a.xml, while
            // ("Config","/data/x.xml") gives /data/x.xml on Unix.
            var parts = new List<string> { AppDomain.CurrentDomain.BaseDirectory };
            parts.AddRange(paths.Where(p => !string.IsNullOrEmpty(p)));
            return Path.Combine(parts.ToArray());
        }

        /// <summary>
        /// 将 a/b/c.xml 或 a\b\c.xml 形式的相对路径转换为当前系统的相对路径(去掉开头的分隔符)
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string GetRuntimeDirectory(string path)
        {
            // Null, empty and whitespace-only input all give an empty string.
            if (path.IsEmptyTrim())
            {
                return string.Empty;
            }
            // Both separator kinds are unified before trimming, so either kind at the start is
            // removed. Example on Linux: "\a/b\c.xml" becomes "a/b/c.xml". Only leading separators
            // are trimmed.
            return path.Trim()
                .Replace('\\', Path.DirectorySeparatorChar)
                .Replace('/', Path.DirectorySeparatorChar)
                .TrimStart(Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// 获取Config下所有租户的配置文件夹(完整路径),文件夹名即TTID
        /// </summary>
        /// <returns></returns>
        public static List<string> GetTTIDCofnig()
        {
            // Each subfolder of Config is one tenant. A missing Config folder gives an empty list,
            // not an exception.
            string configDir = CombineRuntimePath("Config");
            if (!Directory.Exists(configDir))
            {
                return new List<string>();
            }
            // Directory.GetDirectories does not promise an order, so sorting makes tenant
            // processing order stable, ignoring case.
            return Directory.GetDirectories(configDir).OrderBy(d => d, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// 按当前环境(ASPNETCORE_ENVIRONMENT)取文件:a.xml 在有 a.{环境}.xml 时返回后者,否则返回原路径
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static string GetFileByEnv(string filePath)
        {
            // ASPNETCORE_ENVIRONMENT wins, and DOTNET_ENVIRONMENT is read only when the first is
            // blank.
            string env = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
            if (env.IsEmptyTrim())
            {
                env = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT");
            }
            // With no environment name, or a blank path, the input is returned unchanged.
            if (filePath.IsEmptyTrim() || env.IsEmptyTrim())
            {
                return filePath;
            }
            // The environment name is trimmed and inserted before the extension. Example:
            // "Config/t1/a.xml" with env " Staging " gives "Config/t1/a.Staging.xml".
            // GetDirectoryName can return null for a root path, hence the empty-string fallback.
            string envFile = Path.Combine(Path.GetDirectoryName(filePath) ?? string.Empty,
                $"{Path.GetFileNameWithoutExtension(filePath)}.{env.Trim()}{Path.GetExtension(filePath)}");
            return File.Exists(envFile) ? envFile : filePath;
        }

        /// <summary>
        /// 文件是否正被其他程序占用(文件不存在时返回false)
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static bool IsFileOnUsed(string filePath)
        {
            // A missing file counts as not in use.
            if (!File.Exists(filePath))
            {
                return false;
            }
            try
            {
                // FileShare.None makes the open fail while any other handle is open on the file.
                // The handle is released at once, so the probe leaves no lock behind.
                using (new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                }
                return false;
            }
            catch (IOException)
            {
                // Only IOException is treated as "in use". Any other exception from the open
                // reaches the caller.
                return true;
            }
        }

        /// <summary>
        /// 获取目录及所有子目录下的文件(完整路径),目录不存在时返回空列表
        /// </summary>
        /// <param name="dir"></param>
        /// <returns></returns>
        public static List<string> GetDeepFileList(string dir)
        {
            // Null, blank or missing directories give an empty list.
            if (dir.IsEmptyTrim() || !Directory.Exists(dir))
            {
                return new List<string>();
            }
            // Returns full paths from every subdirectory, in no guaranteed order.
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).ToList();
        }

        /// <summary>
        /// 将目录压缩为zip文件
        /// </summary>
        /// <param name="srcDir">要压缩的目录</param>
        /// <param name="outDir">zip输出目录</param>
        /// <param name="zipName">zip文件名</param>
        /// <param name="isDeleteSrcDir">压缩成功后是否删除源目录</param>
        /// <param name="keepZipCount">输出目录最多保留的zip个数(按时间保留最新的),小于1时不清理</param>
        /// <returns>生成的zip文件</returns>
        public static ApiResultDto<FileInfo> ZipDir(string srcDir, string outDir, string zipName, bool isDeleteSrcDir, int keepZipCount)
        {
            // Every exception below is turned into a fail result carrying GetExMsg, so callers
            // only need to check the returned DTO.
            try
            {
                if (srcDir.IsEmptyTrim() || !Directory.Exists(srcDir))
                {
                    return ApiResultDto<FileInfo>.CreateFailResult($"压缩的文件夹:{srcDir}不存在!");
                }
                if (zipName.IsEmptyTrim())
                {
                    return ApiResultDto<FileInfo>.CreateFailResult("压缩文件名不能为空!");
                }
                // ".zip" is appended unless already present, ignoring case. Example: "backup"
                // becomes "backup.zip", and "a.ZIP" stays as it is.
                if (!zipName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    zipName += ".zip";
                }
                // Creates the output folder when missing, and does nothing when it exists.
                Directory.CreateDirectory(outDir);
                string zipPath = Path.Combine(outDir, zipName);
                // ZipFile.CreateFromDirectory throws when the target exists, so a zip with the
                // same name is replaced.
                if (File.Exists(zipPath))
                {
                    File.Delete(zipPath);
                }
                // includeBaseDirectory false stores entries relative to srcDir, with no top-level
                // folder inside the archive.
                ZipFile.CreateFromDirectory(srcDir, zipPath, CompressionLevel.Optimal, false);
                if (isDeleteSrcDir)
                {
                    // The source is deleted only after the archive was written, so a zip failure
                    // leaves the source in place.
                    Directory.Delete(srcDir, true);
                }
                if (keepZipCount > 0)
                {
                    // The new zip is excluded by full path, and the others are sorted newest
                    // first. Skipping keepZipCount-1 of them keeps keepZipCount archives in total.
                    // Example: keepZipCount 3 with 5 older zips keeps the 2 newest plus the new
                    // one and deletes 3; keepZipCount 1 deletes every other zip.
                    var oldZips = new DirectoryInfo(outDir).GetFiles("*.zip")
                        .Where(f => !f.FullName.Equals(Path.GetFullPath(zipPath), StringComparison.OrdinalIgnoreCase))
                        .OrderByDescending(f => f.LastWriteTime)
                        .Skip(keepZipCount - 1);
                    foreach (var oldZip in oldZips)
                    {
                        oldZip.Delete();
                    }
                }
                return ApiResultDto<FileInfo>.CreateSuccessResult(new FileInfo(zipPath), $"压缩文件夹{srcDir}成功");
            }
            catch (Exception ex)
            {
                return ApiResultDto<FileInfo>.CreateFailResult($"压缩文件夹{srcDir}时发生错误:{ex.GetExMsg()}");
            }
        }
    }
}
