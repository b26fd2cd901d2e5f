/*
 * Turns configured SQL results into outbound payloads and database statements. GetOutboundData
 * runs a table's SQL after ReplaceSqlParam fills placeholders from the request, the parent row and
 * the last-read time. The XML and JSON builders then render each row and recurse into child tables
 * whose ParaFromTable names the current table. Along the way they collect success and error update
 * SQL for the caller to run later. GetDbData flattens parent and child rows into items for
 * database-to-database copying, which GetInsertSql and GetUpdateSql turn into statements.
 * CheckApiResult reads the flag, message and data from an API response, and the LastReadDataTime
 * pair stores and reads each interface's high-water mark.
 */
using ZALRAZO.Extensions;
using ZALRAZO.Models;
using ZALRAZO.Models.Enums;
using ZALRAZO.Models.Outbound;
using ZALRAZO.Models.Outbound.Db;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using System.Text.RegularExpressions;

namespace ZALRAZO.Common;

public static class OutboundHelper
{

    #region Sql获取数据,Http发送数据
    /// <summary>
    /// Returns null when there is no table config, no SQL or no data. It throws when no connection
    /// can be built. The connection is closed in finally, so it is released even when the query
    /// throws.
    /// </summary>
    public static DataTable GetOutboundData(WebWorkRequest request, OutboundDbMappingTableBase enTable, DbDto dbDto, LoggerEx logger, DataRow drParent = null)
    {
        IDbConnection conn = null;
        try
        {
            if (enTable == null || enTable.Sql.IsEmpty())
            {
                return null;
            }

            conn = DbHelper.GetDbConnection(dbDto);
            if (conn == null)
            {
                throw new Exception("构建数据库连接失败");
            }
            var sqlSource = enTable.Sql;
            // The parent row, when given, supplies values for child-table SQL through
            // enTable.DicParam.
            sqlSource = ReplaceSqlParam(request,sqlSource, enTable.ParaFromTable, enTable.DicParam, drParent, logger, dbDto.IsOracle);
            logger.Debug($"查询数据的sql是:" + sqlSource);
            var dtSource = conn.GetTableData(sqlSource);
            if (dtSource == null)
            {
                return null;
            }
            // The result table is named after the mapping table, because later steps find the
            // mapping by dr.Table.TableName and match ParaFromTable against the parent table's
            // name.
            dtSource.TableName = enTable.TableName;
            return dtSource;
        }
        finally
        {
            if (conn != null && conn.State != ConnectionState.Closed)
            {
                conn.Close();
            }
        }
    }

    public static string ReplaceSqlParam(WebWorkRequest request,string sql, string strFromTable, Dictionary<string, string> dicPara, DataRow drParent, LoggerEx logger, bool isOracle = false)
    {
        if (sql.IsEmpty())
        {
            return string.Empty;
        }

        // Request arguments are replaced even when there is no parent row.
        sql = request.ReplaceArg(sql, logger, isOracle);

        if (drParent.IsEmpty() || dicPara.IsEmpty())
        {
            return sql;
        }
        var dtParent = drParent.Table;
        // The ordinal != check means the table name must match exactly, case included.
        if (strFromTable.IsEmpty() || strFromTable != dtParent.TableName)
        {
            return sql;
        }

        foreach (var item in dicPara)
        {
            var key = item.Key;
            var value = item.Value;
            if (dtParent.Columns.Contains(value))
            {
                var updateValue = EscapeSqlValue(drParent.GetStringValue(value), isOracle);
                sql = sql.Replace(key, updateValue);
            }
        }

        return sql;
    }
    

    public static string ReplaceArg(this WebWorkRequest request, string sql, LoggerEx logger, bool isOracle = false)
    {
        if (request == null)
        {
            return sql;
        }
        sql = sql.Replace("@eventid@", EscapeSqlValue(request.EventId, isOracle), StringComparison.OrdinalIgnoreCase)
            .Replace("@ExArg1@", EscapeSqlValue(request.ExArg1, isOracle), StringComparison.OrdinalIgnoreCase)
            .Replace("@ExArg2@", EscapeSqlValue(request.ExArg2, isOracle), StringComparison.OrdinalIgnoreCase)
            .Replace("@ExArg3@", EscapeSqlValue(request.ExArg3, isOracle), StringComparison.OrdinalIgnoreCase)
            .Replace("@ExArg4@", EscapeSqlValue(request.ExArg4, isOracle), StringComparison.OrdinalIgnoreCase)
            .Replace("@ExArg5@", EscapeSqlValue(request.ExArg5, isOracle), StringComparison.OrdinalIgnoreCase)
            .Replace("@ExArg6@", EscapeSqlValue(request.ExArg6, isOracle), StringComparison.OrdinalIgnoreCase)
            .Replace("@ExArg7@", EscapeSqlValue(request.ExArg7, isOracle), StringComparison.OrdinalIgnoreCase)
            .Replace("@ExArg8@", EscapeSqlValue(request.ExArg8, isOracle), StringComparison.OrdinalIgnoreCase)
            .Replace("@ExArg9@", EscapeSqlValue(request.ExArg9, isOracle), StringComparison.OrdinalIgnoreCase)
            .Replace("@ExArg10@", EscapeSqlValue(request.ExArg10, isOracle), StringComparison.OrdinalIgnoreCase)
            .Replace("@UserID@", EscapeSqlValue(request.UserID, isOracle), StringComparison.OrdinalIgnoreCase)
            .Replace("@Operation@", EscapeSqlValue(request.Operation, isOracle), StringComparison.OrdinalIgnoreCase);
        // SqlWhere is inserted verbatim as a SQL fragment, prefixed with a new line and "AND ".
        // The template therefore needs its own WHERE before @SqlWhere@. Example: "A.STATUS=1"
        // becomes "AND A.STATUS=1" on its own line. A blank value just removes the placeholder.
        var sqlWhere = request.SqlWhere;
        if (sqlWhere.IsNotEmptyTrim())
        {
            sqlWhere = Environment.NewLine + "AND " + sqlWhere;
        }
        sql = sql.Replace("@SqlWhere@", sqlWhere, StringComparison.OrdinalIgnoreCase);
        // The last-read time is replaced last, and only this step may query the configuration
        // database.
        sql = request.ReplaceLastReadDataTime(sql, logger);
        return sql;
    }

    /// <summary>
    /// 值写入SQL的'...'中: 单引号写成两个;MySQL的反斜杠是转义符,也写成两个(Oracle不需要)
    /// </summary>
    private static string EscapeSqlValue(string value, bool isOracle)
    {
        // Null passes through as null. Example: a'b\c becomes a''b\\c for MySQL and a''b\c for
        // Oracle.
        value = value?.Replace("'", "''");
        return isOracle ? value : value?.Replace("\\", "\\\\");
    }

    public static string ReplaceLastReadDataTime(this WebWorkRequest request, string sql, LoggerEx logger)
    {
        // Skips the database lookup when there is no interface id or the SQL has no
        // @LastReadDataTime@ placeholder.
        if (request.Interface.IsEmptyTrim() || !sql.ContainsEx("@LastReadDataTime@", StringComparison.OrdinalIgnoreCase))
        {
            return sql;
        }

        var dateTime = OutboundHelper.GetLastReadDataTime(request.TTID,request.Interface, logger);

        // With no stored time, the placeholder becomes an empty string; otherwise ToFullString
        // formats the stored time.
        string dateTimeStr = dateTime == null ? string.Empty : dateTime.Value.ToFullString();

        sql = sql.Replace("@LastReadDataTime@", dateTimeStr, StringComparison.OrdinalIgnoreCase);
        return sql;
    }
    #endregion

    #region XML
    /// <summary>
    /// Renders one data row into an XML template in place and recurses into child rows. The mapping
    /// table is found by the row's table name, and its MappingNode locates the template element.
    /// Columns starting with TEMP_ are never written. The out lists collect update SQL depth first:
    /// child rows' statements come before this row's own.
    /// </summary>
    public static void MakeXmlDocByTemplate(OutboundHttpRequest request,
        XmlNode xmlNode,
        DataRow dr,
        OutboundMapping enMapping,
        DbDto conn,
        out List<string> listUpdateSql,
        out List<string> listErrorUpdateSql,
        bool isRemoveTemplate,
        LoggerEx logger)
    {
        listUpdateSql = new List<string>();
        listErrorUpdateSql = new List<string>();

        // Any missing input leaves the XML untouched and returns empty statement lists.
        if (xmlNode == null
            || dr.IsEmpty()
            || dr.Table.TableName.IsEmpty()
            || enMapping?.Template == null
            || enMapping?.DicTables == null
            )
        {
            return;
        }
        var dicTable = enMapping.DicTables;
        if (!dicTable.ContainsKey(dr.Table.TableName))
        {
            return;
        }
        var enTable = dicTable[dr.Table.TableName];
        if (enTable.MappingNode.IsEmpty())
        {
            return;
        }

        XmlNamespaceManager manager = null;

        // The namespace manager is built on the owning document's name table, because
        // XmlNamespaceManager needs the same NameTable as the nodes it is used with.
        if (!enMapping.Template.DicXmlNameSpace.IsEmpty())
        {
            var doc = xmlNode as XmlDocument;
            if (doc == null)
            {
                doc = xmlNode.OwnerDocument;
            }
            manager = new XmlNamespaceManager(doc.NameTable);
            foreach (var item in enMapping.Template.DicXmlNameSpace)
            {
                manager.AddNamespace(item.Key, item.Value);
            }
        }

        // The template path is tried relative to the current node first, then anywhere in the
        // document with "//". Example: on the document node, "Order" in <Orders><Order/></Orders>
        // only matches through "//Order".
        var template = xmlNode.SelectSingleNodeEx(enTable.MappingNode, manager);
        if (template == null)
        {
            template = xmlNode.SelectSingleNodeEx($"//{enTable.MappingNode}", manager);
        }
        if (template == null)
        {
            return;
        }
        // A template without a parent can be neither copied beside nor removed, so nothing is
        // rendered.
        if (template.ParentNode == null)
        {
            return;
        }
        XmlNode elementNew = null;
        // In no-parent mode the template element itself receives values. For each column, its
        // first matching child is cloned, filled and appended at the end of the template. The
        // original placeholder children stay in front until removal.
        if (enTable.IsNoParentNode)
        {
            foreach (DataColumn col in dr.Table.Columns)
            {
                if (col.ColumnName.StartsWith("TEMP_", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var node = template.SelectSingleNodeEx(col.ColumnName, manager);
                if (node != null)
                {
                    elementNew = node.Clone();
                    var value = dr.GetStringValue(col.ColumnName).RemoveImproperXmlChar();
                    elementNew.InnerText = value;
                    template.AppendChild(elementNew);
                }
            }
            if (elementNew != null)
            {
                // The parent of the last clone is the template. Later child rows are therefore
                // placed inside the template.
                elementNew = elementNew.ParentNode;
            }

        }
        else
        {
            // In normal mode the whole template is cloned and filled, trying a column's child
            // element first and then an attribute of the same name. The copy is appended as the
            // last child of the template's parent. Example: <Order><No/><Qty/></Order> with No=A1,
            // Qty=2 gives <Order><No>A1</No><Qty>2</Qty></Order>.
            elementNew = template.Clone();
            foreach (DataColumn col in dr.Table.Columns)
            {
                if (col.ColumnName.StartsWith("TEMP_", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var node = elementNew.SelectSingleNodeEx(col.ColumnName, manager);
                if (node == null)
                {
                    node = elementNew.SelectSingleNodeEx($"//{col.ColumnName}", manager);
                }
                var value = dr.GetStringValue(col.ColumnName).RemoveImproperXmlChar();
                if (node != null)
                {
                    node.InnerText = value;
                }
                else
                {
                    XmlAttribute att = elementNew.Attributes[col.ColumnName];
                    if (att != null)
                    {
                        att.Value = value;
                    }
                }
            }

            template.ParentNode.AppendChild(elementNew);
        }

        // When no column matched in no-parent mode, child rows go under the current node.
        if (elementNew == null)
        {
            elementNew = xmlNode;
        }

        // Callers pass true only for the last row of a table, so the blank template stays
        // available for the remaining sibling rows and then disappears.
        if (isRemoveTemplate)
        {
            if (enTable.IsNoParentNode)
            {
                foreach (DataColumn col in dr.Table.Columns)
                {
                    if (col.ColumnName.StartsWith("TEMP_", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // SelectSingleNodeEx returns the first match, which is the original
                    // placeholder, because the filled clones were appended after it.
                    var node = template.SelectSingleNodeEx(col.ColumnName);
                    if (node != null)
                    {
                        template.RemoveChild(node);
                    }
                }
            }
            else
            {
                template.ParentNode.RemoveChild(template);
            }
        }


        // Child tables are the ones whose ParaFromTable names this row's table. Their SQL is
        // filled from this row, and their rows render inside elementNew, the filled copy, so
        // nested templates are found within it.
        var listChildTable = enMapping.DicTables.Values.Where(t => t.ParaFromTable.CompareEx(dr.Table.TableName)).ToList();

        if (listChildTable.Any())
        {
            foreach (var childTable in listChildTable)
            {
                var dtChild = GetOutboundData(request, childTable, conn, logger, dr);
                if (dtChild.IsEmpty())
                {
                    // A required child table with no rows throws, which abandons the whole
                    // document for this top-level row.
                    if (childTable.IsNotEmpty)
                    {
                        throw new Exception($"表{childTable.TableName}的数据为空,设置要求不能为空,所以跳过.");
                    }
                    continue;
                }


                for (int i = 0; i < dtChild.Rows.Count; i++)
                {
                    var drChild = dtChild.Rows[i];
                    // The last child row removes its table's blank template.
                    MakeXmlDocByTemplate(request, elementNew, drChild, enMapping, conn, out var updateSql, out var errorUpdateSql, i == dtChild.Rows.Count - 1, logger);
                    if (!updateSql.IsEmpty())
                    {
                        listUpdateSql.AddRange(updateSql);
                    }
                    if (!errorUpdateSql.IsEmpty())
                    {
                        listErrorUpdateSql.AddRange(errorUpdateSql);
                    }
                }
            }
        }

        if (enMapping != null)
        {
            if (enMapping.SuccessUpdateFlag?.UpdateParaFromTable != null)
            {
                // Success and error statements are built only for the row whose table is the
                // flag's UpdateParaFromTable. They are filled from that row and escaped for Oracle
                // when the connection says so.
                if (enMapping.SuccessUpdateFlag.UpdateParaFromTable.CompareEx(dr.Table.TableName))
                {
                    var updateStr = ReplaceSqlParam(request, enMapping.SuccessUpdateFlag.Sql, enMapping.SuccessUpdateFlag.UpdateParaFromTable, enMapping.SuccessUpdateFlag.DicUpdatePara, dr, logger, conn?.IsOracle == true);
                    if (updateStr.IsNotEmpty())
                    {
                        listUpdateSql.Add(updateStr);
                    }
                }
            }
        }

        if (enMapping != null)
        {
            if (enMapping.ErrorUpdateFlag?.UpdateParaFromTable != null)
            {
                if (enMapping.ErrorUpdateFlag.UpdateParaFromTable.CompareEx(dr.Table.TableName))
                {
                    var updateStr = ReplaceSqlParam(request, enMapping.ErrorUpdateFlag.Sql, enMapping.ErrorUpdateFlag.UpdateParaFromTable, enMapping.ErrorUpdateFlag.DicUpdatePara, dr, logger, conn?.IsOracle == true);
                    if (updateStr.IsNotEmpty())
                    {
                        listErrorUpdateSql.Add(updateStr);
                    }
                }
            }
        }
    }

    /// <summary>
    /// 用模板中嵌入的@字段名@的字段值【当前行】替换其中对应的内容
    /// 目前只支持替换当前行.
    /// 用正则表达式来替换.
    /// </summary>
    /// <param name="strSource"></param>
    /// <param name="dr"></param>
    public static string ReplaceGlobalByTemplate(string strSource, DataRow dr)
    {
        // Returns the input unchanged for empty text or a missing row.
        if (strSource.IsEmpty() || dr.IsEmpty())
        {
            return strSource;
        }
        // The lookarounds do not consume the @ signs, so every stretch between two consecutive @
        // is a candidate. Example: "@A@x@B@" yields A, x and B. Candidates that are not column
        // names are skipped.
        var matches = Regex.Matches(strSource, @"(?<=@).*?(?=@)");
        if (matches == null || matches.Count < 1)
        {
            return strSource;
        }

        foreach (Match match in matches)
        {
            if (!dr.Table.Columns.Contains(match.Value))
            {
                continue;
            }
            // SecurityElement.Escape turns XML special characters into entities, so the value
            // cannot break the markup. Example: A&B becomes A&amp;B.
            var value = System.Security.SecurityElement.Escape(dr.GetStringValue(match.Value));
            strSource = strSource.Replace($"@{match.Value}@", value);
        }

        return strSource;
    }

    /// <summary>
    /// 批量获取
    /// </summary>
    /// <param name="request"></param>
    /// <param name="conn"></param>
    /// <param name="config"></param>
    /// <param name="listResult"></param>
    /// <param name="enTable"></param>
    /// <param name="dt"></param>
    /// <param name="logger"></param>
    public static void CreateXmlString(OutboundHttpRequest request, DbDto conn,
        OutboundMapping config,
        List<OutboundSqlResultHttp> listResult,
        OutboundMappingTable enTable,
        DataTable dt, LoggerEx logger)
    {
        // Rows are rendered in parallel. Each iteration parses its own XmlDocument from
        // TemplateStr, because one document cannot be shared across threads. Results reach
        // listResult under a lock in completion order, not row order. An exception from any row
        // surfaces from Parallel.ForEach as an AggregateException.
        if (config == null || config.Template == null || config.Template.TemplateStr.IsEmptyTrim())
        {
            return;
        }
        Parallel.ForEach(dt.AsEnumerable(), dr =>
        {
            if (enTable.MappingNode.IsEmpty())
            {
                return;
            }
            XmlDocument xmlTemplate = new XmlDocument();
            xmlTemplate.LoadXml(config.Template.TemplateStr);
            // true removes the blank template once this single top-level row is rendered.
            MakeXmlDocByTemplate(request, xmlTemplate, dr, config, conn, out var listUpdateSql, out var listErrorUpdateSql, true, logger);
            string xmlValue = xmlTemplate.InnerXml;
            // Row-level @COLUMN@ markers are replaced after template filling, over the whole
            // serialized document.
            xmlValue = ReplaceGlobalByTemplate(xmlValue, dr);
            if (xmlValue.IsEmpty())
            {
                return;
            }
            lock (listResult)
            {
                listResult.Add(new OutboundSqlResultHttp
                {
                    SuccessUpdateSql = listUpdateSql,
                    ErrorUpdateSql = listErrorUpdateSql,
                    HttRequestStr = xmlValue,
                    Db = conn,
                });
            }
        });
    }
    #endregion

    #region Json
    /// <summary>
    /// Serializes a DataTable to an XML string with XmlSerializer. The writer is closed before
    /// reading the builder, so buffered output is flushed into it.
    /// </summary>
    private static string SerializeDataTableXml(DataTable pDt)
    {
        // 序列化DataTable
        StringBuilder sbStr = new StringBuilder();
        XmlWriter xmlWriter = XmlWriter.Create(sbStr);

        XmlSerializer xmlSerializer = new XmlSerializer(typeof(DataTable));
        xmlSerializer.Serialize(xmlWriter, pDt);
        xmlWriter.Close(); 
        return sbStr.ToString();
    }

    /// <summary>
    /// 批量获取
    /// </summary>
    /// <param name="request"></param>
    /// <param name="conn"></param>
    /// <param name="config"></param>
    /// <param name="listResult"></param>
    /// <param name="logger"></param>
    public static void CreateJsonString(OutboundHttpRequest request, DbDto conn, OutboundMapping config, List<OutboundSqlResultHttp> listResult, OutboundMappingTable enTable, DataTable dt, LoggerEx logger)
    {
        // Renders each row as one JSON payload in parallel, each with its own StringBuilder.
        // MakeJsonByDr writes only the properties and child arrays, so the wrapper is opened here
        // and closed below in mirror order. Example: MappingNode "data", IsArray, row NO=1 (Int32)
        // gives {"data":[{"NO":1}]}; without MappingNode and IsArray, the row is just {"NO":1}.
        // Result order follows completion, not row order.
        if (config == null)
        {
            return;
        }
        Parallel.ForEach(dt.AsEnumerable(), dr =>
        {
            StringBuilder sbJson = new StringBuilder();
            if (enTable.MappingNode.IsNotEmpty())
            {
                sbJson.Append('{');
                sbJson.Append("\"" + enTable.MappingNode + "\":");
                if (enTable.IsArray)
                {
                    sbJson.Append('[');
                }
                sbJson.Append('{');
            }
            else
            {
                if (enTable.IsArray)
                {
                    sbJson.Append('[');
                }
                else
                {
                    // With IsNoParentNode the properties are written bare, with no enclosing
                    // braces.
                    if (!enTable.IsNoParentNode)
                    {
                        sbJson.Append('{');
                    }
                }

            }

            MakeJsonByDr(request, dr, config, conn, sbJson, out var listUpdateSql, out var listErrorUpdateSql, logger);

            if (enTable.MappingNode.IsNotEmpty())
            {
                if (enTable.IsArray)
                {
                    sbJson.Append("}]");
                }
                sbJson.Append('}');
                sbJson.Append('}');
            }
            else
            {
                if (enTable.IsArray)
                {
                    sbJson.Append(']');
                }
                else
                {
                    if (!enTable.IsNoParentNode)
                    {
                        sbJson.Append('}');
                    }
                }
            }
            var strResult = sbJson.ToString();
            // Only a no-parent row with no written properties can end up empty here.
            if (strResult.IsEmpty())
            {
                return;
            }
            lock (listResult)
            {
                listResult.Add(new OutboundSqlResultHttp
                {
                    SuccessUpdateSql = listUpdateSql,
                    ErrorUpdateSql = listErrorUpdateSql,
                    HttRequestStr = strResult,
                    Db = conn,
                });
            }
        });
    }

    /// <summary>
    /// Appends this row's comma-separated "name":value pairs to sbJson without braces, then each
    /// child table. Example: NO (String) A"1, QTY (Int32) 5 and CONVERT_BOOL_OK true give
    /// "NO":"A\"1","QTY":5,"OK":true. The out lists gather update SQL, children first.
    /// </summary>
    public static void MakeJsonByDr(OutboundHttpRequest request, DataRow dr,
        OutboundMapping enMapping,
        DbDto conn,
        StringBuilder sbJson,
        out List<string> listUpdateSql,
        out List<string> listErrorUpdateSql, LoggerEx logger)
    {
        listUpdateSql = new List<string>();
        listErrorUpdateSql = new List<string>();
        if (dr.IsEmpty() || dr.Table.TableName.IsEmpty() || enMapping?.DicTables == null)
        {
            return;
        }
        var dicTable = enMapping.DicTables;
        if (!dicTable.ContainsKey(dr.Table.TableName))
        {
            return;
        }

        foreach (DataColumn col in dr.Table.Columns)
        {
            var colName = col.ColumnName;
            string strValue = string.Empty;
            // The prefix is stripped and the remaining name is emitted by the normal rules below,
            // including the TEMP_ skip.
            if (colName.StartsWith("temp_columnName_", StringComparison.OrdinalIgnoreCase))
            {
                colName = colName.Replace("temp_columnName_", string.Empty, StringComparison.OrdinalIgnoreCase);
            }
            else if (colName.StartsWith("CONVERT_BOOL_", StringComparison.OrdinalIgnoreCase))
            {
                colName = colName.Replace("CONVERT_BOOL_", string.Empty, StringComparison.OrdinalIgnoreCase);
                // The prefix is stripped, and the value is written unquoted as true or false.
                strValue = dr.GetBoolValue(col.ColumnName) ? "true" : "false";
                sbJson.Append($@"""{colName}"":{strValue},");
                continue;
            }
            else if (colName.StartsWith("JSONSTR_", StringComparison.OrdinalIgnoreCase))
            {
                // The column value is inserted raw and unquoted, so it must already be valid JSON.
                colName = colName.Replace("JSONSTR_", string.Empty, StringComparison.OrdinalIgnoreCase);
                strValue = dr.GetStringValue(col.ColumnName);
                sbJson.Append($@"""{colName}"":{strValue},");
                continue;
            }
            else if (colName.CompareEx("temp_split"))
            {
                // Drops the trailing comma and writes "},{". This closes the current object and
                // opens a new one, splitting one row into consecutive objects inside the
                // surrounding brackets.
                sbJson.Remove(sbJson.Length - 1, 1);
                sbJson.Append("},{");
                continue;
            }

            if (!colName.StartsWith("TEMP_", StringComparison.OrdinalIgnoreCase))
            {
                sbJson.Append($@"""{colName}"":");
                // Decimal, Single, Double and Int64 go through GetDecimalValue, and Int32 through
                // GetintValue, both unquoted. Every other type, dates included, becomes a quoted
                // JSON string through JsonConvert.ToString, which also escapes it.
                switch (col.DataType.Name)
                {
                    case "Decimal":
                    case "Single":
                    case "Double":
                    case "Int64":
                        strValue = dr.GetDecimalValue(col.ColumnName).ToString();
                        break;
                    case "Int32":
                        var intValue = dr.GetintValue(col.ColumnName);
                        strValue = intValue.ToString();
                        break;
                    case "String":
                    default:
                        var str = dr.GetStringValue(col.ColumnName);
                        strValue = Newtonsoft.Json.JsonConvert.ToString(str);
                        break;
                }
                sbJson.Append(strValue);
                sbJson.Append(',');
            }

        }

        if (sbJson.Length > 0)
        {
            // The last property's trailing comma is removed, so child tables must add their own
            // leading comma.
            if (sbJson[^1] == ',')
            {
                sbJson.Remove(sbJson.Length - 1, 1);
            }

        }

        // Only tables whose ParaFromTable equals this table's name with ordinal equality are
        // treated as children. Their SQL is filled from this row.
        var listChildTable = enMapping.DicTables.Values.Where(t => t.ParaFromTable == dr.Table.TableName).ToList();
        if (listChildTable.Any())
        {
            foreach (var childTable in listChildTable)
            {
                var dtChild = GetOutboundData(request, childTable, conn, logger, dr);
                if (dtChild.IsEmpty())
                {
                    if (childTable.IsNotEmpty)
                    {
                        throw new Exception($"表{childTable.TableName}的数据为空,设置要求不能为空,所以跳过.");
                    }
                    continue;
                }
                // Brackets are written when there are several rows or the table is marked IsArray.
                // A single row of a non-array table becomes a plain object. Example: two rows of
                // MappingNode "Lines" give ,"Lines":[{"SKU":"X"},{"SKU":"Y"}].
                var isMoreRow = dtChild.Rows.Count > 1 || childTable.IsArray;

                if (childTable.MappingNode.IsNotEmptyTrim())
                {
                    // The leading comma assumes the parent object already holds at least one
                    // property.
                    sbJson.Append($",\"{childTable.MappingNode}\":");
                }

                if (isMoreRow)
                {
                    sbJson.Append('[');
                }
                for (int i = 0; i < dtChild.Rows.Count; i++)
                {
                    // The child's braces are written here, because MakeJsonByDr never writes its
                    // own.
                    sbJson.Append('{');
                    var drChild = dtChild.Rows[i];
                    MakeJsonByDr(request, drChild, enMapping, conn, sbJson, out var updateSql, out var errorUpdateSql, logger);
                    sbJson.Append("},");
                    if (!updateSql.IsEmpty())
                    {
                        listUpdateSql.AddRange(updateSql);
                    }
                    if (!errorUpdateSql.IsEmpty())
                    {
                        listErrorUpdateSql.AddRange(errorUpdateSql);
                    }

                    //移除多余的","符号
                    if (i == dtChild.Rows.Count - 1)
                    {
                        sbJson.Remove(sbJson.Length - 1, 1);
                    }
                }
                if (isMoreRow)
                {
                    sbJson.Append(']');
                }
            }
        }
        if (enMapping != null)
        {
            if (enMapping.SuccessUpdateFlag?.UpdateParaFromTable != null)
            {
                // As in the XML builder, each flag's statement is built only for the row of its
                // UpdateParaFromTable table.
                if (enMapping.SuccessUpdateFlag.UpdateParaFromTable.CompareEx(dr.Table.TableName))
                {
                    var updateStr = ReplaceSqlParam(request, enMapping.SuccessUpdateFlag.Sql, enMapping.SuccessUpdateFlag.UpdateParaFromTable, enMapping.SuccessUpdateFlag.DicUpdatePara, dr, logger, conn?.IsOracle == true);
                    if (updateStr.IsNotEmpty())
                    {
                        listUpdateSql.Add(updateStr);
                    }
                }
            }
        }

        if (enMapping != null)
        {
            if (enMapping.ErrorUpdateFlag?.UpdateParaFromTable != null)
            {
                if (enMapping.ErrorUpdateFlag.UpdateParaFromTable.CompareEx(dr.Table.TableName))
                {
                    var updateStr = ReplaceSqlParam(request, enMapping.ErrorUpdateFlag.Sql, enMapping.ErrorUpdateFlag.UpdateParaFromTable, enMapping.ErrorUpdateFlag.DicUpdatePara, dr, logger, conn?.IsOracle == true);
                    if (updateStr.IsNotEmpty())
                    {
                        listErrorUpdateSql.Add(updateStr);
                    }
                }
            }
        }
    }

    #endregion

    #region CheckApiReturnResult


    /// <summary>
    /// A blank response throws ArgumentException. XmlApplication and XmlText go to the XML checker,
    /// and every other content type is parsed as JSON.
    /// </summary>
    public static ApiResultDtoStr CheckApiResult(ContentTypeEnum contentType, string apiResult, string flagNodeName = "", string flagValue = "", string msgNodeName = "", string DataNodeName = "")
    {
        if (apiResult.IsEmptyTrim())
        {
            throw new ArgumentException("apiResult不能为空!");
        }
        switch (contentType)
        {
            case ContentTypeEnum.XmlApplication:
            case ContentTypeEnum.XmlText:
                return CheckXmlResult(apiResult, flagNodeName, flagValue, msgNodeName, DataNodeName);
            default:
                return CheckJsonResult(apiResult, flagNodeName, flagValue, msgNodeName, DataNodeName);
        }

    }
    /// <summary>
    /// Malformed XML throws from LoadXml. The flag element is searched anywhere in the document: a
    /// configured name first, otherwise Success, Ok and Flag, in that order. The message is
    /// searched as given, then upper and lower case, then message and MESSAGE, with "msg" as the
    /// default name. Example:
    /// &lt;R&gt;&lt;Success&gt;true&lt;/Success&gt;&lt;msg&gt;saved&lt;/msg&gt;&lt;Data&gt;42&lt;/Data&gt;&lt;/R&gt;
    /// with DataNodeName "Data" succeeds with Msg "saved" and Result "42".
    /// </summary>
    public static ApiResultDtoStr CheckXmlResult(string strResponse, string flagName = "", string flagValue = "", string msgNodeName = "", string DataNodeName = "")
    {
        var xmlResponse = new XmlDocument();
        xmlResponse.LoadXml(strResponse);
        if (msgNodeName.IsEmptyTrim())
        {
            msgNodeName = "msg";
        }

        //1 获取标识
        XmlNode nodeFlag;
        if (flagName.IsNotEmptyTrim())
        {
            nodeFlag = xmlResponse.SelectSingleNodeEx($"//{flagName}");
        }
        else
        {
            nodeFlag = xmlResponse.SelectSingleNodeEx("//Success");
            if (nodeFlag == null)
            {
                nodeFlag = xmlResponse.SelectSingleNodeEx("//Ok");
            }
            if (nodeFlag == null)
            {
                nodeFlag = xmlResponse.SelectSingleNodeEx("//Flag");
            }
        }


        var nodeMsg = xmlResponse.SelectSingleNodeEx($"//{msgNodeName}");
        if (nodeMsg == null)
        {
            nodeMsg = xmlResponse.SelectSingleNodeEx($"//{msgNodeName.ToUpper()}");
        }
        if (nodeMsg == null)
        {
            nodeMsg = xmlResponse.SelectSingleNodeEx($"//{msgNodeName.ToLower()}");
        }
        if (nodeMsg == null)
        {
            nodeMsg = xmlResponse.SelectSingleNodeEx($"//message");
        }
        if (nodeMsg == null)
        {
            nodeMsg = xmlResponse.SelectSingleNodeEx($"//MESSAGE");
        }
        string msg = string.Empty;
        if (nodeMsg != null)
        {
            // An element's own text is preferred, and a child or attribute named value is the
            // fallback for both message and flag.
            msg = nodeMsg.GetNodeValue();
            if (msg.IsEmptyTrim())
            {
                msg = nodeMsg.GetChildNodeOrAttrValue("value");
            }
        }

        // A missing or blank flag always counts as failure, keeping any message that was found.
        if (nodeFlag == null)
        {
            return ApiResultDtoStr.CreateFailResult(msg);
        }
        var flag = nodeFlag.GetNodeValue();
        if (flag.IsEmptyTrim())
        {
            flag = nodeFlag.GetChildNodeOrAttrValue("value");
        }
        if (flag.IsEmptyTrim())
        {
            return ApiResultDtoStr.CreateFailResult(msg);
        }
        bool suc;
        // A configured flagValue replaces the default accepted set of true, ok, y and 成功.
        if (flagValue.IsNotEmptyTrim())
        {
            suc = flag.CompareEx(flagValue.Trim());
        }
        else
        {
            suc = flag.CompareEx("true") || flag.CompareEx("ok") || flag.CompareEx("y") || flag.CompareEx("成功");
        }


        var result = string.Empty;
        if (DataNodeName.IsNotEmptyTrim())
        {
            var nodeResult = xmlResponse.SelectSingleNodeEx($"//{DataNodeName}");
            if (nodeResult == null)
            {
                nodeResult = xmlResponse.SelectSingleNodeEx($"//{DataNodeName.ToUpper()}");
            }
            if (nodeResult == null)
            {
                nodeResult = xmlResponse.SelectSingleNodeEx($"//{DataNodeName.ToLower()}");
            }
            if (nodeResult != null)
            {
                result = nodeResult.GetNodeValue();
            }
        }
        // The data value is returned only on success, and a failure result carries just the
        // message.
        if (suc)
        {
            var successResult = ApiResultDtoStr.CreateSuccessResult("");
            successResult.Msg = msg;
            successResult.Result = result;
            return successResult;
        }
        return ApiResultDtoStr.CreateFailResult(msg);
    }

    /// <summary>
    /// JObject.Parse requires a top-level object and throws on anything else. Candidate names are
    /// tried in the listed spellings, each through GetDeepListStringValue, which can return several
    /// values.
    /// </summary>
    public static ApiResultDtoStr CheckJsonResult(string strResponse, string flagName = "", string flagValue = "", string msgNodeName = "", string DataNodeName = "")
    {
        var jObject = JObject.Parse(strResponse);
        if (msgNodeName.IsEmptyTrim())
        {
            msgNodeName = "msg";
        }
        //1 获取标识
        List<string> listFlag;
        if (flagName.IsNotEmptyTrim())
        {
            listFlag = jObject.GetDeepListStringValue(flagName);
        }
        else
        {
            listFlag = jObject.GetDeepListStringValue("Success");
            if (listFlag.IsEmpty())
            {
                listFlag = jObject.GetDeepListStringValue("SUCCESS");
            }
            if (listFlag.IsEmpty())
            {
                listFlag = jObject.GetDeepListStringValue("success");
            }
            if (listFlag.IsEmpty())
            {
                listFlag = jObject.GetDeepListStringValue("Ok");
            }
            if (listFlag.IsEmpty())
            {
                listFlag = jObject.GetDeepListStringValue("OK");
            }
            if (listFlag.IsEmpty())
            {
                listFlag = jObject.GetDeepListStringValue("ok");
            }
            if (listFlag.IsEmpty())
            {
                listFlag = jObject.GetDeepListStringValue("Flag");
            }
            if (listFlag.IsEmpty())
            {
                listFlag = jObject.GetDeepListStringValue("FLAG");
            }
            if (listFlag.IsEmpty())
            {
                listFlag = jObject.GetDeepListStringValue("flag");
            }
        }

        var listMsg = jObject.GetDeepListStringValue(msgNodeName);
        if (listMsg.IsEmpty())
        {
            listMsg = jObject.GetDeepListStringValue(msgNodeName.ToUpper());
        }
        if (listMsg.IsEmpty())
        {
            listMsg = jObject.GetDeepListStringValue(msgNodeName.ToLower());
        }
        if (listMsg.IsEmpty())
        {
            listMsg = jObject.GetDeepListStringValue("Message");
        }
        if (listMsg.IsEmpty())
        {
            listMsg = jObject.GetDeepListStringValue("MESSAGE");
        }
        if (listMsg.IsEmpty())
        {
            listMsg = jObject.GetDeepListStringValue("message");
        }

        // Every matching message value is kept and joined with ";".
        var msg = listMsg.Join(";");

        if (listFlag.IsEmpty())
        {
            return ApiResultDtoStr.CreateFailResult(msg);
        }
        bool suc;

        if (flagValue.IsNotEmptyTrim())
        {
            // All found flag values must match, so one failing flag among several fails the whole
            // response.
            suc = listFlag.All(s => s.CompareEx(flagValue.Trim()));
        }
        else
        {
            suc = listFlag.All(s => s.CompareEx("true") || s.CompareEx("ok") || s.CompareEx("y") || s.CompareEx("成功"));
        }

        List<string> listResult = new List<string>();
        if (DataNodeName.IsNotEmptyTrim())
        {
            listResult = jObject.GetDeepListStringValue(DataNodeName);
            if (listResult.IsEmpty())
            {
                listResult = jObject.GetDeepListStringValue(DataNodeName.ToUpper());
            }
            if (listResult.IsEmpty())
            {
                listResult = jObject.GetDeepListStringValue(DataNodeName.ToLower());
            }
        }
        if (suc)
        {
            var successResult = ApiResultDtoStr.CreateSuccessResult("");
            successResult.Msg = msg;
            // Data values are joined with ";" like the messages.
            successResult.Result = listResult.Join(";");
            return successResult;
        }

        return ApiResultDtoStr.CreateFailResult(msg);
    }
    #endregion

    #region DB获取数据
    /// <summary>
    /// 批量获取
    /// </summary>
    /// <param name="request"></param>
    /// <param name="logger"></param>
    public static List<OutboundSqlResultDb> GetDbData(OutboundDbRequest request,
        OutboundDbConfig config,
        DbDto connSource,
        OutboundDbMappingTable enTable,
        LoggerEx logger,
        DataRow drParent = null)
    {
        // Flattens a table's rows, and recursively its child tables' rows, into items for
        // database-to-database transfer. It returns null when the table is not in the mapping, or
        // when it has no rows and is not required. A required table with no rows throws.
        if (config == null ||
            enTable.TableName.IsEmpty() ||
            config.Mapping?.DicTables == null)
        {
            return null;
        }
        if (!config.Mapping.DicTables.ContainsKey(enTable.TableName))
        {
            return null;
        }

        var dtData = GetOutboundData(request, enTable, connSource, logger, drParent);
        if (dtData.IsEmpty())
        {
            if (enTable.IsNotEmpty)
            {
                throw new Exception($"表{enTable.TableName}的数据为空,设置要求不能为空,所以跳过.");
            }
            return null;
        }
        // The table name must equal enTable.TableName so that the ReplaceSqlParam calls below,
        // which pass that name as the source table, read this row.
        dtData.TableName = enTable.TableName;

        List<OutboundSqlResultDb> list = new List<OutboundSqlResultDb>();



        for (int rowIndex = 0; rowIndex < dtData.Rows.Count; rowIndex++)
        {
            var dr = dtData.Rows[rowIndex];
            // Each item gets its own Clone() of the source and target DbDto. RowIndex is 1-based
            // within this table's result.
            var singleItem = new OutboundSqlResultDb
            {
                SourceDb = connSource.Clone(),
                Db = config.TargetDb.Clone(),
                DrData = dr,
                MappingTable = enTable,
                RowIndex = rowIndex + 1
            };
            list.Add(singleItem);

            #region 子表数据获取,不支持多级子表(目前从数据库获取)
            var listChildTable = config.Mapping.DicTables.Values.Where(t => t.ParaFromTable == enTable.TableName).ToList();
            if (listChildTable.Any())
            {
                foreach (var childTable in listChildTable)
                {
                    // Child items are added right after their parent item, so the list runs
                    // parent, its children, next parent. The current row is passed as drParent to
                    // fill the child SQL.
                    var listChildResult = GetDbData(request, config, connSource, childTable, logger, dr);
                    if (listChildResult.IsNotEmpty())
                    {
                        list.AddRange(listChildResult); 
                    }
                }
            }
            #endregion

            if (enTable?.SuccessUpdateFlag?.UpdateParaFromTable != null)
            {
                if (enTable.SuccessUpdateFlag.UpdateParaFromTable.CompareEx(enTable.TableName))
                {
                    // Success and error statements are escaped for the source database's dialect,
                    // while the existence check below is escaped for the target's.
                    var updateStr = ReplaceSqlParam(request, enTable.SuccessUpdateFlag.Sql, enTable.SuccessUpdateFlag.UpdateParaFromTable, enTable.SuccessUpdateFlag.DicUpdatePara, dr, logger, connSource.IsOracle);
                    if (updateStr.IsNotEmpty())
                    {
                        singleItem.SuccessUpdateSql ??= new List<string>();
                        singleItem.SuccessUpdateSql.Add(updateStr);
                    }
                }
            }
            if (enTable?.ErrorUpdateFlag?.UpdateParaFromTable != null)
            {
                if (enTable.ErrorUpdateFlag.UpdateParaFromTable.CompareEx(enTable.TableName))
                {
                    var updateStr = ReplaceSqlParam(request, enTable.ErrorUpdateFlag.Sql, enTable.ErrorUpdateFlag.UpdateParaFromTable, enTable.ErrorUpdateFlag.DicUpdatePara, dr, logger, connSource.IsOracle);
                    if (updateStr.IsNotEmpty())
                    {
                        singleItem.ErrorUpdateSql ??= new List<string>();
                        singleItem.ErrorUpdateSql.Add(updateStr);
                    }
                }
            }

            #region 存在性检查
            if (enTable?.CheckExists != null && enTable.CheckExists.Sql.IsNotEmptyTrim())
            {
                // The existence check is filled from this row's own columns, because the
                // source-table name passed is this table's.
                var checkExistsSql = ReplaceSqlParam(request, enTable.CheckExists.Sql, enTable.TableName, enTable.CheckExists.DicUpdatePara, dr, logger, config.TargetDb.IsOracle);
                if (checkExistsSql.IsNotEmpty())
                {
                    singleItem.CheckExistsSql =checkExistsSql;
                }
            }
            #endregion
        }


        return list;
    }

    /// <summary>
    /// Builds one INSERT into the schema-qualified target table. The column list and the value list
    /// both skip the schema column and TEMP_ columns, so their positions line up. Example: NAME
    /// O'Neil (string) and QTY 3 (int) into T give INSERT INTO T ( NAME,QTY ) VALUES( 'O''Neil',3
    /// ). The statement ends with a new line, so concatenated statements stay on separate lines.
    /// </summary>
    public static string GetInsertSql(OutboundDbMappingTable enTable, DataRow dr, bool isOracle = false)
    {
        var sqlInsert = new StringBuilder();
        sqlInsert.Append($" INSERT INTO  ");
        sqlInsert.Append(GetTargetSchemaAndTableName(enTable, dr));
        sqlInsert.Append(" ( ");

        string joinColumn = string.Join(",", dr.Table.Columns.Cast<DataColumn>()
            .Where(col => !col.ColumnName.CompareEx(enTable.TargetSchemaCloumnName) && !col.ColumnName.StartsWith("TEMP_", StringComparison.OrdinalIgnoreCase))
            .Select(col => col.ColumnName).ToArray());
        sqlInsert.Append(joinColumn);
        sqlInsert.Append($" )  VALUES( ");
        var isFirst = true;
        foreach (DataColumn col in dr.Table.Columns)
        {
            if (col.ColumnName.IsEmpty() || col.ColumnName.CompareEx(enTable.TargetSchemaCloumnName) || col.ColumnName.ToUpper().StartsWith("TEMP_"))
            {
                //属性列跳过
                continue;
            }
            if (!isFirst)
            {
                sqlInsert.Append(',');
            }
            isFirst = false;
            if (col.DataType == typeof(string))
            {
                sqlInsert.AppendFormat("'{0}'", EscapeSqlValue(dr.GetStringValue(col.ColumnName), isOracle));
            }
            else if (col.DataType == typeof(DateTime))
            {
                var value = dr.GetDateTimeValue(col.ColumnName);
                if (isOracle)
                {
                    // For Oracle a null date is written as the current time, through to_date with
                    // the matching 24-hour mask.
                    sqlInsert.AppendFormat("to_date('{0}','yyyy-MM-dd HH24:mi:ss')", dr.GetDateTimeValue(col.ColumnName, DateTime.Now).Value.ToString("yyyy-MM-dd HH:mm:ss"));
                }
                else
                {
                    // For other databases a null date gives ''.
                    sqlInsert.AppendFormat("'{0}'", value?.ToString("yyyy-MM-dd HH:mm:ss"));
                }
            }
            else if (col.DataType == typeof(TimeSpan))
            {
                // TimeSpan columns are always written as an empty string.
                sqlInsert.Append("''");
            }
            else if (col.DataType == typeof(decimal))
            {
                sqlInsert.Append(dr.GetDecimalValue(col.ColumnName));
            }
            else if (col.DataType == typeof(double))
            {
                sqlInsert.Append(dr.GetDecimalValue(col.ColumnName));
            }
            else if (col.DataType == typeof(int))
            {
                sqlInsert.Append(dr.GetintValue(col.ColumnName));
            }
            else
            {
                sqlInsert.Append(GetOtherSqlValue(dr, col, isOracle));
            }
        }
        sqlInsert.Append($" ) ");
        sqlInsert.Append(Environment.NewLine);
        return sqlInsert.ToString();
    }

    /// <summary>
    /// 从datatable获取批量更新sql
    /// </summary>
    /// <param name="dr"></param>
    /// <returns></returns>
    public static string GetUpdateSql(OutboundDbMappingTable enTable, DataRow dr, bool isOracle = false)
    {
        // Throws unless key columns, IsUpdate and UpdateColumns are all set. Every update and key
        // column name must exist in the row's table, because each one is looked up with
        // Columns[name]. Example: UpdateColumns [QTY] and keys [NO] with NO=A, QTY=5 give UPDATE T
        // SET QTY=5 WHERE NO='A'.
        if (enTable.KeyColumnName.IsEmpty() || !enTable.IsUpdate || enTable.UpdateColumns.IsEmpty())
        {
            throw new Exception("KeyColumnName设置为空,或者IsUpdate设置为N,或UpdateColumns未设置,所以不能更新!");
        }
        var sqlUpdate = new StringBuilder();
        sqlUpdate.Append($" UPDATE ");
        sqlUpdate.Append(GetTargetSchemaAndTableName(enTable, dr));
        sqlUpdate.Append($" SET ");
        bool isFirst = true;
        var setCols = enTable.UpdateColumns;
        if (setCols.IsEmpty())
        {
            setCols = dr.Table.Columns.Cast<DataColumn>()
                .Where(col => !col.ColumnName.CompareEx(enTable.TargetSchemaCloumnName) 
                 && !col.ColumnName.StartsWith("TEMP", StringComparison.OrdinalIgnoreCase)
                 && !enTable.KeyColumnName.Contains(col.ColumnName)).Select(col => col.ColumnName).ToList();
        }
        // Values are formatted by the same type rules as GetInsertSql, except that a null Oracle
        // date becomes to_date('') here.
        foreach (var columnName in setCols)
        {
            if (!isFirst)
            {
                sqlUpdate.Append(',');
            }
            isFirst = false;
            var col = dr.Table.Columns[columnName];
            if (col.DataType == typeof(string))
            {
                sqlUpdate.Append($"{col.ColumnName}='{EscapeSqlValue(dr.GetStringValue(col.ColumnName), isOracle)}'");

            }
            else if (col.DataType == typeof(DateTime))
            {
                var value = dr.GetDateTimeValue(col.ColumnName);
                if (isOracle)
                {
                    sqlUpdate.Append($@"{col.ColumnName}=to_date('{value?.ToString("yyyy-MM-dd HH:mm:ss")}','yyyy-MM-dd HH24:mi:ss')");
                }
                else
                {
                    sqlUpdate.Append($"{col.ColumnName}='{value?.ToString("yyyy-MM-dd HH:mm:ss")}'");
                }
            }
            else if (col.DataType == typeof(TimeSpan))
            {
                sqlUpdate.Append($"{col.ColumnName}=''");
            }
            else if (col.DataType == typeof(decimal))
            {
                sqlUpdate.Append($"{col.ColumnName}={dr.GetDecimalValue(col.ColumnName)}");
            }
            else if (col.DataType == typeof(double))
            {
                sqlUpdate.Append($"{col.ColumnName}={dr.GetDecimalValue(col.ColumnName)}");
            }
            else if (col.DataType == typeof(int))
            {
                sqlUpdate.Append($"{col.ColumnName}={dr.GetintValue(col.ColumnName)}");
            }
            else
            {
                sqlUpdate.Append($"{col.ColumnName}={GetOtherSqlValue(dr, col, isOracle)}");
            }
        }
        sqlUpdate.Append(" WHERE ");
        isFirst = true;
        // Every key column is ANDed into the WHERE clause, formatted by the same rules as the SET
        // part.
        foreach (var keyColumnName in enTable.KeyColumnName)
        {
            if (!isFirst)
            {
                sqlUpdate.Append(" AND ");
            }
            isFirst = false;
            var col = dr.Table.Columns[keyColumnName];
            if (col.DataType == typeof(string))
            {
                sqlUpdate.Append($"{col.ColumnName}='{EscapeSqlValue(dr.GetStringValue(col.ColumnName), isOracle)}'");

            }
            else if (col.DataType == typeof(DateTime))
            {
                var value = dr.GetDateTimeValue(col.ColumnName);
                if (isOracle)
                {
                    sqlUpdate.Append($"{col.ColumnName}=to_date('{value?.ToString("yyyy-MM-dd HH:mm:ss")}','yyyy-MM-dd HH24:mi:ss')");
                }
                else
                {
                    sqlUpdate.Append($"{col.ColumnName}='{value?.ToString("yyyy-MM-dd HH:mm:ss")}'");
                }

            }
            else if (col.DataType == typeof(TimeSpan))
            {
                sqlUpdate.Append($"{col.ColumnName}=''");
            }
            else if (col.DataType == typeof(decimal))
            {
                sqlUpdate.Append($"{col.ColumnName}={dr.GetDecimalValue(col.ColumnName)}");
            }
            else if (col.DataType == typeof(double))
            {
                sqlUpdate.Append($"{col.ColumnName}={dr.GetDecimalValue(col.ColumnName)}");
            }
            else if (col.DataType == typeof(int))
            {
                sqlUpdate.Append($"{col.ColumnName}={dr.GetintValue(col.ColumnName)}");
            }
            else
            {
                sqlUpdate.Append($"{col.ColumnName}={GetOtherSqlValue(dr, col, isOracle)}");
            }

        }
        sqlUpdate.Append(Environment.NewLine);
        return sqlUpdate.ToString();
    }

    /// <summary>
    /// 上面未列出类型的列值: 空值为NULL,bool为1/0,数字(及byte[])照旧原样,其余(如Guid)按字符串加引号
    /// </summary>
    private static string GetOtherSqlValue(DataRow dr, DataColumn col, bool isOracle)
    {
        // Examples: a true bool gives 1, a long 7 gives 7, and a Guid is quoted and escaped.
        // Primitive types are written unquoted, char included.
        if (dr.IsNull(col))
        {
            return "NULL";
        }
        if (col.DataType == typeof(bool))
        {
            return dr.GetBoolValue(col.ColumnName) ? "1" : "0";
        }
        var value = dr.GetStringValue(col.ColumnName);
        return col.DataType.IsPrimitive || col.DataType == typeof(byte[]) ? value : $"'{EscapeSqlValue(value, isOracle)}'";
    }

    public static string GetTargetSchemaAndTableName(OutboundDbMappingTable enTable, DataRow dr)
    {
        // The schema comes from a per-row column, so rows can target different schemas. Example:
        // schema column HR and TargetTableName EMP give HR.EMP; an empty value gives EMP alone.
        if (enTable.TargetSchemaCloumnName.IsEmpty())
        {
            return enTable.TargetTableName;
        }
        string strSchema = dr.GetStringValue(enTable.TargetSchemaCloumnName);
        if (strSchema.IsEmpty())
        {
            return enTable.TargetTableName;
        }

        return strSchema + "." + enTable.TargetTableName;
    }

    #endregion

    #region LastReadDataTime

    /// <summary>
    /// Only UPDATEs an existing row in the last-read table for this tenant and interface, plus
    /// SYSID when given. When no row matches, nothing is stored. Without a configured database type
    /// or connection it returns quietly. Errors are logged at Info level and swallowed, so the
    /// caller's run continues.
    /// </summary>
    public static void SetLastReadDataTime(DateTime date,string ttid,string interfaceId, LoggerEx logger, string sysid = "")
    {
        try
        {
            var dbType = AppSettingUtility.Instance?.Db?.DbType;
            if (dbType == null)
            {
                return;
            }
            var conn = DbHelper.GetConfigrationDbConn(AppSettingUtility.Instance.Db, ttid);
            if (conn == null)
            {
                return;
            }
            // The table name is resolved for the configured database type, and single quotes in
            // the ids are doubled.
            var updateSql = "update " + DbHelper.GetTableName(AppSettingUtility.Instance.Db.DbType, "ZALRAZO_LAST_READ_TIME") + " set LAST_READ_TIME='" + date.ToFullString() + "' where TTID='" + ttid?.Replace("'", "''") + "' and INTERFAC_ID='" + interfaceId?.Replace("'", "''") + "'";
            if (sysid.IsNotEmptyTrim())
            {
                updateSql += $" and SYSID='{sysid.Replace("'", "''")}'";
            }
            conn.ExecSql(updateSql);
            logger.Debug($"更新LAST_READ_TIME成功,sql是:" + updateSql);

        }
        catch (Exception ex)
        {
            logger.Info(ex, "更新LAST_READ_TIME时发生错误.");
        }
    }

    /// <summary>
    /// Reads the stored time for this tenant and interface. Null, blank and unparsable values, as
    /// well as any error, give null, which ReplaceLastReadDataTime turns into an empty placeholder
    /// value.
    /// </summary>
    public static DateTime? GetLastReadDataTime(string ttid, string interfaceId, LoggerEx logger, string sysid = "")
    {
        try
        {
            var dbType = AppSettingUtility.Instance?.Db?.DbType;
            if (dbType == null)
            {
                return null;
            }
            var conn = DbHelper.GetConfigrationDbConn(AppSettingUtility.Instance.Db, ttid);
            if (conn == null)
            {
                return null;
            }
            var selectSql = "SELECT LAST_READ_TIME FROM " + DbHelper.GetTableName(AppSettingUtility.Instance.Db.DbType, "ZALRAZO_LAST_READ_TIME") + "  where TTID='" + ttid?.Replace("'", "''") + "' and INTERFAC_ID='" + interfaceId?.Replace("'", "''") + "'";
            if (sysid.IsNotEmptyTrim())
            {
                selectSql += $" and SYSID='{sysid.Replace("'", "''")}'";
            }

            var dateStr = conn.ExecScalar(selectSql);
            if (dateStr.IsEmptyTrim())
            {
                return null;
            }
            // DateTime.TryParse uses the current culture, so the stored text must parse under it.
            if (DateTime.TryParse(dateStr, out DateTime dateResult))
            {
                return dateResult;
            }

            return null;
        }
        catch (Exception ex)
        {
            logger.Info(ex, "获取LAST_READ_TIME时发生错误.");
            return null;
        }
    }

    #endregion
}
