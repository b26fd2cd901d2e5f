/*
 * Writes one source row into the target database as an UPDATE built from the row's table mapping,
 * mirroring the insert step but with GetUpdateSql. The row's Db description supplies both the
 * connection and the IsOracle dialect flag. Missing data or connection, an empty generated
 * statement and any exception are all reported as failure results.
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

    public class UpdateTargetMiddleware : IUpdateTargetMiddleware
    {
        public ApiResultDtoStr UpdateTarget(OutboundDbRequest request, OutboundDbConfig config, OutboundSqlResultDb data, LoggerEx logger, params object[] args)
        {
            string sql = string.Empty;
            try
            {
                logger.Info($"开始执行{nameof(UpdateTargetMiddleware)}中间件");

                if (data == null || data.DrData.IsEmpty() || data.DrData.IsEmpty())
                {
                    return ApiResultDtoStr.CreateFailResult("数据为空!");
                }

                if (data.Db == null)
                {
                    return ApiResultDtoStr.CreateFailResult("数据库连接不能为Null!");
                }

                var connection = DbHelper.GetDbConnection(data.Db);
                if (connection == null)
                {
                    return ApiResultDtoStr.CreateFailResult("数据库连接不能为Null!");
                }

                var mapping = data.MappingTable;
                sql = OutboundHelper.GetUpdateSql(mapping, data.DrData, data.Db.IsOracle);
                // An empty statement means nothing could be built for this row; the message
                // carries the table name and RowIndex.
                if (sql.IsEmpty())
                {
                    logger.Info($"表{mapping.TableName}第{data.RowIndex}行数据为空,跳过本行,自动下一行.");
                    return ApiResultDtoStr.CreateFailResult($"表{mapping.TableName}第{data.RowIndex}行数据为空,跳过本行,自动下一行.");
                }

                connection.ExecSql(sql);
                return ApiResultDtoStr.CreateSuccessResult("UpdateTarget成功");
            }
            catch (Exception ex)
            {
                // The statement built above is logged with the error; it is still empty if the
                // failure came before it was built.
                logger.Error(ex, $"UpdateTarget时发生错误,sql是:" + sql);
                return ApiResultDtoStr.CreateFailResult(ex);
            }
            finally
            {
                logger.Info($"结束执行{nameof(UpdateTargetMiddleware)}中间件");
            }
        }
    }
}
