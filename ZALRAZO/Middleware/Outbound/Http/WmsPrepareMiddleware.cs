/*
 * Loads the warehouse rows for the request from the role-management database. The query selects
 * WH_CONFIG rows for the request's TTID and narrows them by the warehouses in the mapping and,
 * when given, by the comma-separated Whs of the request. Both filters apply together, so only
 * warehouses in both lists are returned. An empty result is treated as an error.
 */
using ZALRAZO.Middleware.Interface.Outbound.Http;
using System;
using System.Data;
using ZALRAZO.Common;
using ZALRAZO.Extensions;
using ZALRAZO.Models.Outbound;
using ZALRAZO.Models;
using ZALRAZO.Models.Outbound.Http;

namespace ZALRAZO.Middleware.Outbound.Http
{
    public class WmsPrepareMiddleware : IPrepareMiddleware
    {
        public ApiResultDto<DataSet> Prepare(OutboundHttpRequest request, OutboundHttpConfig config, LoggerEx logger, params object[] args)
        {
            try
            {
                logger.Info("开始执行WmsPrepare中间件");
                if (request == null)
                {
                    throw new ArgumentNullException("验证请求失败:参数不能为空!");
                }
                // A null WhsOrDomains is rejected, but an empty one is accepted and simply leaves
                // out the mapping filter.
                if (config?.OutboundMapping?.WhsOrDomains == null)
                {
                    throw new ArgumentNullException("配置不能为空!");
                }
                if (AppSettingUtility.Instance.Db == null || AppSettingUtility.Instance.Db.DbType == null || AppSettingUtility.Instance.Db.RoleManageConnectionString.IsEmptyTrim())
                {
                    throw new ArgumentNullException("配置中的Db相关不正确!");
                }
                var db = DbHelper.GetRoleManageDbConn(AppSettingUtility.Instance.Db);
                if (db == null)
                {
                    throw new Exception("初始化RoleManage数据连接失败!");
                }
                // The table name is resolved for the configured database type, and the TTID is
                // inlined with single quotes doubled.
                var sql = $"SELECT * FROM  {DbHelper.GetTableName(AppSettingUtility.Instance.Db.DbType, "WH_CONFIG")} W WHERE  W.TTID='{request.TTID?.Replace("'", "''")}'";
                if (config.OutboundMapping.WhsOrDomains.IsNotEmpty())
                {
                    sql += $" AND W.WH_ID IN ({config.OutboundMapping.WhsOrDomains.ToSqlStrIn()})";
                }
                // For Whs "A,B", the two values are passed to ToSqlStrIn to build a second WH_ID
                // IN filter.
                if (request.Whs.IsNotEmptyTrim())
                {
                    sql += $" AND W.WH_ID IN ({request.Whs.Split(',').ToSqlStrIn()})";
                }
                var dataSet = db.GetDataSetData(sql);
                // No matching rows counts as a failure, so callers never receive an empty DataSet
                // as success.
                if (dataSet.IsEmpty())
                {
                    throw new Exception("从RoleManage获取仓库信息失败!");
                }
                return ApiResultDto<DataSet>.CreateSuccessResult(dataSet);

            }
            catch (Exception ex)
            {

                logger.Error(ex, "从RoleManage获取仓库信息失败");
                return ApiResultDto<DataSet>.CreateFailResult(ex);
            }
            finally
            {
                logger.Info("结束执行WmsPrepare中间件");
            }
        }
    }
}
