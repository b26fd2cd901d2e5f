/*
 * Serves a fixed welcome text at the root path and build information at v and version, and both
 * accept GET and POST. The version lookup tries three sources in order: a build_Version.txt beside
 * the binaries, then the last write time of the main DLL, then a fixed not-found message.
 */
using System;
using System.IO;
using Microsoft.AspNetCore.Mvc;
using ZALRAZO.Extensions;

namespace ZALRAZO.Controllers
{

    /// <summary>
    /// 欢迎页控制器
    /// </summary>
    public class HelloController : ControllerBase
    {

        /// <summary>
        /// 欢迎提示
        /// </summary>
        [Route("")]
        [HttpGet]
        [HttpPost]
        public IActionResult Hello()
        {
            return new ContentResult()
            {
                StatusCode = 200,
                Content = @"欢迎使用接口平台(ZALRAZO)!"
            };
        }



        /// <summary>
        /// 版本信息
        /// </summary>
        [Route("v")]
        [Route("version")]
        [HttpGet]
        [HttpPost]
        public IActionResult GetVersion()
        {
            try
            {
                // BaseDirectory is the application's binary folder, so the file must be deployed
                // next to the assemblies and not in the working directory.
                string versionFilePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "build_Version.txt");
                //构建版本日期文件存在
                if (System.IO.File.Exists(versionFilePath))
                {
                    // The file's full text is returned unchanged, including any trailing newline.
                    string version = System.IO.File.ReadAllText(versionFilePath);
                    return new ContentResult()
                    {
                        StatusCode = 200,
                        Content = version
                    };
                }

                // As a fallback, a DLL named after AppDomain.FriendlyName in the same folder is
                // checked. Its last write time, formatted by ToFullString, stands in for the
                // version.
                FileInfo f = new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.FriendlyName + ".dll"));
                if (f.Exists)
                {
                    return new ContentResult()
                    {
                        StatusCode = 200,
                        Content = f.LastWriteTime.ToFullString()
                    };
                }

                return new ContentResult()
                {
                    StatusCode = 200,
                    Content = "未查询到版本信息."
                };
            }
            catch (Exception ex)
            {
                // Errors also come back in the body with status 200, so callers must read the
                // content to tell a failure from a version.
                return new ContentResult()
                {
                    StatusCode = 200,
                    Content = ex.GetExMsg()
                };
            }
        }



    }
}
