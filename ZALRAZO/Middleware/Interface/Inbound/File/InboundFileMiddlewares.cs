/*
 * Declares the stage contracts of the file-driven inbound flow: fetching files through an
 * IDownloadFileAdapter, reading their contents, validating each file and converting it to records,
 * adding data, getting a token, posting to the OpenApi, then backup, result upload and mail. The
 * parameters show the hand-off: GetFileContet yields a list of InboundFileContent, the per-file
 * stages take one of them, and the record list from DtoExchange reaches every stage after it.
 * Several interface names recur in ZALRAZO.Middleware.Interface.Inbound.Http, so importing both
 * namespaces in one file makes them ambiguous.
 */
using System.Collections.Generic;
using ZALRAZO.Common.Ftp;
using ZALRAZO.Extensions;
using ZALRAZO.Models;
using ZALRAZO.Models.Inbound.File;

namespace ZALRAZO.Middleware.Interface.Inbound.File
{
    /// <summary>
    /// 下载文件中间件
    /// </summary>
    public interface IDownLoadMiddleware
    {
        /// <summary>
        /// Returns only an ApiResultDtoStr, so no downloaded content is passed on in the result;
        /// GetFileContet gets its own adapter argument.
        /// </summary>
        ApiResultDtoStr DownFile(InboundFileRequest request, InboundFileConfig config, IDownloadFileAdapter ftpHelper, LoggerEx logger, params object[] args);
    }

    /// <summary>
    /// 获取文件内容中间件
    /// </summary>
    public interface IGetFileContentMiddleware
    {
        ApiResultDto<List<InboundFileContent>> GetFileContet(InboundFileRequest request, InboundFileConfig config, IDownloadFileAdapter ftpHelper, LoggerEx logger, params object[] args);
    }

    /// <summary>
    /// 文件校验中间件
    /// </summary>
    public interface IValidateFileMiddleware
    {
        /// <summary>
        /// Checks a single file's content and returns no records; DtoExchange takes that same kind
        /// of single file content.
        /// </summary>
        ApiResultDtoStr ValidateFile(InboundFileRequest request, InboundFileConfig config, InboundFileContent fileContent, LoggerEx logger, params object[] args);
    }

    /// <summary>
    /// 文件内容转Dto中间件
    /// </summary>
    public interface IDtoExchangeMiddleware
    {
        /// <summary>
        /// The first stage that produces the record list, which the enrichment, token and OpenApi
        /// stages take and return.
        /// </summary>
        ApiResultDto<List<object>> DtoExchange(InboundFileRequest request, InboundFileConfig config, InboundFileContent fileContent, LoggerEx logger, params object[] args);
    }

    /// <summary>
    /// 补充其他数据中间件
    /// </summary>
    public interface IExChangeOtherDataMiddleware
    {
        ApiResultDto<List<object>> ChangeOtherData(InboundFileRequest request, InboundFileConfig config, InboundFileContent fileContent, List<object> data, LoggerEx logger, params object[] args);
    }

    /// <summary>
    /// 获取Token中间件
    /// </summary>
    public interface IGetTokenMiddleware
    {
        ApiResultDto<List<object>> GetToken(InboundFileRequest request, InboundFileConfig config, List<object> data, LoggerEx logger, params object[] args);
    }

    /// <summary>
    /// 请求OpenApi中间件
    /// </summary>
    public interface IRequestOpenApiMiddleware
    {
        ApiResultDto<List<string>> RequestOpenApi(InboundFileRequest request, InboundFileConfig config, List<object> data, LoggerEx logger, params object[] args);
    }

    /// <summary>
    /// 备份文件中间件
    /// </summary>
    public interface IBakFileMiddleware
    {
        /// <summary>
        /// BakFile, UploadResult and SendEmail share one signature, receiving the earlier outcome
        /// as apiResult alongside the file content and records, so each can act on success and
        /// failure alike.
        /// </summary>
        ApiResultDtoStr BakFile(InboundFileRequest request, InboundFileConfig config, InboundFileContent fileContent, List<object> data, ApiResultDtoStr apiResult, LoggerEx logger, params object[] args);
    }

    /// <summary>
    /// 上传结果中间件
    /// </summary>
    public interface IUploadResultMiddleware
    {
        ApiResultDtoStr UploadResult(InboundFileRequest request, InboundFileConfig config, InboundFileContent fileContent, List<object> data, ApiResultDtoStr apiResult, LoggerEx logger, params object[] args);
    }

    /// <summary>
    /// 发送邮件中间件
    /// </summary>
    public interface ISendEmailMiddleware
    {
        ApiResultDtoStr SendEmail(InboundFileRequest request, InboundFileConfig config, InboundFileContent fileContent, List<object> data, ApiResultDtoStr apiResult, LoggerEx logger, params object[] args);
    }
}
