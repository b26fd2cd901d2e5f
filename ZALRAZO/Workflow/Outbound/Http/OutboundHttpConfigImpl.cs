/*
 * Turns a mapping XML into the settings and middleware chain for sending outbound HTTP requests.
 * InitMiddleware first calls LoadMappingConfig, which parses OutboundHttpConfig.MappingXml into an
 * OutboundMapping holding the middle database connection, the table queries and their parameters,
 * the request template, and the success and error flag updates. LoadMappingConfig also replaces
 * OutboundHttpConfig.HttpMiddlewareDto with what the XML declares, so every middleware lookup has
 * to come after it. Each stage is then resolved from its DTO, with null or a built-in instance
 * passed as the second argument. XML that cannot be read, or that lacks Mappings or Tables
 * content, throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using ZALRAZO.Models.MsgRobot;
using ZALRAZO.Models.Outbound;
using ZALRAZO.Models.Outbound.Http;
using ZALRAZO.Middleware.Interface.Outbound.Http;
using ZALRAZO.Extensions;
using ZALRAZO.Models;
using ZALRAZO.Workflow.Common;
using ZALRAZO.Middleware.Outbound.Http;

namespace ZALRAZO.Workflow.Outbound.Http
{
    /// <summary>
    /// Holds the configuration and one middleware per pipeline stage; OutboundHttpConfig must be
    /// assigned before InitMiddleware runs, because it is dereferenced without a null check.
    /// </summary>
    public class OutboundHttpConfigImpl
    {
        #region 属性

        /// <summary>
        /// 发送Http请求的配置实体
        /// </summary>
        public OutboundHttpConfig OutboundHttpConfig { get; set; }

        /// <summary>
        /// 路由接口中间件
        /// </summary>
        public IRouteApiMiddleware RouteMiddleware { get; set; }

        /// <summary>
        /// 预处理中间件
        /// </summary>
        public IPrepareMiddleware PrepareMiddleware { get; set; }

        /// <summary>
        /// 获取请求数据中间件
        /// </summary>
        public IGetRequestDataMiddleware GetRequestDataMiddleware { get; set; }

        /// <summary>
        /// 参数化中间件
        /// </summary>
        public IParameterMiddleware ParameterMiddleware { get; set; }

        /// <summary>
        /// 发送请求中间件
        /// </summary>
        public ISendRequestMiddleware SendRequestMiddleware { get; set; }

        /// <summary>
        /// 更新标志中间件
        /// </summary>
        public IUpdateFlagMiddleware UpdateFlagMiddleware { get; set; }

        /// <summary>
        /// 发送下一个接口的中间件
        /// </summary>
        public INextApiMiddlware NextApiMiddleware { get; set; }

        #endregion

        /// <summary>
        /// 实例化中间件
        /// </summary>
        public void InitMiddleware()
        {
            //加载映射xml
            LoadMappingConfig();
            //路由接口
            this.RouteMiddleware = this.OutboundHttpConfig.HttpMiddlewareDto.RouteApiDto.GetOutboundHttpMiddleware<IRouteApiMiddleware>(null);
            //预处理
            this.PrepareMiddleware = this.OutboundHttpConfig.HttpMiddlewareDto.PrepareDto.GetOutboundHttpMiddleware<IPrepareMiddleware>(null);
            //获取请求数据
            this.GetRequestDataMiddleware = OutboundHttpConfig.HttpMiddlewareDto.GetRequestDataDto.GetOutboundHttpMiddleware<IGetRequestDataMiddleware>(new WmsSql2RequestDataMiddleware());
            //参数化
            this.ParameterMiddleware = OutboundHttpConfig.HttpMiddlewareDto.ParameterDto.GetOutboundHttpMiddleware<IParameterMiddleware>(new ParameterMiddleware());
            //发送请求
            this.SendRequestMiddleware = OutboundHttpConfig.HttpMiddlewareDto.SendRequestDto.GetOutboundHttpMiddleware<ISendRequestMiddleware>(new SendRequestMiddleware());
            //更新标志
            this.UpdateFlagMiddleware = OutboundHttpConfig.HttpMiddlewareDto.UpdateFlagDto.GetOutboundHttpMiddleware<IUpdateFlagMiddleware>(new UpdateFlagMiddleware());

            //发送下一个请求 - 可以配置文件是一个空节点，但不能没有该节点
            if (OutboundHttpConfig.HttpMiddlewareDto.NextApiDto != null)
            {
                // When the NextApi node is missing, NextApiMiddleware keeps its previous value,
                // which is null on a fresh instance. An empty node still gives a stage.
                var nextApiClass = OutboundHttpConfig.HttpMiddlewareDto.NextApiDto.Class;
                // A non-blank Class resolves the configured type; a blank or missing class falls
                // back to the built-in NextApiMiddleware below.
                if (!nextApiClass.IsEmptyTrim()) //配置文件中类名不空的情况
                {
                    this.NextApiMiddleware = OutboundHttpConfig.HttpMiddlewareDto.NextApiDto.GetOutboundHttpMiddleware<INextApiMiddlware>(null);
                }
                else
                {
                    this.NextApiMiddleware = new NextApiMiddleware();
                }
            }
        }

        #region 从配置中加载路由接口DTO

        #region 加载查询xml

        /// <summary>
        /// 加载映射xml并赋值到 OutboundHttpConfig.OutboundMapping对象中
        /// </summary>
        private void LoadMappingConfig()
        {
            var xmlDoc = new XmlDocument();
            // The document has no child nodes when the string loaded nothing, and that case is
            // rejected right after.
            xmlDoc.LoadXmlStr(this.OutboundHttpConfig.MappingXml, true, "");
            if (xmlDoc == null || !xmlDoc.HasChildNodes)
                throw new Exception($"配置文件{this.OutboundHttpConfig.MappingXmlPath}不是合法的xml或者内容为空!");

            //需要考虑两种情况，1指定 Mappings节点查询，2就是第一节点查询
            var mappingsNode = xmlDoc.SelectSingleNodeEx("Mappings");
            // Covers mappings whose root element has another name: the root's own children are
            // then read as the Mappings content.
            if (mappingsNode == null)
                mappingsNode = xmlDoc.DocumentElement;
            if (mappingsNode == null || !mappingsNode.HasChildNodes)
                throw new Exception($"配置文件{this.OutboundHttpConfig.MappingXmlPath}缺少Mappings节点!");

            OutboundMapping outboundMapping = new();

            #region 中间数据库dto

            // The middle database is optional; MidddleDb stays unset unless a ConnectionStr node
            // exists, and both DbType and Value are read from a child node or an attribute.
            var middleDbNode = mappingsNode.SelectSingleNode("MiddleDb");
            if (middleDbNode != null && middleDbNode.HasChildNodes)
            {
                var dbConnNode = middleDbNode.SelectSingleNodeEx("ConnectionStr");
                if (dbConnNode != null)
                {
                    outboundMapping.MidddleDb = new DbDto()
                    {
                        DbType = dbConnNode.GetChildNodeOrAttrValue("DbType", true),
                        ConnectionString = dbConnNode.GetChildNodeOrAttrValue("Value", true),
                    };
                }
            }

            #endregion

            #region 查询映射

            // Tables is the only mandatory section; without child nodes nothing can be queried, so
            // loading stops here.
            var tablesNode = mappingsNode.SelectSingleNode("Tables");
            if (tablesNode == null || !tablesNode.HasChildNodes)
                throw new Exception($"配置文件{this.OutboundHttpConfig.MappingXmlPath}中Tables节点无内容!");

            outboundMapping.DicTables = new Dictionary<string, OutboundMappingTable>();
            // Whs takes precedence and Domains is read only when Whs is blank. For example "A,,B"
            // splits into "A", "", "B" and keeps ["A","B"]. If both are absent, whs is null and
            // WhsOrDomains stays null.
            var whs = tablesNode.GetAttributValue("Whs");
            if (whs.IsEmptyTrim())
                whs = tablesNode.GetAttributValue("Domains");
            outboundMapping.WhsOrDomains = whs?.Split(',')?.Where(s => s.IsNotEmptyTrim())?.ToList();
            // Every non-comment child of Tables describes one query and is keyed by its element
            // name.
            foreach (XmlNode node in tablesNode.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Comment)
                    continue;

                var item = new OutboundMappingTable()
                {
                    TableName = node.Name,
                };

                // With duplicate element names, only the first table that is kept counts; later
                // ones with the same name are ignored.
                if (!outboundMapping.DicTables.ContainsKey(item.TableName))
                {
                    //解析sql
                    item.Sql = node.GetChildNodeValue("");
                    // A table with empty SQL is never added, so it cannot be looked up later.
                    if (!item.Sql.IsEmpty())
                    {
                        item.MappingNode = node.GetAttributValue("MappingNode");
                        item.IsNoParentNode = node.GetChildNodeOrAttrBoolValue("IsNoParentNode");
                        item.Remark = node.GetAttributValue("Remark");

                        #region 是否集合

                        item.IsArray = node.GetChildNodeOrAttrBoolValue("IsArray");

                        #endregion

                        #region 解析Parameters

                        var parametersNode = node.SelectSingleNodeEx("Parameters");
                        if (parametersNode != null && parametersNode.HasChildNodes)
                        {
                            item.ParaFromTable = parametersNode.GetAttributValue("FromTable");
                            // This continue skips the Add below. A Parameters node with children
                            // but no FromTable drops the whole table, not just its parameters.
                            if (item.ParaFromTable.IsEmpty())
                                continue;

                            item.DicParam = GetTableParameters(parametersNode);
                        }

                        #endregion

                        item.IsNotEmpty = node.GetChildNodeOrAttrBoolValue("IsNotEmpty");
                        // The table is added only after all of its fields are set, so the
                        // dictionary never holds a partly filled entry.
                        outboundMapping.DicTables.Add(item.TableName, item);
                    }
                }
            }

            #endregion

            #region 模板映射

            // The template is optional; Template stays null unless the node has children.
            var templateNode = mappingsNode.SelectSingleNode("Template");
            if (templateNode != null && templateNode.HasChildNodes)
            {
                outboundMapping.Template = new OutboundMappingTemplate();
                // A missing Encoding defaults to UTF-8. Encoding.GetEncoding throws
                // ArgumentException for a name it does not recognise.
                var encodName = templateNode.GetAttributValue("Encoding");
                if (encodName.IsEmptyTrim())
                    encodName = "UTF-8";
                outboundMapping.Template.EncodingName = System.Text.Encoding.GetEncoding(encodName);

                outboundMapping.Template.DicXmlNameSpace = new Dictionary<string, string>();
                foreach (XmlNode node in templateNode.ChildNodes)
                {
                    if (node.NodeType == XmlNodeType.Comment)
                        continue;

                    // Children whose names begin with NameSpace in any case, such as NameSpace1,
                    // each declare a prefix and URI. A repeated Name overwrites the earlier URI,
                    // and a blank Name is ignored.
                    if (node.Name.StartsWith("NameSpace", StringComparison.OrdinalIgnoreCase))
                    {
                        var name = node.GetAttributValue("Name");
                        var uri = node.GetAttributValue("Uri");
                        if (!name.IsEmptyTrim())
                        {
                            if (outboundMapping.Template.DicXmlNameSpace.ContainsKey(name))
                                outboundMapping.Template.DicXmlNameSpace[name] = uri;
                            else
                                outboundMapping.Template.DicXmlNameSpace.Add(name, uri);
                        }
                    }
                    else
                    {
                        // Any other child supplies the template text; if there are several, the
                        // last one read wins.
                        outboundMapping.Template.TemplateStr = node.GetNodeValue(true);
                    }
                }
            }

            #endregion

            #region 更新标志位

            // Unlike ErrorUpdateFlag, this section is read even when it has no child nodes,
            // because the names may come from attributes.
            var flagUpdateNode = mappingsNode.SelectSingleNodeEx("UpdateFlag");
            if (flagUpdateNode != null)
            {
                outboundMapping.FlagNodeName = flagUpdateNode.GetChildNodeOrAttrValue("FlagNodeName");
                outboundMapping.FlagValue = flagUpdateNode.GetChildNodeOrAttrValue("FlagValue");
                outboundMapping.MsgNodeName = flagUpdateNode.GetChildNodeOrAttrValue("MsgNodeName");
                outboundMapping.DataNodeName = flagUpdateNode.GetChildNodeOrAttrValue("DataNodeName");

                var sqlUpdateNode = flagUpdateNode.SelectSingleNodeEx("UpdateSql");
                if (sqlUpdateNode != null)
                {
                    outboundMapping.SuccessUpdateFlag = new OutboundUpdateFlag()
                    {
                        Sql = sqlUpdateNode.GetChildNodeValue(""),
                    };
                    // Parameters is looked up on the UpdateFlag node, as a sibling of UpdateSql,
                    // not inside it. DicUpdatePara is filled only when FromTable is non-blank.
                    var parametersNode = flagUpdateNode.SelectSingleNodeEx("Parameters");
                    if (parametersNode != null && parametersNode.HasChildNodes)
                    {
                        outboundMapping.SuccessUpdateFlag.UpdateParaFromTable = parametersNode.GetAttributValue("FromTable");
                        if (outboundMapping.SuccessUpdateFlag.UpdateParaFromTable.IsNotEmptyTrim())
                        {
                            outboundMapping.SuccessUpdateFlag.DicUpdatePara = GetTableParameters(parametersNode);
                        }
                    }
                }
            }

            #endregion

            #region 失败更新标志位

            var flagErrorUpdateNode = mappingsNode.SelectSingleNodeEx("ErrorUpdateFlag");
            if (flagErrorUpdateNode != null && flagErrorUpdateNode.HasChildNodes)
            {
                // The error section fills only the names the success section left blank. For
                // example, UpdateFlag FlagValue "1" with ErrorUpdateFlag FlagValue "9" keeps "1".
                if (outboundMapping.FlagNodeName.IsEmptyTrim())
                    outboundMapping.FlagNodeName = flagErrorUpdateNode.GetChildNodeOrAttrValue("FlagNodeName");
                if (outboundMapping.FlagValue.IsEmptyTrim())
                    outboundMapping.FlagValue = flagErrorUpdateNode.GetChildNodeOrAttrValue("FlagValue");
                if (outboundMapping.MsgNodeName.IsEmptyTrim())
                    outboundMapping.MsgNodeName = flagErrorUpdateNode.GetChildNodeOrAttrValue("MsgNodeName");
                if (outboundMapping.DataNodeName.IsEmptyTrim())
                    outboundMapping.DataNodeName = flagErrorUpdateNode.GetChildNodeOrAttrValue("DataNodeName");

                var sqlUpdateNode = flagErrorUpdateNode.SelectSingleNodeEx("UpdateSql");
                if (sqlUpdateNode != null)
                {
                    outboundMapping.ErrorUpdateFlag = new OutboundUpdateFlag()
                    {
                        Sql = sqlUpdateNode.GetChildNodeValue(""),
                    };
                    // Parameters here follows the same rules as for the success update: it is a
                    // sibling of UpdateSql and is used only with a non-blank FromTable.
                    var parametersNode = flagErrorUpdateNode.SelectSingleNodeEx("Parameters");
                    if (parametersNode != null && parametersNode.HasChildNodes)
                    {
                        outboundMapping.ErrorUpdateFlag.UpdateParaFromTable = parametersNode.GetAttributValue("FromTable");
                        if (outboundMapping.ErrorUpdateFlag.UpdateParaFromTable.IsNotEmptyTrim())
                        {
                            outboundMapping.ErrorUpdateFlag.DicUpdatePara = GetTableParameters(parametersNode);
                        }
                    }
                }
            }

            #endregion

            //赋值路由配置
            this.OutboundHttpConfig.HttpMiddlewareDto = mappingsNode.GetOutboundHttpMiddlewareDto(this.OutboundHttpConfig.HttpMiddlewareDto); //从配置中获取中间件dto
            //消息机器人
            var msgRobot = mappingsNode.GetMsgRobotSetting();
            // An existing RobotMsgSetting is kept unless the mapping declares its own.
            if (msgRobot != null)
                this.OutboundHttpConfig.RobotMsgSetting = msgRobot;

            // Assigned last, so an exception thrown earlier in this method leaves the previous
            // OutboundMapping in place.
            this.OutboundHttpConfig.OutboundMapping = outboundMapping;
        }

        /// <summary>
        /// Maps each Param's Name to its FromColumn. Returns null rather than an empty dictionary
        /// when there are no Param children, so callers have to check for null.
        /// </summary>
        private static Dictionary<string, string> GetTableParameters(XmlNode nodeParent)
        {
            var paramsNode = nodeParent.SelectNodes("Param");
            if (paramsNode == null || paramsNode.Count < 1)
                return null;

            var dicParameters = new Dictionary<string, string>();
            foreach (XmlNode node in paramsNode)
            {
                var name = node.GetAttributValue("Name");
                // A blank Name is skipped, and for repeated names the first one wins. For example,
                // id→ORDER_ID followed by id→X gives {id: ORDER_ID}. FromColumn itself may be
                // empty.
                if (name.IsEmpty() || dicParameters.ContainsKey(name))
                    continue;

                var fromcolumn = node.GetAttributValue("FromColumn");
                dicParameters.Add(name, fromcolumn);
            }

            return dicParameters;
        }

        #endregion

        #endregion
    }
}
