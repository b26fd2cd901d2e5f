/*
 * Reads the rows to be sent from many warehouse databases in parallel and gathers them into one
 * dictionary keyed by warehouse id. The warehouse list comes from DbHelper.GetWhs, filtered by the
 * request's comma-separated Whs or, when that is blank, by the configured WhsOrDomains. Each
 * warehouse runs OneWh on its own task, which builds that warehouse's connection, reads with the
 * first table mapping and adds any non-empty result under a lock. Per-warehouse errors are logged
 * and swallowed, so a failing warehouse only drops out of the result.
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
    using System.Data;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// 获取源数据中间件
    /// </summary>
    public class WmsGetSourceDataMiddleware : IGetSourceDataMiddleware
    {
        public ApiResultDto<Dictionary<string, List<OutboundSqlResultDb>>> GetSourceData(OutboundDbRequest request, OutboundDbConfig config, System.Data.DataSet dsPrepare, LoggerEx logger, params object[] args)
        {
            Dictionary<string, List<OutboundSqlResultDb>> dicResult;

            try
            {
                logger.Info($"开始执行{nameof(WmsGetSourceDataMiddleware)}中间件");

                if (request == null)
                {
                    throw new ArgumentNullException("验证请求失败:参数不能为空!");
                }

                if (AppSettingUtility.Instance.Db == null || AppSettingUtility.Instance.Db.DbType == null)
                {
                    throw new ArgumentException("配置中的Db相关不正确!");
                }

                // For example Whs "W1,W2" gives the array W1 and W2; a null WhsOrDomains is passed
                // on as null.
                var dtWh = DbHelper.GetWhs(AppSettingUtility.Instance.Db, request.TTID, request.Whs.IsNotEmptyTrim() ? request.Whs.Split(',') : config.Mapping.WhsOrDomains?.ToArray());

                dicResult = new Dictionary<string, List<OutboundSqlResultDb>>();

                logger.Info($"开始循环仓库,共有{dtWh.Rows.Count}个仓库需要处理!");
                List<Task> tasks = new List<Task>();

                foreach (DataRow drWh in dtWh.Rows)
                {
                    tasks.Add(Task.Run(()=> OneWh(request, dicResult, drWh, config, logger)));
                    
                }

                // The wait is capped at two hours and its outcome is not checked, so a timeout
                // still leads to a success result holding only the warehouses that had finished.
                Task.WaitAll(tasks.ToArray(), TimeSpan.FromHours(2));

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

        private void OneWh(OutboundDbRequest request, Dictionary<string, List<OutboundSqlResultDb>> dicResult, DataRow drWh, OutboundDbConfig config, LoggerEx logger)
        {
            var whId = drWh.GetStringValue("WH_ID");
            try
            {
                logger.Info("开始处理仓库" + whId);

                // A null connection description is turned into an exception so it is logged like
                // any other warehouse failure.
                var db = DbHelper.GetWhDbDto(drWh, config.TTID);
                if (db == null)
                {
                    throw new Exception("仓库" + whId + "根据WH_CONFIG构建数据库连接时失败!");
                }

                var mapping = config.Mapping.DicTables.First().Value;
                var res = OutboundHelper.GetDbData(request, config, db, mapping, logger);
                if (res.IsEmpty())
                {
                    logger.Info("仓库" + whId + "没有要回馈的数据,跳过!");
                    return;
                }
                else
                {
                    logger.Info($"仓库{whId}共有{res.Count}条数据需要处理!");
                    // Tasks run concurrently and Dictionary is not thread-safe, so every Add takes
                    // the lock on the shared dictionary; a repeated warehouse id makes Add throw,
                    // which the catch logs.
                    lock (dicResult)
                    {
                        dicResult.Add(whId, res);
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "仓库" + whId + "在执行Sql2Request是发生异常");
                return ;
            }
            finally
            {
                logger.Info("结束处理仓库" + whId);
            }
        }
    }
}
