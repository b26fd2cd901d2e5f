/*
 * Configuration DTOs for database connections: the shared base turns a DbType string into
 * MySQL/Oracle flags and a connection type name, ScmDbDto carries several named connection
 * strings, and DbDto carries a single connection string that can be copied with Clone.
 */
using System;

namespace ZALRAZO.Models
{
    /// <summary>
    /// 特殊的DTO类，不是通用的，用于配置使用
    /// </summary>
    public class ScmDbDto : DbDtoBase
    {
        public string RoleManageConnectionString { get; set; }

        public string ScmCloudConnectionString { get; set; }

        public string ScmConfigrationConnectionString { get; set; }

        /// <summary>
        /// 日志数据库连接
        /// </summary>
        public string LogConnectionString { get; set; }

        /// <summary>
        /// OMS连接地址
        /// </summary>
        public string OmsConnectionString { get; set; }

        /// <summary>
        /// TMS连接地址
        /// </summary>
        public string TmsConnectionString { get; set; }
    }

    /// <summary>
    /// 数据库连接DTO
    /// </summary>
    public class DbDto : DbDtoBase
    {
        /// <summary>
        /// 数据库连接地址
        /// </summary>
        public string ConnectionString { get; set; }

        /// <summary>
        /// 克隆当前对象
        /// </summary>
        public DbDto Clone()
        {
            // MemberwiseClone gives a shallow copy; every property here is a string, and strings
            // are immutable, so setting a property on the clone leaves the original unchanged.
            return this.MemberwiseClone() as DbDto; //克隆
        }
    }


    /// <summary>
    /// 数据库相关基础类
    /// </summary>
    public class DbDtoBase
    {
        public string DbType { get; set; }

        /// <summary>
        /// 数据库连接提供程序
        /// </summary>
        public string DbProvider
        {
            get
            {
                // This check must come before IsMySql and IsOracle, which call Equals on DbType
                // and would throw if DbType were null.
                if (string.IsNullOrEmpty(DbType))
                    return string.Empty;
                if (IsMySql)
                    return "MySql.Data.MySqlClient.MySqlConnection,MySql.Data";
                if (IsOracle)
                    return "Oracle.ManagedDataAccess.Client.OracleConnection, Oracle.ManagedDataAccess";
                // Any other non-empty value, for example "sqlserver", falls back to the same MySQL
                // connection type name.
                return "MySql.Data.MySqlClient.MySqlConnection,MySql.Data";
            }
        }

        /// <summary>
        /// 是否是Oracle数据库
        /// </summary>
        public bool IsOracle
        {
            get
            {
                // The comparison ignores case, so "Oracle" and "ORACLE" both match; DbType must be
                // non-null here.
                return this.DbType.Equals("oracle",
                    StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// 是否是MySql数据库
        /// </summary>
        public bool IsMySql
        {
            get
            {
                return this.DbType.Equals("mysql",
                    StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
