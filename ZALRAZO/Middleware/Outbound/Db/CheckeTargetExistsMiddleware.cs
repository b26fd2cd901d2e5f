/*
 * Decides whether a source row already exists in the target database by running the row's own
 * CheckExistsSql as a scalar query. The row must carry data, a Db description and a non-blank
 * CheckExistsSql, or a failure result comes back before the database is touched. Any exception is
 * logged with the SQL and turned into a failure result, so callers must check Success before
 * reading the boolean.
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
    
    /// <summary>
    /// 检查目标数据是否存在中间件
    /// </summary>
    public class CheckeTargetExistsMiddleware : ICheckTargetExistsMiddleware
    {
        public ApiResultDto<bool> CheckTargetExists(OutboundDbRequest request, OutboundDbConfig config, OutboundSqlResultDb data, LoggerEx logger, params object[] args)
        {
            // Declared outside the try so the catch block can log whichever statement was running.
            string sql = string.Empty;

            try
            {
                logger.Info($"开始执行{nameof(CheckeTargetExistsMiddleware)}中间件");

                if (data == null || data.DrData.IsEmpty())
                {
                    return ApiResultDto<bool>.CreateFailResult("数据为空!");
                }

                if (data.Db == null || data.CheckExistsSql.IsEmptyTrim())
                {
                    return ApiResultDto<bool>.CreateFailResult("CheckExistsSql不能为空!");
                }

                var connection = DbHelper.GetDbConnection(data.Db);
                if (connection == null)
                {
                    return ApiResultDto<bool>.CreateFailResult("数据库连接不能为Null!");
                }

                sql = data.CheckExistsSql;
                string resStr = connection.ExecScalar(sql);
                // Only an integer above zero or the text true counts as existing: "3" or "True"
                // gives true, while "0", "false", "abc" or a blank value gives false.
                return ApiResultDto<bool>.CreateSuccessResult((resStr.IsNotEmptyTrim() && ((int.TryParse(resStr, out int intRes) && intRes > 0) || (bool.TryParse(resStr, out bool boolRes) && boolRes))), "CheckTargetExists成功");
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"CheckTargetExists时发生错误,sql是:{sql}");
                return ApiResultDto<bool>.CreateFailResult(ex);
            }
            finally
            {
                logger.Info($"结束执行{nameof(CheckeTargetExistsMiddleware)}中间件");
            }
        }
    }
}
