/*
 * Reads an XML mapping document into an outbound database configuration and then resolves the
 * pipeline middleware that will use it. InitMiddleware calls LoadMappingConfig first, which fills
 * OutboundDbConfig with the source and target databases, the timeout, per-table SQL, parameter
 * maps, status-flag updates, existence checks and the middleware descriptors. Each middleware
 * property is then resolved from its descriptor. The class holds no state of its own beyond
 * OutboundDbConfig and the resolved middleware, so OutboundDbConfig must be set before
 * InitMiddleware runs.
 */
using ZALRAZO.Extensions;
using ZALRAZO.Middleware.Interface.Outbound.Db;
using ZALRAZO.Middleware.Outbound.Db;
using ZALRAZO.Models;
using ZALRAZO.Models.Outbound;
using ZALRAZO.Models.Outbound.Db;
using ZALRAZO.Workflow.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace ZALRAZO.Workflow.Outbound.Db
{
    /// <summary>
    /// 输出到数据库配置实现
    /// </summary>
    public class OutboundDbConfigImpl
    {
        /// <summary>
        /// 获取输出到数据库配置
        /// </summary>
        public OutboundDbConfig OutboundDbConfig { get; set; }




        /// <summary>
        /// 输出到数据库准备中间件
        /// </summary>
        public IPrepareDbMiddleware PrepareDbMiddleware { get; set; }
        /// <summary>
        /// 获取源数据中间件;
        /// </summary>
        public IGetSourceDataMiddleware GetSourceDataMiddleware { get; set; }

        /// <summary>
        /// 转换数据库数据中间件
        /// </summary>
        public IExChangeDbDataMiddleware ExChangeDbDataMiddleware { get; set; }

        /// <summary>
        /// 检查目标是否存在中间件
        /// </summary>
        public ICheckTargetExistsMiddleware CheckTargetExistsMiddleware { get; set; }

        /// <summary>
        /// 插入目标数据中间件
        /// </summary>
        public IInsertTargetMiddleware InsertTargetMiddleware { get; set; }
        /// <summary>
        /// 更新目标数据中间件
        /// </summary>
        public IUpdateTargetMiddleware UpdateTargetMiddleware { get; set; }


        /// <summary>
        /// 更新源数据条目的最终状态数据中间件
        /// </summary>
        public IUpdateSourceFlagMiddleware UpdateSourceFlagMiddleware { get; set; }



        /// <summary>
        /// Parses the mapping, then resolves all seven middleware slots. LoadMappingConfig must run
        /// first because it replaces DbMiddlewareDto, which every line below reads. Four slots pass
        /// a built-in instance as the fallback: source data, existence check, insert and
        /// source-flag update. Prepare, exchange and target update pass none.
        /// </summary>
        public void InitMiddleware()
        {
            LoadMappingConfig();

            PrepareDbMiddleware = OutboundDbConfig.DbMiddlewareDto.PrepareDbDto.GetOutboundDbMiddleware<IPrepareDbMiddleware>();
            GetSourceDataMiddleware = OutboundDbConfig.DbMiddlewareDto.GetSourceDataDto.GetOutboundDbMiddleware<IGetSourceDataMiddleware>(new GetSourceDataMiddleware());
            ExChangeDbDataMiddleware = OutboundDbConfig.DbMiddlewareDto.ExChangeDbDataDto.GetOutboundDbMiddleware<IExChangeDbDataMiddleware>();

            CheckTargetExistsMiddleware = OutboundDbConfig.DbMiddlewareDto.CheckeTargetExistsDto.GetOutboundDbMiddleware<ICheckTargetExistsMiddleware>(new CheckeTargetExistsMiddleware());

            InsertTargetMiddleware = OutboundDbConfig.DbMiddlewareDto.InsertTargetDto.GetOutboundDbMiddleware<IInsertTargetMiddleware>(new InsertTargetMiddleware());
            UpdateTargetMiddleware = OutboundDbConfig.DbMiddlewareDto.UpdateTargetDto.GetOutboundDbMiddleware<IUpdateTargetMiddleware>();
            UpdateSourceFlagMiddleware = OutboundDbConfig.DbMiddlewareDto.UpdateSourceFlagDto.GetOutboundDbMiddleware<IUpdateSourceFlagMiddleware>(new UpdateSourceFlagMiddleware());
        }


        /// <summary>
        /// Any structural problem throws with the mapping path in the message. Dbs, the timeout and
        /// the robot settings are written into OutboundDbConfig as they are read, so a later
        /// exception can leave them changed while Mapping stays as it was.
        /// </summary>
        private void LoadMappingConfig()
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXmlStr(OutboundDbConfig.MappingXml);
            if (xmlDoc == null || !xmlDoc.HasChildNodes)
            {
                throw new Exception($"配置文件{OutboundDbConfig.MappingXmlPath}不是合法的xml或者内容为空!");
            }


            // A root element named Mappings is used when found; otherwise the document element
            // itself is treated as the mappings node.
            XmlNode xNodeMapping = xmlDoc.SelectSingleNodeEx("Mappings");
            if (xNodeMapping == null)
            {
                xNodeMapping = xmlDoc.DocumentElement;
            }
            if (xNodeMapping == null || !xNodeMapping.HasChildNodes)
            {
                throw new Exception($"配置文件{OutboundDbConfig.MappingXmlPath}缺少Mappings节点!");
            }



            var outboundDbMapping = new OutboundDbMapping();

            // Dbs is optional; without it the SourceDb and TargetDb already in the configuration
            // are kept.
            var xNodeDbs = xNodeMapping.SelectSingleNode("Dbs");
            if (xNodeDbs != null)
            {
                var (sourceDb,targetDb)=  OutboundWorkflowHelper.GetDbs(xNodeDbs);
                this.OutboundDbConfig.SourceDb = sourceDb;
                this.OutboundDbConfig.TargetDb = targetDb;
            }




            var xNodeTables = xNodeMapping.SelectSingleNode("Tables");
            if (xNodeTables == null || !xNodeTables.HasChildNodes)
            {
                throw new Exception($"配置文件{OutboundDbConfig.MappingXmlPath}中Tables节点无内容!");
            }


            // The OR means the XML can only switch this flag on; a value already true in the
            // configuration stays true whatever the XML says.
            this.OutboundDbConfig.IsNoDataReturnFalse = this.OutboundDbConfig.IsNoDataReturnFalse || xNodeTables.GetChildNodeOrAttrBoolValue("IsNoDataReturnFalse", true);


            string timeOutSecondStr = xNodeTables.GetChildNodeOrAttrValue("TimeOutSecond",true);
            // A missing or non-numeric TimeOutSecond leaves the existing timeout untouched.
            if (timeOutSecondStr.IsNotEmptyTrim() && int.TryParse(timeOutSecondStr, out int timeOutSecond))
            {
                // The XML value is in seconds and is scaled by 1000 before storing, so
                // TimeOutSecond 30 is stored as 30000.
                OutboundDbConfig.TimeOutSecond = timeOutSecond * 1000;
            }



            //获取表配置
            outboundDbMapping.DicTables = new Dictionary<string, OutboundDbMappingTable>();

            // Whs takes precedence; Domains is read only when Whs is blank.
            string whsOrDomains = xNodeTables.GetAttributValue("Whs");
            if (whsOrDomains.IsEmptyTrim())
            {
                whsOrDomains = xNodeTables.GetAttributValue("Domains");
            }
            // The comma-separated list keeps only non-blank entries, so "A,,B" gives [A, B].
            outboundDbMapping.WhsOrDomains = whsOrDomains?.Split(',')?.Where(s => s.IsNotEmptyTrim())?.ToList();

            // Each child element of Tables becomes one table entry keyed by its element name.
            foreach (XmlNode xNodeTable in xNodeTables.ChildNodes)
            {

                if (xNodeTable.NodeType == XmlNodeType.Comment)
                {
                    continue;
                }

                var outTable = new OutboundDbMappingTable();
                outTable.TableName = xNodeTable.Name;

                // When two elements share a name, the first one kept wins and later ones are
                // ignored. An element skipped for empty SQL does not reserve its name.
                if (outboundDbMapping.DicTables.ContainsKey(outTable.TableName))
                {
                    continue;
                }


                // The table's extraction SQL is the element's own content; a table without SQL is
                // dropped.
                outTable.Sql = xNodeTable.GetChildNodeValue(true);
                if (outTable.Sql.IsEmpty())
                {
                    continue;
                }

                outTable.TargetTableName = xNodeTable.GetAttributValue("TargetTableName");


                // Key columns use the same comma-split as Whs, so "ID,LINE" gives [ID, LINE].
                outTable.KeyColumnName = xNodeTable.GetAttributValue("KeyColumnName")?.Split(',')?.Where(s => s.IsNotEmptyTrim())?.ToList();

                outTable.Remark = xNodeTable.GetAttributValue("Remark");

                outTable.WhColumnName = xNodeTable.GetAttributValue("WhColumnName");

                outTable.TargetSchemaCloumnName = xNodeTable.GetAttributValue("TargetSchemaCloumnName");

                // IsUpdate and UpdateColumns are read per table and may come from a child node or
                // an attribute, as with the other flags here.
                outTable.IsUpdate = xNodeTable.GetChildNodeOrAttrBoolValue("IsUpdate",true);
                outTable.UpdateColumns = xNodeTable.GetAttributValue("UpdateColumns")?.Split(',')?.Where(s => s.IsNotEmptyTrim())?.ToList();






                // Parameters are optional. When present with children, a FromTable attribute is
                // required; without it the whole table is left out of the mapping.
                var xNodeParams = xNodeTable.SelectSingleNodeEx("Parameters");
                if (xNodeParams != null && xNodeParams.HasChildNodes)
                {
                    outTable.ParaFromTable = xNodeParams.GetAttributValue("FromTable");
                    if (outTable.ParaFromTable.IsEmpty())
                    {
                        //参数来源表名为空时跳过这个表
                        continue;
                    }
                    outTable.DicParam = GetTableParameters(xNodeParams);
                }

                outTable.IsNotEmpty = xNodeTable.GetChildNodeOrAttrBoolValue("IsNotEmpty",true);

                // The success flag is built only when UpdateFlag has an UpdateSql child. Its
                // parameters are always bound to rows of this same table, so UpdateParaFromTable
                // is the table name.
                var xNodeUpdateFlag = xNodeTable.SelectSingleNodeEx("UpdateFlag");
                if (xNodeUpdateFlag != null && xNodeUpdateFlag.HasChildNodes)
                {
                    var xNodeSql = xNodeUpdateFlag.SelectSingleNodeEx("UpdateSql");
                    if (xNodeSql != null)
                    {
                        outTable.SuccessUpdateFlag = new OutboundUpdateFlag();
                        outTable.SuccessUpdateFlag.Sql = xNodeSql.GetChildNodeValue(true);
                        var xNodeParaUpdateFlag = xNodeUpdateFlag.SelectSingleNodeEx("Parameters");
                        if (xNodeParaUpdateFlag != null && xNodeParaUpdateFlag.HasChildNodes)
                        {
                            outTable.SuccessUpdateFlag.UpdateParaFromTable = outTable.TableName;
                            outTable.SuccessUpdateFlag.DicUpdatePara = GetTableParameters(xNodeParaUpdateFlag);
                        }

                    }
                }

                // Same shape as the success flag, but holds the statement used to mark source rows
                // that failed.
                var xNodeErrorUpdateFlag = xNodeTable.SelectSingleNodeEx("ErrorUpdateFlag");
                if (xNodeErrorUpdateFlag != null && xNodeErrorUpdateFlag.HasChildNodes)
                {
                    var xNodeSql = xNodeErrorUpdateFlag.SelectSingleNodeEx("UpdateSql");
                    if (xNodeSql != null)
                    {
                        outTable.ErrorUpdateFlag = new OutboundUpdateFlag();
                        outTable.ErrorUpdateFlag.Sql = xNodeSql.GetChildNodeValue(true);
                        var xNodeParaUpdateFlag = xNodeErrorUpdateFlag.SelectSingleNodeEx("Parameters");
                        if (xNodeParaUpdateFlag != null && xNodeParaUpdateFlag.HasChildNodes)
                        {
                            outTable.ErrorUpdateFlag.UpdateParaFromTable = outTable.TableName;
                            outTable.ErrorUpdateFlag.DicUpdatePara = GetTableParameters(xNodeParaUpdateFlag);
                        }

                    }
                }
                // Unlike the flag sections, the existence-check SQL is the CheckExists node's own
                // content. It reuses OutboundUpdateFlag to carry the SQL and parameters, and blank
                // SQL leaves CheckExists null.
                var xNodeCheckExists = xNodeTable.SelectSingleNodeEx("CheckExists");
                if (xNodeCheckExists != null)
                {
                    var checkExistsSql = xNodeCheckExists.GetChildNodeValue(true);
                    if (checkExistsSql.IsNotEmptyTrim())
                    {
                        outTable.CheckExists = new OutboundUpdateFlag();
                        outTable.CheckExists.Sql = checkExistsSql;
                        var xNodeParaCheckExists = xNodeCheckExists.SelectSingleNodeEx("Parameters");
                        if (xNodeParaCheckExists != null && xNodeParaCheckExists.HasChildNodes)
                        {
                            outTable.CheckExists.UpdateParaFromTable = outTable.TableName;
                            outTable.CheckExists.DicUpdatePara = GetTableParameters(xNodeParaCheckExists);
                        }
                    }
                }

                // A table is added only after passing every skip check above. The earlier
                // ContainsKey test keeps Add from throwing on duplicates.
                outboundDbMapping.DicTables.Add(outTable.TableName, outTable);



            }


            //加载进去


            OutboundDbConfig.DbMiddlewareDto = OutboundWorkflowHelper.GetOutboundDbMiddlewareDto(xNodeMapping,this.OutboundDbConfig.DbMiddlewareDto);

            // Robot message settings overwrite the configured ones only when the mapping defines
            // them.
            var robotConfig = xNodeMapping.GetMsgRobotSetting();
            if (robotConfig != null)
            {
                this.OutboundDbConfig.RobotMsgSetting = robotConfig;
            }

            // Mapping is assigned last, so it is replaced only after every table has parsed
            // without error.
            this.OutboundDbConfig.Mapping = outboundDbMapping;





        }

        /// <summary>
        /// 加载表参数
        /// </summary>
        /// <param name="nodeParent"></param>
        /// <returns></returns>
        private Dictionary<string, string> GetTableParameters(XmlNode nodeParent)
        {
            // Returns null when there are no Param children, so callers may see either a null or a
            // filled dictionary.
            var paraNodes = nodeParent.SelectNodes("Param");
            if (paraNodes == null || paraNodes.Count < 1)
            {
                return null;
            }


            // Maps parameter name to source column. For example, a Param with Name "id" and
            // FromColumn "ORDER_ID" yields {"id": "ORDER_ID"}. A Param without a Name is skipped,
            // and a repeated Name keeps its first FromColumn.
            var dic = new Dictionary<string, string>();
            foreach (XmlNode node in paraNodes)
            {
                var paraName = node.GetAttributValue("Name");
                if (paraName.IsEmpty())
                {
                    continue;
                }
                if (dic.ContainsKey(paraName))
                {
                    continue;
                }
                var fromColumn = node.GetAttributValue("FromColumn");
                // FromColumn is stored as read, without any emptiness check.
                dic.Add(paraName, fromColumn);

            }

            return dic;
        }






    }
}
