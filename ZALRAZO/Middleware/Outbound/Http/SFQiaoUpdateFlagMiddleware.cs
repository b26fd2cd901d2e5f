/*
 * Writes the outcome of a call back to the source database by running either the success or the
 * error update statements configured for the record. CheckJsonResult decides which set to run: it
 * reads the response JSON, gathers the error messages and extracts the first waybill number. The
 * placeholders @msg@ and @waybillNo@ in the statements are replaced with those values, with single
 * quotes doubled. The statements are then joined with ';' and run as one command.
 */
using ZALRAZO.Middleware.Interface.Outbound.Http;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using ZALRAZO.Common;
using ZALRAZO.Extensions;
using ZALRAZO.Models.Outbound;
using ZALRAZO.Models;
using ZALRAZO.Models.Outbound.Http;

namespace ZALRAZO.Middleware.Outbound.Http
{
    public class SFQiaoUpdateFlagMiddleware : IUpdateFlagMiddleware
    {
        public ApiResultDto<bool> UpdateFlag(OutboundHttpRequest request, OutboundHttpConfig config, HttpRequestDto requestDto, OutboundSqlResult data, string apiResult, LoggerEx logger, params object[] args)
        {
            // Declared outside try so the catch can log the statement text built before a failure.
            string strSql = string.Empty;
            try
            {
                logger.Info("开始执行UpdateFlag中间件");
                if (data.Db == null)
                {
                    throw new ArgumentException("数据库连接不能是Null");
                }
                var conn = DbHelper.GetDbConnection(data.Db);
                if (conn == null)
                {
                    return ApiResultDto<bool>.CreateFailMsgAndResult(false, "数据库连接不能为Null!");
                }
                var resultCheck = CheckJsonResult(apiResult, out string waybillNo, out string msg);
                // When no statements are configured for this outcome there is nothing to run, but
                // the returned value still carries whether the call succeeded.
                if ((resultCheck && data.SuccessUpdateSql.IsEmpty()) || (!resultCheck && data.ErrorUpdateSql.IsEmpty()))
                {
                    return ApiResultDto<bool>.CreateSuccessResult(resultCheck, "配置的更新语句为空,无需UpdateFlag!");
                }
                var listSql = resultCheck ? data.SuccessUpdateSql : data.ErrorUpdateSql;
                for (int i = 0; i < listSql.Count; i++)
                {
                    // The replacement is written back into the configured list itself, so data no
                    // longer holds the placeholders after this call.
                    listSql[i] = listSql[i].Replace("@msg@", (msg ?? string.Empty).Replace("'", "''"), StringComparison.OrdinalIgnoreCase);
                }
                // @waybillNo@ is filled only on success; in error statements it stays as written.
                if (resultCheck && waybillNo.IsNotEmptyTrim())
                {
                    for (int i = 0; i < listSql.Count; i++)
                    {
                        listSql[i] = listSql[i].Replace("@waybillNo@", waybillNo.Replace("'", "''"), StringComparison.OrdinalIgnoreCase);
                    }
                }
                strSql = listSql.Join(";");
                // A false result from ExecSql becomes an exception, so the catch logs the
                // statement and returns a failed result.
                var execResult = conn.ExecSql(strSql);
                logger.Debug("执行UpdaeFlag的语句是:" + strSql);
                if (execResult)
                {
                    logger.Info("UpdateFlag结果:成功");
                    return ApiResultDto<bool>.CreateSuccessResult(resultCheck);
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

        /// <summary>
        /// Returns true only when apiResultData parses to an object whose success is true and whose
        /// msgData.waybillNoInfoList holds a first waybillNo that is not blank. apiResultData is
        /// itself a JSON string and is parsed a second time. For example,
        /// {"apiResultData":"{\"success\":true,\"msgData\":{\"waybillNoInfoList\":[{\"waybillNo\":\"X1\"}]}}"}
        /// gives true and X1. A response that is not JSON throws here, and the caller's catch
        /// handles it.
        /// </summary>
        public static bool CheckJsonResult(string strResponse, out string strWayBillNo, out string msg)
        {
            strWayBillNo = string.Empty;
            var jobject = JObject.Parse(strResponse);
            msg = jobject.GetStringValue("apiErrorMsg");
            var apiResultData = jobject.GetDeepStringValue("apiResultData");
            if (apiResultData.IsEmptyTrim())
                return false;
            var resultData = JObject.Parse(apiResultData);
            if (resultData == null)
                return false;
            // msg becomes the outer apiErrorMsg immediately followed by the inner errorMsg, with
            // no separator.
            msg += resultData.GetStringValue("errorMsg");
            var result = resultData.GetBoolValue("success", false, true);
            if (!result) return false;
            var waybillNoInfoList = resultData.SelectTokens("msgData.waybillNoInfoList[*].waybillNo");
            if (waybillNoInfoList.IsEmpty())
            {
                return false;
            }
            var token = waybillNoInfoList.FirstOrDefault();
            if (token == null)
                return false;
            strWayBillNo = token.Value<string>();
            if (strWayBillNo.IsEmptyTrim())
                return false;
            return true;
        }
    }
}
