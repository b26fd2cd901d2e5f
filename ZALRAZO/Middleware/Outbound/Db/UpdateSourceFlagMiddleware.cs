/*
 * Writes the outcome of a target insert or update back to the source database by running
 * configured flag statements. The previous step's result chooses between the row's
 * SuccessUpdateSql and ErrorUpdateSql lists, its message and result text fill placeholders, and
 * the statements run on data.SourceDb rather than the target connection. Every statement must
 * report success; otherwise, as with any exception, a failure result is returned.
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
    using System.Linq;

    /// <summary>
    /// 更新源标志中间件
    /// </summary>
    public class UpdateSourceFlagMiddleware : IUpdateSourceFlagMiddleware
    {
        public ApiResultDtoStr UpdateSourceFlag(OutboundDbRequest request, OutboundDbConfig config, ApiResultDtoStr resInsertOrUpdate, OutboundSqlResultDb data, LoggerEx logger, params object[] args)
        {
            string sql = string.Empty;

            try
            {
                logger.Info($"开始执行{nameof(UpdateSourceFlagMiddleware)}中间件");

                // Throwing here sends control to the catch, so the caller still gets a failure
                // result; a null data object ends up there too.
                if (data.Db == null)
                {
                    throw new ArgumentException("数据库连接不能是Null");
                }
                var updateSqls = resInsertOrUpdate.Success ? data.SuccessUpdateSql : data.ErrorUpdateSql;
                if (updateSqls.IsEmpty())
                {
                    return ApiResultDtoStr.CreateSuccessResult("配置的更新语句为空,无需UpdateSourceFlag!").LogInfo(logger);
                }
                // Single quotes are doubled so the text can sit inside a SQL string literal: it's
                // becomes it''s.
                string msg = (resInsertOrUpdate.Msg ?? string.Empty).Replace("'", "''");
                string responseData = (resInsertOrUpdate.Result ?? string.Empty).Replace("'", "''");
                for (int i = 0; i < updateSqls.Count; i++)
                {
                    // Placeholders are matched case-insensitively, and the replacement is written
                    // back into the row's own list, so the stored statements no longer contain
                    // @msg@ afterwards.
                    updateSqls[i] = updateSqls[i].Replace("@msg@", msg, StringComparison.OrdinalIgnoreCase).Replace("@ResponseData@", responseData, StringComparison.OrdinalIgnoreCase);
                }

                // The joined text is only for logging; execution uses the list.
                sql = updateSqls.Join(";");
                logger.Debug($"执行目标中间表的Inrert或者Update返回是否成功:{resInsertOrUpdate.Success},配置的更新语句是:{sql}");

                var connection = DbHelper.GetDbConnection(data.SourceDb);

                if (connection == null)
                {
                    return ApiResultDtoStr.CreateFailMsgAndResult("数据库连接不能为Null!", "");
                }
                else
                {
                    var flags = connection.ExecListSql(updateSqls);
                    if (flags.All(flag => flag))
                    {
                        logger.Info($"UpdateSourceFlag结果:执行sql语句成功");
                        return ApiResultDtoStr.CreateSuccessResult("");
                    }
                    else
                    {
                        logger.Info($"UpdateSourceFlag结果:失败");
                        throw new Exception($"UpdateSourceFlag未成功,Sql语句是\r\n" + sql);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error($"UpdateSourceFlag时发生错误,sql是:" + sql);
                logger.Error(ex, $"UpdateSourceFlag时发生错误");
                return ApiResultDtoStr.CreateFailResult(ex);
            }
            finally
            {
                logger.Info($"结束执行{nameof(UpdateSourceFlagMiddleware)}中间件");
            }
        }
    }
}
