/*
 * Reads outbound rows from the TMS database and turns them into HTTP payload records keyed by the
 * request's interface key. GetRequestData checks the request and the application-wide Db setting,
 * then Sql2Data resolves the TMS connection from that setting and the config's TTID. It queries
 * the first configured table through OutboundHelper, renders the rows as XML or JSON depending on
 * ContentType, and stamps each record with the read start time. Exceptions anywhere on this path
 * are logged and returned as a failure result.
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

namespace ZALRAZO.Middleware.Outbound.Http
{
    public class TmsSql2RequestDataMiddleware : IGetRequestDataMiddleware
    {
        public ApiResultDto<Dictionary<string, List<ZALRAZO.Models.Outbound.OutboundSqlResultHttp>>> GetRequestData(OutboundHttpRequest request, OutboundHttpConfig config, DataSet dsPrepare, LoggerEx logger, params object[] args)
        {
            try
            {
                logger.Info("开始执行TmsSql2RequestData中间件");

                //参数验证
                if (request == null)
                {
                    throw new ArgumentNullException("验证请求失败:参数不能为空!");
                }
                // Only the global Db setting is checked here. The config is first used inside
                // Sql2Data, where a null config ends as a caught exception and a failure result.
                if (ZALRAZO.Models.AppSettingUtility.Instance.Db == null || ZALRAZO.Models.AppSettingUtility.Instance.Db.DbType.IsEmptyTrim())
                {
                    throw new ArgumentException("配置中的Db相关不正确!");
                }

                var result = new Dictionary<string, List<ZALRAZO.Models.Outbound.OutboundSqlResultHttp>>();

                Sql2Data(request, result, config, logger);

                return ApiResultDto<Dictionary<string, List<ZALRAZO.Models.Outbound.OutboundSqlResultHttp>>>.CreateSuccessResult(result);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Sql2RequestData时发生异常!");
                return ApiResultDto<Dictionary<string, List<ZALRAZO.Models.Outbound.OutboundSqlResultHttp>>>.CreateFailResult(ex);
            }
            finally
            {
                logger.Info("结束执行TmsSql2RequestData中间件");
            }

        }

        /// <summary>
        /// Sql数据构造xml或Json数据
        /// </summary>
        /// <param name="request"></param>
        /// <param name="dicResult"></param>
        /// <param name="config"></param>
        /// <param name="logger"></param>
        private static void Sql2Data(OutboundHttpRequest request, Dictionary<string, List<ZALRAZO.Models.Outbound.OutboundSqlResultHttp>> dicResult, OutboundHttpConfig config, LoggerEx logger)
        {
            logger.Info("开始处理TmsSql2RequestData");


            //连接数据库
            DbDto dbTms = DbHelper.GetTmsDbDto(ZALRAZO.Models.AppSettingUtility.Instance.Db, config.TTID);
            // A null connection description from GetTmsDbDto stops the run here; the exception
            // becomes a failure result in GetRequestData.
            if (dbTms == null)
            {
                throw new Exception("构建数据库连接时失败!");
            }
            //记录开始时间
            var dateBegin = DateTime.Now;

            //获取表配置
            var outboundTable = config.OutboundMapping.DicTables.First().Value;

            //获取要传出的数据
            var dataTable = ZALRAZO.Common.OutboundHelper.GetOutboundData(request, outboundTable, dbTms, logger);

            // No rows is logged at error level, yet no entry is added and GetRequestData still
            // returns success with an empty dictionary.
            if (dataTable.IsEmpty())
            {
                logger.Error("没有要回馈的数据,跳过!");
                return;
            }
            //处理日志
            logger.Info($"共有{dataTable.Rows.Count}条数据需要处理!");


            List<ZALRAZO.Models.Outbound.OutboundSqlResultHttp> outboundDataList = new List<ZALRAZO.Models.Outbound.OutboundSqlResultHttp>();


            // Only XmlApplication and XMLwithCDATA produce XML; any other ContentType, including
            // values not listed, produces JSON.
            switch (config.ContentType)
            {
                case ContentTypeEnum.XmlApplication:
                case ContentTypeEnum.XMLwithCDATA:
                    ZALRAZO.Common.OutboundHelper.CreateXmlString(request, dbTms, config.OutboundMapping, outboundDataList, outboundTable, dataTable, logger);
                    break;
                case ContentTypeEnum.Json:
                case ContentTypeEnum.B2bJson:
                default:
                    ZALRAZO.Common.OutboundHelper.CreateJsonString(request, dbTms, config.OutboundMapping, outboundDataList, outboundTable, dataTable, logger);
                    break;
            }

            // Every record gets the time captured before the query, which marks when reading
            // began.
            outboundDataList.Each(d =>
            {
                d.ReadDataBeginTime = dateBegin;
            });

            lock (dicResult)
            {
                // The dictionary is new for each call, so this single Add cannot collide with an
                // earlier key.
                dicResult.Add(request.InterfaceKey, outboundDataList);
            }
        }

    }
}
