/*
 * Declares the stages of the outbound database flow: Prepare returns a DataSet, GetSourceData
 * turns it into lists of OutboundSqlResultDb keyed by string, ChangeDbData maps that dictionary to
 * one of the same shape, and the remaining stages work on one record at a time. For each record
 * the signatures chain a target existence check, an insert or an update, and a source-flag update
 * that receives the insert or update outcome.
 */
using System.Collections.Generic;
using System.Data;
using ZALRAZO.Extensions;
using ZALRAZO.Models;
using ZALRAZO.Models.Outbound;
using ZALRAZO.Models.Outbound.Db;

namespace ZALRAZO.Middleware.Interface.Outbound.Db
{
    /// <summary>
    /// 准备数据中间件
    /// </summary>
    public interface IPrepareDbMiddleware
    {
        ApiResultDto<DataSet> Prepare(OutboundDbRequest request, OutboundDbConfig config, LoggerEx logger, params object[] args);
    }

    /// <summary>
    /// 获取源数据中间件
    /// </summary>
    public interface IGetSourceDataMiddleware
    {
        /// <summary>
        /// dsPrepare is the DataSet that Prepare returned.
        /// </summary>
        ApiResultDto<Dictionary<string, List<OutboundSqlResultDb>>> GetSourceData(OutboundDbRequest request, OutboundDbConfig config, DataSet dsPrepare, LoggerEx logger, params object[] args);
    }

    /// <summary>
    /// 转换数据中间件
    /// </summary>
    public interface IExChangeDbDataMiddleware
    {
        ApiResultDto<Dictionary<string, List<OutboundSqlResultDb>>> ChangeDbData(OutboundDbRequest request, OutboundDbConfig config, Dictionary<string, List<OutboundSqlResultDb>> dicData, LoggerEx logger, params object[] args);
    }

    /// <summary>
    /// 检查目标是否存在中间件
    /// </summary>
    public interface ICheckTargetExistsMiddleware
    {
        /// <summary>
        /// The bool is this stage's only output; InsertTarget and UpdateTarget return the
        /// ApiResultDtoStr that UpdateSourceFlag takes as resInsertOrUpdate.
        /// </summary>
        ApiResultDto<bool> CheckTargetExists(OutboundDbRequest request, OutboundDbConfig config, OutboundSqlResultDb data, LoggerEx logger, params object[] args);
    }

    /// <summary>
    /// 插入目标中间件
    /// </summary>
    public interface IInsertTargetMiddleware
    {
        ApiResultDtoStr InsertTarget(OutboundDbRequest request, OutboundDbConfig config, OutboundSqlResultDb data, LoggerEx logger, params object[] args);
    }

    /// <summary>
    /// 更新目标中间件
    /// </summary>
    public interface IUpdateTargetMiddleware
    {
        ApiResultDtoStr UpdateTarget(OutboundDbRequest request, OutboundDbConfig config, OutboundSqlResultDb data, LoggerEx logger, params object[] args);
    }

    /// <summary>
    /// 更新源标识中间件
    /// </summary>
    public interface IUpdateSourceFlagMiddleware
    {
        /// <summary>
        /// Receives the insert or update outcome, so the source flag can reflect whether writing to
        /// the target succeeded.
        /// </summary>
        ApiResultDtoStr UpdateSourceFlag(OutboundDbRequest request, OutboundDbConfig config, ApiResultDtoStr resInsertOrUpdate, OutboundSqlResultDb data, LoggerEx logger, params object[] args);
    }
}
