/*
 * Exposes three GET endpoints that fetch configuration from the Consul address in
 * AppSettingUtility: one key, all keys, or a packaged file returned as a zip download. Each action
 * builds a new Uri from the configured address, so a malformed setting throws when the request
 * arrives.
 */
using System;
using System.IO;
using Microsoft.AspNetCore.Mvc;
using ZALRAZO.Common;
using ZALRAZO.Extensions;
using ZALRAZO.Models;
using NLog;

namespace ZALRAZO.Controllers
{
    /// <summary>
    /// Api相关控制器
    /// </summary>
    public class ApiController : ControllerBase
    {
        private readonly LogFactory _LogFactory;
        public ApiController(LogFactory loggerFactory)
        {
            this._LogFactory = loggerFactory;
        }

        /// <summary>
        /// 更新key
        /// </summary>
        [Route("Api/UpdateKey")]
        [HttpGet]
        public ApiResultDtoStr UpdateKey(string key)
        {
            // The key query parameter is passed straight to ConsulHelper, which reads it and saves
            // it locally. Its result object becomes the response body.
            return ConsulHelper.GetKVAndSaveKV2Local(new Uri(AppSettingUtility.Instance.Urls.ConsulUrl), key);
        }

        /// <summary>
        /// 全部同步(注册)
        /// </summary>
        [Route("Api/UpdateAllKey")]
        [HttpGet]
        public ApiResultDto<System.Collections.Generic.List<ApiResultDtoStr>> UpdateAllKey()
        {
            // The empty string is passed as-is. The per-key results come back wrapped in a single
            // result.
            return ConsulHelper.GetAllAndSave(new Uri(AppSettingUtility.Instance.Urls.ConsulUrl), "");
        }


        /// <summary>
        /// 获取文件打包地址
        /// </summary>
        [Route("Api/GetDowloadFile")]
        [HttpGet]
        public FileStreamResult GetDowloadFile()
        {
            try
            {
                var downloadResult = ConsulHelper.GetDowloadFile(new Uri(AppSettingUtility.Instance.Urls.ConsulUrl));
                if (!downloadResult.Success)
                    return null;

                // FileShare.Read lets other readers open the same file meanwhile. The stream is
                // not disposed here because FileStreamResult writes and closes it.
                FileStream fileStream = new FileStream(downloadResult.Result.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
                return new FileStreamResult(fileStream, "application/x-zip-compressed") { FileDownloadName = downloadResult.Result.Name };
            }
            catch
            {
                // Any failure, including a missing file, returns null instead of an error body.
                return null;
            }
        }
    }
}
