/*
 * Holds the settings for one outbound database job: source and target connections, a table
 * mapping, per-step middleware settings, a timeout and a flag for the no-data case.
 * OutboundDbConfig ties these together and builds its cache key from the inherited TTID plus its
 * own Key. OutboundDbMapping and OutboundDbMappingTable describe the target tables, key columns
 * and the flags written back to source data. OutboundDbMiddlewareDto groups one settings record
 * per pipeline step.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ZALRAZO.Models.Outbound.Db
{
    public class OutboundDbConfig : ZALRAZOConfigBase
    {
        /// <summary>
        /// Joins TTID and Key with a fixed infix, so TTID "T1" and Key "K" give "T1.Outbound.Db.K";
        /// two configs with the same TTID and Key produce the same cache id.
        /// </summary>
        public override string CacheId => TTID + ".Outbound.Db." + Key;

        public string Key { get; set; }
        public string Remark { get; set; }
        public string MappingXmlPath { get; set; }
        public string MappingXml { get; set; }
        public DbDto SourceDb { get; set; }
        public DbDto TargetDb { get; set; }
        public OutboundDbMiddlewareDto DbMiddlewareDto { get; set; }
        public OutboundDbMapping Mapping { get; set; }
        public int TimeOutSecond { get; set; }
        public bool IsNoDataReturnFalse { get; set; }

        public OutboundDbConfig()
        {
        }
    }

    public class OutboundDbMapping
    {
        /// <summary>
        /// Each string key maps to exactly one table definition; adding a second entry with an
        /// existing key through Add throws.
        /// </summary>
        public Dictionary<string, OutboundDbMappingTable> DicTables { get; set; }
        public List<string> WhsOrDomains { get; set; }
    }

    public class OutboundDbMappingTable : OutboundDbMappingTableBase
    {
        /// <summary>
        /// 目标资料表名
        /// </summary>
        public string TargetTableName { get; set; }
        /// <summary>
        /// 主键栏位名
        /// </summary>
        public List<string> KeyColumnName { get; set; }
        /// <summary>
        /// 公司栏位名
        /// </summary>
        public string WhColumnName { get; set; }
        /// <summary>
        /// 目标资料表 Schema 栏位名
        /// </summary>
        public string TargetSchemaCloumnName { get; set; }
        /// <summary>
        /// 做完成功更新原始资料栏位与值的 Xml 格式
        /// </summary>
        public OutboundUpdateFlag SuccessUpdateFlag { get; set; }
        public OutboundUpdateFlag ErrorUpdateFlag { get; set; }
        /// <summary>
        /// true:更新原资料,false:新增原资料
        /// </summary>
        public bool IsUpdate { get; set; }
        /// <summary>
        /// 更新的栏位清单
        /// </summary>
        public List<string> UpdateColumns { get; set; }
        /// <summary>
        /// 检查资料是否存在参数
        /// </summary>
        public OutboundUpdateFlag CheckExists { get; set; }
    }

    /// <summary>
    /// Any step property left unset stays null, so a consumer must check each one before use.
    /// </summary>
    public record OutboundDbMiddlewareDto
    {
        public PrepareDbMiddlewareDto PrepareDbDto { get; set; }
        public GetSourceDataMiddlewareDto GetSourceDataDto { get; set; }
        public ExChangeDbDataMiddlewareDto ExChangeDbDataDto { get; set; }
        public CheckTargetExistsMiddlewareDto CheckeTargetExistsDto { get; set; }
        public InsertTargetMiddlewareDto InsertTargetDto { get; set; }
        public UpdateTargetMiddlewareDto UpdateTargetDto { get; set; }
        public UpdateSourceFlagMiddlewareDto UpdateSourceFlagDto { get; set; }
    }

    /// <summary>
    /// These step records declare no members of their own, so each is a distinct type carrying only
    /// what MiddlewareBaseDto defines.
    /// </summary>
    public record PrepareDbMiddlewareDto : MiddlewareBaseDto
    {
    }
    public record GetSourceDataMiddlewareDto : MiddlewareBaseDto
    {

    }
    public record ExChangeDbDataMiddlewareDto : MiddlewareBaseDto
    {

    }
    public record CheckTargetExistsMiddlewareDto : MiddlewareBaseDto
    {

    }
    public record InsertTargetMiddlewareDto : MiddlewareBaseDto
    {

    }
}
