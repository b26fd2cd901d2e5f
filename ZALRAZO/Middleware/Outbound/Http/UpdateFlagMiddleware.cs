/*
 * General write-back step. OutboundHelper.CheckApiResult reads the response using the flag,
 * message and data node names from the mapping, and its Success chooses between the success and
 * the error statements. @msg@ and @ResponseData@ are replaced with the message and the result,
 * with single quotes doubled, and the statements are then run one by one through ExecListSql.
 */
using ZALRAZO.Middleware.Interface.Outbound.Http;
using System;
using System.Linq;
using ZALRAZO.Common;
using ZALRAZO.Extensions;
using ZALRAZO.Models.Outbound;
using ZALRAZO.Models;
using ZALRAZO.Models.Outbound.Http;

namespace ZALRAZO.Middleware.Outbound.Http
{
    public class UpdateFlagMiddleware : IUpdateFlagMiddleware
    {
        public ApiResultDto<bool> UpdateFlag(OutboundHttpRequest request, OutboundHttpConfig config, HttpRequestDto requestDto, OutboundSqlResult data, string apiResult, LoggerEx logger, params object[] args)
        {
            string strSql = string.Empty;
            try
            {
                logger.Info("开始执行UpdateFlag中间件");
                if (data.Db == null)
                {
                    throw new ArgumentException("数据库连接不能是Null");
                }
                var apiResultDto = OutboundHelper.CheckApiResult(config.ContentType, apiResult, config.OutboundMapping.FlagNodeName, config.OutboundMapping.FlagValue, config.OutboundMapping.MsgNodeName, config.OutboundMapping.DataNodeName);
                var listSql = apiResultDto.Success ? data.SuccessUpdateSql : data.ErrorUpdateSql;
                logger.Debug($"第三方接口返回是否成功:{apiResultDto.Success},配置的更新语句是:{strSql}!");
                // When no statements are configured for this outcome, the call's outcome is
                // returned without touching the database.
                if (listSql.IsEmpty())
                {
                    logger.Info("配置的更新语句为空,无需UpdateFlag!");
                    return ApiResultDto<bool>.CreateSuccessResult(apiResultDto.Success, "配置的更新语句为空,无需UpdateFlag!");
                }
                for (int i = 0; i < listSql.Count; i++)
                {
                    // The configured list itself is overwritten, so the replaced text stays in
                    // data after this call.
                    listSql[i] = listSql[i].Replace("@msg@", (apiResultDto.Msg ?? string.Empty).Replace("'", "''"), StringComparison.OrdinalIgnoreCase).Replace("@ResponseData@", (apiResultDto.Result ?? string.Empty).Replace("'", "''"), StringComparison.OrdinalIgnoreCase);
                }
                strSql = listSql.Join(";");
                var conn = DbHelper.GetDbConnection(data.Db);
                // Unlike the missing-Db check, a null connection is returned directly as a failure
                // without passing through the catch.
                if (conn == null)
                {
                    return ApiResultDto<bool>.CreateFailMsgAndResult(apiResultDto.Success, "数据库连接不能为Null!");
                }
                // Success requires every statement to report true; a single false raises the
                // exception below, which is logged with the joined statements.
                if (conn.ExecListSql(listSql).All(o => o))
                {
                    logger.Info("UpdateFlag结果:执行sql语句成功,Sql语句是" + strSql);
                    return ApiResultDto<bool>.CreateSuccessResult(apiResultDto.Success);
                }
                logger.Info("UpdateFlag结果:失败");
                throw new Exception("UpdateFlag未成功,Sql语句是\r\n" + strSql);
            }
            catch (Exception ex)
            {
                logger.Error("UpdateFlag时发生错误,sql是:" + strSql);
                logger.Error(ex, "UpdateFlag时发生错误");
                return ApiResultDto<bool>.CreateFailResult(ex);
            }
            finally
            {
                logger.Info("结束执行UpdateFlag中间件");
            }
        }
    }
}
