/*
 * Turns a workflow XML node into the step settings for an outbound HTTP call chain or a
 * database-to-database copy, and reads the pair of database connections that copy uses. Each step
 * parser finds a named child node, normalises its Class through GetOutboundMiddlewareClassValue,
 * and creates a step DTO only when that class is non-blank. Once every node is read, each step
 * still null or IsNull is taken from an optional default DTO. The methods keep no state between
 * calls, but a defaulted step is the same object as the default DTO's step, not a copy.
 */
using ZALRAZO.Extensions;
using ZALRAZO.Models;
using ZALRAZO.Models.Outbound.Db;
using ZALRAZO.Models.Outbound.Http;
using System;
using System.Xml;

namespace ZALRAZO.Workflow.Common
{
    /// <summary>
    /// Builds outbound step DTOs from workflow XML; each step node is optional and falls back to
    /// the matching step of a default DTO.
    /// </summary>
    internal static class OutboundWorkflowHelper
    {
        /// <summary>
        /// Normalises a step's Class value to a full ZALRAZO name: "Middleware.X" becomes
        /// "ZALRAZO.Middleware.X" and "Outbound.X" becomes "ZALRAZO.Middleware.Outbound.X"; other
        /// names pass through unchanged. Returns an empty string when the node or value is missing.
        /// </summary>
        internal static string GetOutboundMiddlewareClassValue(XmlNode node)
        {
            // The step parsers already skip absent nodes before calling, so this guard only
            // matters for other callers; they get an empty string, which reads as "no class
            // configured".
            if (node == null)
            {
                return string.Empty;
            }
            // A null result means no Class was given. A blank value such as "  " matches no prefix
            // below and is returned as is, and the callers' IsNotEmptyTrim check then rejects it.
            string? className = node.GetChildNodeOrAttrValue("Class", true);
            if (className == null)
            {
                return string.Empty;
            }
            // The prefix checks are ordinal-free StartsWith calls and so case-sensitive:
            // "zalrazo.X" or "middleware.X" falls through unchanged. The three prefixes cannot
            // overlap, so their order does not change any result.
            if (className.StartsWith("ZALRAZO."))
            {
                return className;
            }
            if (className.StartsWith("Middleware."))
            {
                return "ZALRAZO." + className;
            }
            // Example: "Outbound.Http.MyStep" becomes "ZALRAZO.Middleware.Outbound.Http.MyStep".
            // There is no matching rule for an "Inbound." prefix, so such a name is returned
            // unchanged.
            if (className.StartsWith("Outbound."))
            {
                return "ZALRAZO.Middleware." + className;
            }
            // A bare name such as "MyStep" stays short and keeps no namespace.
            return className;
        }
        /// <summary>
        /// A step DTO is created only when its node has a non-blank Class, so a node with an empty
        /// Class behaves as if absent and takes the default.
        /// </summary>
        internal static OutboundHttpMiddlewareDto GetOutboundHttpMiddlewareDto(this XmlNode node, OutboundHttpMiddlewareDto defaultMiddlewareDto = null)
        {
            // Each call builds a new DTO whose steps all start null. The parse blocks below fill
            // only the steps whose node carries a usable class.
            OutboundHttpMiddlewareDto outdto = new OutboundHttpMiddlewareDto();

            XmlNode nodeRoute = node.SelectSingleNodeEx("RouteApiMiddleware");
            if (nodeRoute != null)
            {
                string className = GetOutboundMiddlewareClassValue(nodeRoute);
                // A node that exists but has a blank Class leaves the step null here. The default
                // pass at the end then treats it the same as a missing node.
                if (className.IsNotEmptyTrim())
                {
                    outdto.RouteApiDto = new RouteApiMiddlewareDto();
                    outdto.RouteApiDto.Class = className;
                }
            }

            XmlNode nodePrepare = node.SelectSingleNodeEx("PrepareMiddleware");
            if (nodePrepare != null)
            {
                string className = GetOutboundMiddlewareClassValue(nodePrepare);
                if (className.IsNotEmptyTrim())
                {
                    outdto.PrepareDto = new PrepareMiddlewareDto();
                    outdto.PrepareDto.Class = className;
                }
            }

            XmlNode nodeGetRequestData = node.SelectSingleNodeEx("GetRequestDataMiddleware");
            if (nodeGetRequestData != null)
            {
                string className = GetOutboundMiddlewareClassValue(nodeGetRequestData);
                if (className.IsNotEmptyTrim())
                {
                    outdto.GetRequestDataDto = new GetRequestDataMiddlewareDto();
                    outdto.GetRequestDataDto.Class = className;
                }
            }

            // TokenUrl is set only inside the non-blank Class branch. A ParameterMiddleware node
            // without a class therefore drops any TokenUrl, and the default's ParameterDto is used
            // with whatever TokenUrl it holds.
            XmlNode nodeParam = node.SelectSingleNodeEx("ParameterMiddleware");
            if (nodeParam != null)
            {
                string className = GetOutboundMiddlewareClassValue(nodeParam);
                if (className.IsNotEmptyTrim())
                {
                    outdto.ParameterDto = new ParameterMiddlewareDto();
                    outdto.ParameterDto.Class = className;
                    // TokenUrl is read from the outer node passed in, not from the
                    // ParameterMiddleware node.
                    outdto.ParameterDto.TokenUrl = node.GetAttributValue("TokenUrl", true);
                }
            }

            XmlNode nodeSendRequest = node.SelectSingleNodeEx("SendRequestMiddleware");
            if (nodeSendRequest != null)
            {
                string className = GetOutboundMiddlewareClassValue(nodeSendRequest);
                if (className.IsNotEmptyTrim())
                {
                    outdto.SendRequestDto = new SendRequestMiddlewareDto();
                    outdto.SendRequestDto.Class = className;
                }
            }

            XmlNode nodeUpdateFlag = node.SelectSingleNodeEx("UpdateFlagMiddleware");
            if (nodeUpdateFlag != null)
            {
                string className = GetOutboundMiddlewareClassValue(nodeUpdateFlag);
                if (className.IsNotEmptyTrim())
                {
                    outdto.UpdateFlagDto = new UpdateFlagMiddlewareDto();
                    outdto.UpdateFlagDto.Class = className;
                }
            }

            // Unlike the other steps, NextApiMiddleware gets a DTO whenever the node exists, even
            // without a Class, so Type, Interface and IsBeforeUpdateFlag are kept on their own.
            XmlNode nodeNextApi = node.SelectSingleNodeEx("NextApiMiddleware");
            if (nodeNextApi != null)
            {
                outdto.NextApiDto = new NextApiDtoMiddlewareDto();
                // Type, Interface and IsBeforeUpdateFlag are read even when Class is blank, so a
                // NextApiMiddleware node can configure a follow-up call without naming its own
                // class.
                outdto.NextApiDto.Type = nodeNextApi.GetAttributValue("Type", true);
                outdto.NextApiDto.Interface = nodeNextApi.GetAttributValue("Interface", true);
                outdto.NextApiDto.IsBeforeUpdateFlag = nodeNextApi.GetChildNodeOrAttrBoolValue("IsBeforeUpdateFlag", true);
                // If no class is given, NextApiDto.Class keeps whatever value a new
                // NextApiDtoMiddlewareDto starts with.
                string strClass = GetOutboundMiddlewareClassValue(nodeNextApi);
                if (strClass.IsNotEmptyTrim())
                {
                    outdto.NextApiDto.Class = strClass;
                }
            }

            // Defaults are applied after parsing so any step left null or IsNull takes the
            // default's step; with no default it stays null.
            if (outdto.RouteApiDto == null || outdto.RouteApiDto.IsNull)
            {
                // The default's step is assigned by reference. Changing a field on the returned
                // step also changes the default DTO, and the reverse holds too.
                outdto.RouteApiDto = defaultMiddlewareDto?.RouteApiDto;
            }
            if (outdto.PrepareDto == null || outdto.PrepareDto.IsNull)
            {
                outdto.PrepareDto = defaultMiddlewareDto?.PrepareDto;
            }
            if (outdto.GetRequestDataDto == null || outdto.GetRequestDataDto.IsNull)
            {
                outdto.GetRequestDataDto = defaultMiddlewareDto?.GetRequestDataDto;
            }
            if (outdto.ParameterDto == null || outdto.ParameterDto.IsNull)
            {
                outdto.ParameterDto = defaultMiddlewareDto?.ParameterDto;
            }
            if (outdto.SendRequestDto == null || outdto.SendRequestDto.IsNull)
            {
                outdto.SendRequestDto = defaultMiddlewareDto?.SendRequestDto;
            }
            if (outdto.UpdateFlagDto == null || outdto.UpdateFlagDto.IsNull)
            {
                outdto.UpdateFlagDto = defaultMiddlewareDto?.UpdateFlagDto;
            }
            // A NextApiDto built from a node can still be replaced here if IsNull reports it as
            // empty. Its parsed Type and Interface are then lost in favour of the default's.
            if (outdto.NextApiDto == null || outdto.NextApiDto.IsNull)
            {
                outdto.NextApiDto = defaultMiddlewareDto?.NextApiDto;
            }
            return outdto;
        }

        /// <summary>
        /// Reads the SourceDb and TargetDb connections; either may be null when its node is
        /// missing.
        /// </summary>
        internal static (DbDto? db1, DbDto? db2) GetDbs(XmlNode nodeDbs)
        {
            (DbDto? db1, DbDto? db2) dbTuble = (null, null);
            // A missing node, or one with no child nodes, returns (null, null) straight away. The
            // SourceDb-to-TargetDb fallback below is then never reached.
            if (nodeDbs == null || !nodeDbs.HasChildNodes)
            {
                return dbTuble;
            }

            XmlNode? nodeDb1 = nodeDbs.SelectSingleNodeEx("SourceDb");
            if (nodeDb1 != null)
            {
                // The DbDto is created as soon as the SourceDb node exists, even if DbType or
                // ConnectionStr is missing. A caller may therefore get a non-null db1 whose fields
                // are null.
                DbDto dbDto = new DbDto();
                dbDto.DbType = nodeDb1.GetChildNodeOrAttrValue("DbType", true);
                dbDto.ConnectionString = nodeDb1.GetChildNodeOrAttrValue("ConnectionStr", true);
                dbTuble.db1 = dbDto;
            }

            // TargetDb is read the same way as SourceDb. When it is present it replaces the
            // fallback entirely, even if its own fields are empty.
            XmlNode? nodeDb2 = nodeDbs.SelectSingleNodeEx("TargetDb");
            if (nodeDb2 != null)
            {
                DbDto dbDto = new DbDto();
                dbDto.DbType = nodeDb2.GetChildNodeOrAttrValue("DbType", true);
                dbDto.ConnectionString = nodeDb2.GetChildNodeOrAttrValue("ConnectionStr", true);
                dbTuble.db2 = dbDto;
            }

            // With no TargetDb, the target becomes a clone of the source, so source and target
            // point at the same database without sharing the object; if SourceDb is also missing,
            // the target stays null.
            if (dbTuble.db2 == null)
            {
                // Example: with only a SourceDb present, db1 is the parsed DTO and db2 is its
                // Clone(). Changing db2's connection string afterwards leaves db1 untouched.
                dbTuble.db2 = dbTuble.db1?.Clone();
            }

            return dbTuble;
        }

        /// <summary>
        /// Same parse-then-default pattern as the HTTP version, for the steps of a
        /// database-to-database copy.
        /// </summary>
        internal static OutboundDbMiddlewareDto GetOutboundDbMiddlewareDto(XmlNode node, OutboundDbMiddlewareDto defaultMiddlewareDto = null)
        {
            // Follows the same steps as the HTTP parser. Every step starts null, is filled only
            // from a node with a non-blank Class, and is defaulted at the end.
            OutboundDbMiddlewareDto outdto = new OutboundDbMiddlewareDto();

            XmlNode nodePrepare = node.SelectSingleNodeEx("PrepareDbMiddleware");
            if (nodePrepare != null)
            {
                string className = GetOutboundMiddlewareClassValue(nodePrepare);
                if (className.IsNotEmptyTrim())
                {
                    outdto.PrepareDbDto = new PrepareDbMiddlewareDto();
                    outdto.PrepareDbDto.Class = className;
                }
            }

            XmlNode nodeGetSourceData = node.SelectSingleNodeEx("GetSourceDataMiddleware");
            if (nodeGetSourceData != null)
            {
                string className = GetOutboundMiddlewareClassValue(nodeGetSourceData);
                if (className.IsNotEmptyTrim())
                {
                    outdto.GetSourceDataDto = new GetSourceDataMiddlewareDto();
                    outdto.GetSourceDataDto.Class = className;
                }
            }

            // A step parsed from this node survives as is. Without the node, or with a blank
            // Class, ExChangeDbDataDto stays null even when the default DTO has one.
            XmlNode nodeExChangeDbDataMiddleware = node.SelectSingleNodeEx("ExChangeDbDataMiddleware");
            if (nodeExChangeDbDataMiddleware != null)
            {
                string className = GetOutboundMiddlewareClassValue(nodeExChangeDbDataMiddleware);
                if (className.IsNotEmptyTrim())
                {
                    outdto.ExChangeDbDataDto = new ExChangeDbDataMiddlewareDto();
                    outdto.ExChangeDbDataDto.Class = className;
                }
            }

            XmlNode nodeCheckTargetExists = node.SelectSingleNodeEx("CheckTargetExistsMiddleware");
            if (nodeCheckTargetExists != null)
            {
                string className = GetOutboundMiddlewareClassValue(nodeCheckTargetExists);
                if (className.IsNotEmptyTrim())
                {
                    // The property is spelled CheckeTargetExistsDto on OutboundDbMiddlewareDto.
                    // The default pass below must use the same name to fill it.
                    outdto.CheckeTargetExistsDto = new CheckTargetExistsMiddlewareDto();
                    outdto.CheckeTargetExistsDto.Class = className;
                }
            }

            XmlNode nodeInsertTarget = node.SelectSingleNodeEx("InsertTargetMiddleware");
            if (nodeInsertTarget != null)
            {
                string className = GetOutboundMiddlewareClassValue(nodeInsertTarget);
                if (className.IsNotEmptyTrim())
                {
                    outdto.InsertTargetDto = new InsertTargetMiddlewareDto();
                    outdto.InsertTargetDto.Class = className;
                }
            }

            XmlNode nodeUpdateTarget = node.SelectSingleNodeEx("UpdateTargetMiddleware");
            if (nodeUpdateTarget != null)
            {
                string className = GetOutboundMiddlewareClassValue(nodeUpdateTarget);
                if (className.IsNotEmptyTrim())
                {
                    outdto.UpdateTargetDto = new UpdateTargetMiddlewareDto();
                    outdto.UpdateTargetDto.Class = className;
                }
            }

            XmlNode nodeUpdateSourceFlag = node.SelectSingleNodeEx("UpdateSourceFlagMiddleware");
            if (nodeUpdateSourceFlag != null)
            {
                string className = GetOutboundMiddlewareClassValue(nodeUpdateSourceFlag);
                if (className.IsNotEmptyTrim())
                {
                    outdto.UpdateSourceFlagDto = new UpdateSourceFlagMiddlewareDto();
                    outdto.UpdateSourceFlagDto.Class = className;
                }
            }

            // Only steps still missing or IsNull after parsing take the default's step;
            // ExChangeDbDataDto is never defaulted.
            if (outdto.GetSourceDataDto == null || outdto.GetSourceDataDto.IsNull)
            {
                // The default assignments are independent of each other, so their order has no
                // effect. Each one copies a reference from the default DTO, and each leaves its
                // step null when no default DTO is passed.
                outdto.GetSourceDataDto = defaultMiddlewareDto?.GetSourceDataDto;
            }
            if (outdto.PrepareDbDto == null || outdto.PrepareDbDto.IsNull)
            {
                outdto.PrepareDbDto = defaultMiddlewareDto?.PrepareDbDto;
            }
            if (outdto.CheckeTargetExistsDto == null || outdto.CheckeTargetExistsDto.IsNull)
            {
                outdto.CheckeTargetExistsDto = defaultMiddlewareDto?.CheckeTargetExistsDto;
            }
            if (outdto.InsertTargetDto == null || outdto.InsertTargetDto.IsNull)
            {
                outdto.InsertTargetDto = defaultMiddlewareDto?.InsertTargetDto;
            }
            if (outdto.UpdateTargetDto == null || outdto.UpdateTargetDto.IsNull)
            {
                outdto.UpdateTargetDto = defaultMiddlewareDto?.UpdateTargetDto;
            }
            if (outdto.UpdateSourceFlagDto == null || outdto.UpdateSourceFlagDto.IsNull)
            {
                outdto.UpdateSourceFlagDto = defaultMiddlewareDto?.UpdateSourceFlagDto;
            }
            // The returned DTO may have any mix of parsed, defaulted and null steps. Callers have
            // to deal with a null step themselves, for example by falling back to a built-in step
            // class.
            return outdto;
        }
    }
}
