/*
 * Configuration and result models for outbound jobs, holding data only with no behaviour.
 * OutboundMapping gathers everything one outbound interface needs: a source query (MidddleDb),
 * named table mappings, file options, an XML template, the statements to run after a send succeeds
 * or fails, and the node names used to read a response. OutboundDbMappingTableBase carries a
 * table's SQL and parameters, and OutboundMappingTable adds where its rows attach in the XML and
 * whether they repeat. OutboundSqlResult records what one run read, when reading began and the
 * collected update statements for success and failure. Its subclasses add what each transport
 * needs: the HTTP request text, the file output path, or the source row and mapping for a database
 * target.
 */
using System.Collections.Generic;
using ZALRAZO.Models.Outbound.Db;

namespace ZALRAZO.Models.Outbound
{
    /// <summary>
    /// None of the properties get an initial value, so DicTables, WhsOrDomains, Template and both
    /// update flags stay null until a loader assigns them, and code that reads them must handle
    /// that. DicTables is keyed by a string name, so two table mappings under the same key cannot
    /// both be held. Per its comment, each entry in WhsOrDomains is the smallest unit of work: one
    /// warehouse yields one file sent through one port. FlagNodeName, FlagValue, MsgNodeName and
    /// DataNodeName are plain strings: a response node name, the value that means success, a
    /// message node name and a data node name.
    /// </summary>
    public class OutboundMapping
    {
        #region  DTO查询
        /// <summary>
        /// 取数据源查询语句
        /// </summary>
        public DbDto MidddleDb { get; set; }

        /// <summary>
        /// 表
        /// </summary>
        public Dictionary<string, OutboundMappingTable> DicTables { get; set; }

        /// <summary>
        /// 文件
        /// </summary>
        public OutboundMappingFileEx FileEx { get; set; }

        #endregion

        /// <summary>
        /// 所有满足条件的仓库:数据加工的最小单元(一个仓库一个文件，一端口发送)
        /// </summary> 
        public List<string> WhsOrDomains { get; set; }


        /// <summary>
        /// XML 描述文件 Mapping :指导如何根据实体属性映射到XML的数据存储
        /// </summary>
        public OutboundMappingTemplate Template { get; set; }

  
        /// <summary>
        /// 发送成功后更新flag
        /// </summary>
        public OutboundUpdateFlag SuccessUpdateFlag { get; set; }

        /// <summary>
        /// 发送失败后更新flag
        /// </summary>
        public OutboundUpdateFlag ErrorUpdateFlag { get; set; }

   
        // ----------XML关于节点读取的配置------

        /// <summary>
        /// 标识节点
        /// </summary>
        public string FlagNodeName { get; set; }

        /// <summary>
        /// 成功标识节点值
        /// </summary>
        public string FlagValue { get; set; }

        /// <summary>
        /// 失败信息节点
        /// </summary>
        public string MsgNodeName { get; set; }

        /// <summary>
        /// 数据节点
        /// </summary>
        public string DataNodeName { get; set; }
    }

    // --------------------数据库相关-----------
    /// <summary>
    /// 出入站请求关系表
    /// </summary>
    public class OutboundDbMappingTableBase
    {
        /// <summary>
        /// 数据库中对应的关系表
        /// </summary>
        public string TableName { get; set; }

        /// <summary>
        /// Sql语句
        /// </summary>
        public string Sql { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        public string Remark { get; set; }

        /// <summary>
        /// Sql参数
        /// </summary>
        public Dictionary<string, string> DicParam { get; set; }


        /// <summary>
        /// 是否所有行都非空
        /// </summary>
        public bool IsNotEmpty { get; set; } = false;

        /// <summary>
        /// 是否从表字段中获取sql参数
        /// </summary>
        public string ParaFromTable { get; set; }


    }


    /// <summary>
    ///  Xml出站请求关系表
    /// </summary>
    public class OutboundMappingTable : OutboundDbMappingTableBase
    {

        /// <summary>
        /// 挂到Xml节点
        /// </summary>
        public string MappingNode { get; set; }

        /// <summary>
        /// 是否产生父节点挂载
        /// </summary>
        public bool IsNoParentNode { get; set; } = false;

        /// <summary>
        /// 多行
        /// </summary>
        public bool IsArray { get; set; } = false;
    }

    // --------------原ART XML相关 -------------------------

    /// <summary>
    /// XML描述文件Mapping :指导如何根据实体属性映射到XML的数据存储
    /// </summary>
    public class OutboundMappingTemplate
    {
        /// <summary>
        /// Xml Template String
        /// </summary>
        public string TemplateStr { get; set; }

        /// <summary>
        /// 提前解析好NameSpace。以便提升解析性能
        /// </summary>
        public Dictionary<string, string> DicXmlNameSpace { get; set; }

        /// <summary>
        ///  Xml编码
        /// </summary>
        public System.Text.Encoding EncodingName { get; set; }




    }

    /// <summary>
    /// 出站发送成功或者失败后更新出库表需要的数据
    /// </summary>
    public class OutboundUpdateFlag
    {
        /// <summary>
        /// 发送成功后更新状态
        /// </summary>
        public string Sql { get; set; }

        /// <summary>
        ///  Sql参数
        /// </summary>
        public Dictionary<string, string> DicUpdatePara { get; set; }

        /// <summary>
        /// 是否从表字段中获取sql参数
        /// </summary>
        public string UpdateParaFromTable { get; set; }
    }

    // ---------------文件服务器的 不承担事件数据请求-------
    /// <summary>
    ///  文件读取配置
    /// </summary>
    public class OutboundMappingFileEx
    {
        /// <summary>
        /// 文件字段长度不足 填充字符
        /// </summary>
        public string FillChar { get; set; }

        /// <summary>
        ///  按分隔符分隔
        /// </summary>
        public char CsvSplitChar { get; set; }
    }

    /// <summary>
    /// 出站查询结果
    /// </summary>
    public class OutboundSqlResult
    {

        /// <summary>
        /// 读取的数据
        /// </summary>
        public DbDto Db { get; set; } 

        /// <summary>
        /// 开始读取时间
        /// </summary>
        public System.DateTime? ReadDataBeginTime { get; set; }

        /// <summary>
        /// 更新Sql
        /// </summary>
        public List<string> SuccessUpdateSql { get; set; }

        /// <summary>
        /// 更新Sql
        /// </summary>
        public List<string> ErrorUpdateSql { get; set; }
    }


    /// <summary>
    /// 出站查询请求结果:HTTP
    /// </summary>
    public class OutboundSqlResultHttp : OutboundSqlResult
    {

        /// <summary>
        /// Http请求输入类,为了更新module_log 统计发送的数据,14年的模型,Json在底下走XML，数据结构有些不合理
        /// </summary>
        public string HttRequestStr { get; set; }

    }

    /// <summary>
    /// 出站查询请求结果:FILE
    /// </summary>
    public class OutboundSqlResultFile : OutboundSqlResult
    {
        /// <summary>
        /// 文件结果存储路径,在文件解析器时赋值
        /// </summary> 
        public string FileResultPath { get; set; }
    }

    /// <summary>
    /// 出站查询请求结果:DB
    /// </summary>
    public class OutboundSqlResultDb : OutboundSqlResult
    {
        /// <summary>
        /// 数据源头
        /// </summary>
        public DbDto SourceDb { get; set; }

        /// <summary>
        /// 行索引
        /// </summary>
        public int RowIndex { get; set; }

        /// <summary>
        /// 该mapping table生成的数据所谓据源头
        /// </summary>
        public System.Data.DataRow DrData { get; set; }

        /// <summary>
        /// 是否存在Sql语句
        /// </summary>
        public string CheckExistsSql { get; set; }


        /// <summary>
        /// 关系映射表
        /// </summary>
        public OutboundDbMappingTable MappingTable { get; set; }
    }
}
