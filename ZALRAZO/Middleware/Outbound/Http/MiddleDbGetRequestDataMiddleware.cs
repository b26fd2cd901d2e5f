/*
 * Reads outbound rows from the intermediate database named in the config and turns them into HTTP
 * payload records keyed by the request's interface key. GetRequestData checks the request and the
 * MidddleDb settings, then passes a new dictionary to Sql2Data. Sql2Data builds the connection
 * description, queries the first configured table through OutboundHelper, renders the rows as XML
 * or JSON depending on ContentType, and stamps every record with the read start time. Any
 * exception on this path is logged and returned as a failure result rather than thrown, and the
 * start and end of each run are logged.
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
    /// <summary>
    /// 数据源是中转数据库
    /// </summary>
    public class MiddleDbGetRequestDataMiddleware : IGetRequestDataMiddleware
    {
        public ApiResultDto<Dictionary<string, List<ZALRAZO.Models.Outbound.OutboundSqlResultHttp>>> GetRequestData(OutboundHttpRequest request, OutboundHttpConfig config, DataSet dsPrepare, LoggerEx logger, params object[] args)
        {
            try
            {
                logger.Info("开始执行MiddleDbGetRequestData中间件");

                //参数验证
                if (request == null)
                {
                    throw new ArgumentNullException("验证请求失败:参数不能为空!");
                }
                // Both the null check and the blank check must pass before a connection is built.
                if (config == null || config.OutboundMapping?.MidddleDb?.DbType == null || config.OutboundMapping.MidddleDb.DbType.IsEmptyTrim() || config.OutboundMapping.MidddleDb.ConnectionString.IsEmptyTrim())
                {
                    throw new ArgumentException("配置中的MidddleDb相关不正确!");
                }

                // Starts empty and Sql2Data adds at most one entry, so a success result can carry
                // an empty dictionary when there is nothing to send.
                var result = new Dictionary<string, List<ZALRAZO.Models.Outbound.OutboundSqlResultHttp>>();

                Sql2Data(request, result, config, logger);

                return ApiResultDto<Dictionary<string, List<ZALRAZO.Models.Outbound.OutboundSqlResultHttp>>>.CreateSuccessResult(result);
            }
            catch (Exception ex)
            {
                // Exceptions from validation, the query and payload building all end up here, so
                // callers must check the returned result instead of catching.
                logger.Error(ex, "MiddleDbGetRequestData时发生异常!");
                return ApiResultDto<Dictionary<string, List<ZALRAZO.Models.Outbound.OutboundSqlResultHttp>>>.CreateFailResult(ex);
            }
            finally
            {
                logger.Info("结束执行MiddleDbGetRequestData中间件");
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
            logger.Info("开始处理MiddleDbGetRequestData");


            //连接数据库
            DbDto dbMiddle = new DbDto()
            {
                DbType = config.OutboundMapping.MidddleDb.DbType,
                ConnectionString = config.OutboundMapping.MidddleDb.ConnectionString
            };

            if (dbMiddle == null)
            {
                throw new Exception("构建数据库连接时失败!");
            }
            //记录开始时间
            var dateBegin = DateTime.Now;

            //获取表配置
            var outboundTable = config.OutboundMapping.DicTables.First().Value;

            //获取要传出的数据
            var dataTable = ZALRAZO.Common.OutboundHelper.GetOutboundData(request, outboundTable, dbMiddle, logger);

            // Returning here adds no entry for the interface key, and GetRequestData still reports
            // success.
            if (dataTable.IsEmpty())
            {
                logger.Info("没有要回馈的数据,跳过!");
                return;
            }
            //处理日志
            logger.Info($"共有{dataTable.Rows.Count}条数据需要处理!");

            List<ZALRAZO.Models.Outbound.OutboundSqlResultHttp> outboundDataList = new List<ZALRAZO.Models.Outbound.OutboundSqlResultHttp>();




            // XmlApplication and XMLwithCDATA produce XML; every other ContentType, including
            // values not listed, falls through to JSON. Both helpers append their records to
            // outboundDataList.
            switch (config.ContentType)
            {
                case ContentTypeEnum.XmlApplication:
                case ContentTypeEnum.XMLwithCDATA:
                    ZALRAZO.Common.OutboundHelper.CreateXmlString(request, dbMiddle, config.OutboundMapping, outboundDataList, outboundTable, dataTable, logger);
                    break;
                case ContentTypeEnum.Json:
                case ContentTypeEnum.B2bJson:
                default:
                    ZALRAZO.Common.OutboundHelper.CreateJsonString(request, dbMiddle, config.OutboundMapping, outboundDataList, outboundTable, dataTable, logger);
                    break;
            }

            outboundDataList.Each(d =>
            {
                d.ReadDataBeginTime = dateBegin;
            });

            lock (dicResult)
            {
                // Add throws if the key already exists; with the new dictionary from
                // GetRequestData this is the only entry.
                dicResult.Add(request.InterfaceKey, outboundDataList);
            }
        }

    }
}
