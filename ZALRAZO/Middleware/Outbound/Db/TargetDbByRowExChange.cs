/*
 * Redirects every source row to its own warehouse database: for each row it reads the warehouse id
 * from the mapped column and replaces the row's target connection string with the one built from
 * the global Db setting, config.TTID and that id. The dictionary is changed in place and returned
 * as the success result.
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
    
    public class TargetDbByRowExChange : IExChangeDbDataMiddleware
    {
        public ApiResultDto<Dictionary<string, List<OutboundSqlResultDb>>> ChangeDbData(OutboundDbRequest request, OutboundDbConfig config, Dictionary<string, List<OutboundSqlResultDb>> dicData, LoggerEx logger, params object[] args)
        {
            try
            {
                logger.Info($"开始执行{nameof(TargetDbByRowExChange)}中间件");

                if (dicData.IsEmpty())
                {
                    return ApiResultDto<Dictionary<string, List<OutboundSqlResultDb>>>.CreateFailResult("配置的数据源为空");
                }

                foreach (var kv in dicData)
                {
                    foreach (var data in kv.Value)
                    {
                        // The column name comes from each row's own MappingTable, so different
                        // tables may hold the warehouse id in different columns.
                        string whId = data.DrData.GetStringValue(data.MappingTable.WhColumnName);
                        // The Db object is modified, not replaced; if a row throws, the loop stops
                        // and rows already visited keep their new connection strings.
                        data.Db.ConnectionString = DbHelper.GetWhDbConnection(AppSettingUtility.Instance.Db, config.TTID, whId).ConnectionString;
                    }
                }

                return ApiResultDto<Dictionary<string, List<OutboundSqlResultDb>>>.CreateSuccessResult(dicData, "");
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"执行{nameof(TargetDbByRowExChange)}时发生异常!");
                return ApiResultDto<Dictionary<string, List<OutboundSqlResultDb>>>.CreateFailResult(ex);
            }
            finally
            {
                logger.Info($"结束执行{nameof(TargetDbByRowExChange)}中间件");
            }
        }
    }
}
