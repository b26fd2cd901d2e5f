/*
 * Reads a warehouse list from the application database, taking the comma-separated warehouses in
 * the request when given and the configured WhsOrDomains otherwise. Each warehouse row runs OneWh
 * on its own task. OneWh builds a connection from the row and the config's TTID, reads the
 * outbound rows through the first table mapping, builds XML or JSON payloads, stamps their read
 * start time and adds them under a lock to the shared result. A failure inside one warehouse is
 * logged and skipped, while validation, lookup and timeout failures become a fail result.
 */
using ZALRAZO.Common;
using ZALRAZO.Middleware.Interface.Outbound.Http;
using ZALRAZO.Models;
using ZALRAZO.Models.Enums;
using ZALRAZO.Models.Outbound.Http;
using ZALRAZO.Extensions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace ZALRAZO.Middleware.Outbound.Http
{
    /// <summary>
    /// Builds payloads for every warehouse in parallel, one task per warehouse, keyed by warehouse
    /// id.
    /// </summary>
    public class WmsSql2RequestDataMiddleware : IGetRequestDataMiddleware
    {
        public ApiResultDto<Dictionary<string, List<ZALRAZO.Models.Outbound.OutboundSqlResultHttp>>> GetRequestData(OutboundHttpRequest request, OutboundHttpConfig config, DataSet dsPrepare, LoggerEx logger, params object[] args)
        {
            try
            {
                logger.Info("开始执行WmsSql2RequestData中间件");

                //参数验证
                if (request == null)
                {
                    throw new ArgumentNullException("验证请求失败:参数不能为空!");
                }
                if (config?.OutboundMapping?.WhsOrDomains == null)
                {
                    throw new ArgumentNullException("配置不能为空!");
                }
                // Only a null DbType is rejected here; a blank one passes, unlike the
                // middle-database step's blank check.
                if (ZALRAZO.Models.AppSettingUtility.Instance.Db == null || ZALRAZO.Models.AppSettingUtility.Instance.Db.DbType == null)
                {
                    throw new ArgumentException("配置中的Db相关不正确!");
                }

                //获取仓库列表
                var tableWh = DbHelper.GetWhs(ZALRAZO.Models.AppSettingUtility.Instance.Db, request.TTID, request.Whs.IsNotEmptyTrim() ? request.Whs.Split(',') : config.OutboundMapping.WhsOrDomains.ToArray());

                //循环仓库获取数据
                var result = new Dictionary<string, List<ZALRAZO.Models.Outbound.OutboundSqlResultHttp>>();

                // A lookup with zero rows starts no tasks, so the call succeeds with an empty
                // dictionary.
                logger.Info($"开始循环仓库,共有{tableWh.Rows.Count}个仓库需要处理!");

                List<Task> taskLi = new List<Task>();
                // Each iteration captures its own drWh, so every task works on a distinct
                // warehouse row.
                foreach (DataRow drWh in tableWh.Rows)
                {
                    // All tasks write into the same result dictionary, which is why OneWh locks it
                    // before adding.
                    taskLi.Add(Task.Run(() =>
                    {
                        OneWh(request, result, drWh, config, logger);
                    }));
                }

                // Waits at most two hours; a warehouse still running then fails the call.
                if (!Task.WaitAll(taskLi.ToArray(), TimeSpan.FromHours(2)))
                {
                    throw new TimeoutException("循环仓库获取数据超时!");
                }

                return ApiResultDto<Dictionary<string, List<ZALRAZO.Models.Outbound.OutboundSqlResultHttp>>>.CreateSuccessResult(result);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Sql2RequestData时发生异常!");
                // Any exception caught here, including the timeout, is returned as a fail result
                // rather than rethrown.
                return ApiResultDto<Dictionary<string, List<ZALRAZO.Models.Outbound.OutboundSqlResultHttp>>>.CreateFailResult(ex);
            }
            finally
            {
                logger.Info("结束执行WmsSql2RequestData中间件");
            }

        }

        /// <summary>
        /// Sql数据构造xml或Json数据
        /// </summary>
        /// <param name="request"></param>
        /// <param name="dicResult"></param>
        /// <param name="config"></param>
        /// <param name="logger"></param>
        private static void OneWh(OutboundHttpRequest request, Dictionary<string, List<ZALRAZO.Models.Outbound.OutboundSqlResultHttp>> dicResult, DataRow drWh, OutboundHttpConfig config, LoggerEx logger)
        {
            // WH_ID is read outside the try, so an exception here faults the task and WaitAll
            // rethrows it as an AggregateException, failing the whole call.
            string whId = drWh.GetStringValue("WH_ID");
            try
            {
                logger.Info($"开始处理仓库{whId}");

                //连接数据库
                DbDto dbWh = DbHelper.GetWhDbDto(drWh, config.TTID);

                // Throwing here lands in this method's catch, so only this warehouse is skipped
                // and the others carry on.
                if (dbWh == null)
                {
                    throw new Exception($"仓库{whId}根据WH_CONFIG构建数据库连接时失败!");
                }

                //记录开始时间
                var dateBegin = DateTime.Now;

                //获取表配置
                var outboundTable = config.OutboundMapping.DicTables.First().Value;

                //获取要传出的数据
                var dataTable = ZALRAZO.Common.OutboundHelper.GetOutboundData(request, outboundTable, dbWh, logger);

                // An empty read returns early, but the finally block still logs the end of this
                // warehouse.
                if (dataTable.IsEmpty())
                {
                    logger.Info($"仓库{whId}没有要回馈的数据,跳过!");
                    return;
                }
                //处理日志
                logger.Info($"仓库{whId}共有{dataTable.Rows.Count}条数据需要处理!");

                List<ZALRAZO.Models.Outbound.OutboundSqlResultHttp> outboundDataList = new List<ZALRAZO.Models.Outbound.OutboundSqlResultHttp>();

                // As in the single-database steps, any content type other than the two XML kinds
                // is built as JSON.
                switch (config.ContentType)
                {
                    case ContentTypeEnum.XmlApplication:
                    case ContentTypeEnum.XMLwithCDATA:
                        ZALRAZO.Common.OutboundHelper.CreateXmlString(request, dbWh, config.OutboundMapping, outboundDataList, outboundTable, dataTable, logger);
                        break;
                    case ContentTypeEnum.Json:
                    case ContentTypeEnum.B2bJson:
                    default:
                        ZALRAZO.Common.OutboundHelper.CreateJsonString(request, dbWh, config.OutboundMapping, outboundDataList, outboundTable, dataTable, logger);
                        break;
                }

                // Only warehouses that produced payloads get an entry, so the result may be empty
                // or partial.
                if (!outboundDataList.IsEmpty())
                {
                    outboundDataList.Each(d =>
                    {
                        d.ReadDataBeginTime = dateBegin;
                    });
                    lock (dicResult)
                    {
                        // A duplicate WH_ID would throw here, but the exception is swallowed by
                        // the catch below and logs only.
                        dicResult.Add(whId, outboundDataList);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, so the caller sees a success result that simply lacks
                // this warehouse's key.
                logger.Error(ex, $"仓库{whId}在执行Sql2Request是发生异常");
            }
            finally
            {
                logger.Info($"结束处理仓库{whId}");
            }
        }

    }
}
