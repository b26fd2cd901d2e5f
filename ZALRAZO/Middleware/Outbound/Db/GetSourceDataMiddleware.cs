/*
 * Reads the rows to be sent from a single source database, config.SourceDb, using the first table
 * mapping in the configuration. The rows are returned under the one key "SourceData", so later
 * steps see the same dictionary shape as the per-warehouse reader. An empty read is reported as a
 * failure rather than an empty success, and any exception becomes a failure result.
 */
namespace ZALRAZO.Middleware.Outbound.Db
{
    using ZALRAZO.Common;
    using ZALRAZO.Extensions;
    using ZALRAZO.Middleware.Interface.Outbound.Db;
    using ZALRAZO.Models;
    using ZALRAZO.Models.Outbound;
    using ZALRAZO.Models.Outbound.Db;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// 获取源数据中间件
    /// </summary>
    public class GetSourceDataMiddleware : IGetSourceDataMiddleware
    {
        public ApiResultDto<Dictionary<string, List<OutboundSqlResultDb>>> GetSourceData(OutboundDbRequest request, OutboundDbConfig config, System.Data.DataSet dsPrepare, LoggerEx logger, params object[] args)
        {
            try
            {
                logger.Info($"开始执行{nameof(WmsGetSourceDataMiddleware)}中间件");

                if (request == null)
                {
                    throw new ArgumentNullException("验证请求失败:参数不能为空!");
                }

                // The global Db setting must be present even though this method reads from
                // config.SourceDb; the throw lands in the catch below and becomes a failure
                // result.
                if (AppSettingUtility.Instance.Db == null || AppSettingUtility.Instance.Db.DbType == null)
                {
                    throw new ArgumentException("配置中的Db相关不正确!");
                }
                var dicResult = new Dictionary<string, List<OutboundSqlResultDb>>();

                // Only the first entry of DicTables is used; an empty DicTables makes First throw,
                // which also ends as a failure result.
                var mapping = config.Mapping.DicTables.First().Value;
                var res = OutboundHelper.GetDbData(request, config, config.SourceDb, mapping, logger);
                if (res.IsEmpty())
                {
                    logger.Info("没有要回馈的数据,跳过!");
                    return ApiResultDto<Dictionary<string, List<OutboundSqlResultDb>>>.CreateFailResult("没有要回馈的数据,跳过!");
                }

                logger.Info($"共有{res.Count}条数据需要处理!");
                dicResult.Add("SourceData", res);
                return ApiResultDto<Dictionary<string, List<OutboundSqlResultDb>>>.CreateSuccessResult(dicResult, "");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Sql2RequestData时发生异常!");
                return ApiResultDto<Dictionary<string, List<OutboundSqlResultDb>>>.CreateFailResult(ex);
            }
            finally
            {
                logger.Info($"结束执行{nameof(WmsGetSourceDataMiddleware)}中间件");
            }
        }
    }
}
