using ZALRAZO.Extensions;
using ZALRAZO.Models;
using MySql.Data.MySqlClient;
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace ZALRAZO.Common
{
    /// <summary>
    /// 数据库连接帮助类。Every connection handed out is closed; the SqlExtension methods open and
    /// close it around each call.
    /// </summary>
    public static class DbHelper
    {
        /// <summary>
        /// 根据DbType构建数据库连接(未打开)。Oracle gives an OracleConnection, any other non-empty
        /// DbType a MySqlConnection (as DbDtoBase.DbProvider). Null when the dto, its DbType or its
        /// connection string is empty.
        /// </summary>
        public static DbConnection GetDbConnection(DbDto dto)
        {
            if (dto == null || dto.DbProvider.IsEmptyTrim() || dto.ConnectionString.IsEmptyTrim())
            {
                return null;
            }
            if (dto.IsOracle)
            {
                return new OracleConnection(dto.ConnectionString);
            }
            return new MySqlConnection(dto.ConnectionString);
        }

        /// <summary>
        /// 从RoleManage库的WH_CONFIG中获取租户的仓库列表。With whs empty every warehouse of the
        /// TTID is returned, otherwise only those whose WH_ID is listed. Never null; throws when
        /// RoleManage is not configured or the query fails.
        /// </summary>
        public static DataTable GetWhs(ScmDbDto scmDb, string ttid, string[] whs)
        {
            var conn = GetRoleManageDbConn(scmDb);
            if (conn == null)
            {
                throw new Exception("配置中的RoleManage数据库连接不正确!");
            }
            var prefix = scmDb.IsOracle ? ":" : "@";
            var paras = new Dictionary<string, object> { { "TTID", ttid } };
            var sql = $"SELECT * FROM {GetTableName(scmDb.DbType, "WH_CONFIG")} W WHERE W.TTID={prefix}TTID";
            var whIds = whs?.Where(w => w.IsNotEmptyTrim()).Select(w => w.Trim()).Distinct().ToList();
            if (whIds != null && whIds.Count > 0)
            {
                var names = whIds.Select((w, i) => "WH" + i).ToList();
                for (int i = 0; i < whIds.Count; i++)
                {
                    paras.Add(names[i], whIds[i]);
                }
                sql += $" AND W.WH_ID IN ({string.Join(",", names.Select(n => prefix + n))})";
            }
            return QueryTable(conn, sql, paras);
        }

        /// <summary>
        /// 根据WH_CONFIG的一行(GetWhs已按TTID筛选)构建仓库数据库DTO(CONNECTION_STRING, DB_TYPE; an
        /// empty DB_TYPE falls back to the platform DbType). Null when the row has no connection string.
        /// </summary>
        public static DbDto GetWhDbDto(DataRow drWh, string ttid)
        {
            if (drWh == null)
            {
                return null;
            }
            var connStr = drWh.GetStringValue("CONNECTION_STRING");
            if (connStr.IsEmptyTrim())
            {
                return null;
            }
            var dbType = drWh.GetStringValue("DB_TYPE");
            return new DbDto
            {
                DbType = dbType.IsNotEmptyTrim() ? dbType : AppSettingUtility.Instance?.Db?.DbType,
                ConnectionString = connStr
            };
        }

        /// <summary>
        /// 获取租户某仓库的数据库连接(未打开)。Throws when WH_CONFIG has no usable row for the
        /// TTID and warehouse.
        /// </summary>
        public static DbConnection GetWhDbConnection(ScmDbDto scmDb, string ttid, string whId)
        {
            var dtWh = GetWhs(scmDb, ttid, new[] { whId });
            var conn = dtWh.Rows.Count == 0 ? null : GetDbConnection(GetWhDbDto(dtWh.Rows[0], ttid));
            if (conn == null)
            {
                throw new Exception($"WH_CONFIG中没有TTID[{ttid}]仓库[{whId}]可用的数据库配置!");
            }
            return conn;
        }

        /// <summary>
        /// 获取TMS数据库DTO(TmsConnectionString with the platform DbType). Null when no TMS
        /// connection is configured.
        /// </summary>
        public static DbDto GetTmsDbDto(ScmDbDto scmDb, string ttid)
        {
            if (scmDb == null || scmDb.TmsConnectionString.IsEmptyTrim())
            {
                return null;
            }
            return new DbDto { DbType = scmDb.DbType, ConnectionString = scmDb.TmsConnectionString };
        }

        /// <summary>
        /// 获取配置库连接(ZALRAZO_LAST_READ_TIME所在库): ScmConfigrationConnectionString, or
        /// ScmCloudConnectionString when that is empty. Null when neither is configured.
        /// </summary>
        public static DbConnection GetConfigrationDbConn(ScmDbDto scmDb, string ttid)
        {
            if (scmDb == null)
            {
                return null;
            }
            var connStr = scmDb.ScmConfigrationConnectionString.IsNotEmptyTrim() ? scmDb.ScmConfigrationConnectionString : scmDb.ScmCloudConnectionString;
            return GetDbConnection(new DbDto { DbType = scmDb.DbType, ConnectionString = connStr });
        }

        /// <summary>
        /// 获取RoleManage库连接(WH_CONFIG所在库)。Null when it is not configured.
        /// </summary>
        public static DbConnection GetRoleManageDbConn(ScmDbDto scmDb)
        {
            if (scmDb == null)
            {
                return null;
            }
            return GetDbConnection(new DbDto { DbType = scmDb.DbType, ConnectionString = scmDb.RoleManageConnectionString });
        }

        /// <summary>
        /// 按数据库类型返回SQL中的表名: `table` for MySQL, upper case unquoted for Oracle, unchanged
        /// otherwise.
        /// </summary>
        public static string GetTableName(string dbType, string table)
        {
            if ("mysql".Equals(dbType, StringComparison.OrdinalIgnoreCase))
            {
                return $"`{table}`";
            }
            if ("oracle".Equals(dbType, StringComparison.OrdinalIgnoreCase))
            {
                return table?.ToUpperInvariant();
            }
            return table;
        }

        /// <summary>
        /// Runs a parameterised query and returns its rows; the connection is closed afterwards.
        /// </summary>
        private static DataTable QueryTable(DbConnection conn, string sql, Dictionary<string, object> paras, int timeoutSeconds = 30)
        {
            try
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                cmd.CommandTimeout = timeoutSeconds;
                if (cmd is OracleCommand oraCmd)
                {
                    oraCmd.BindByName = true;
                }
                foreach (var kv in paras)
                {
                    var p = cmd.CreateParameter();
                    p.ParameterName = cmd is OracleCommand ? kv.Key : "@" + kv.Key;
                    p.Value = kv.Value ?? DBNull.Value;
                    cmd.Parameters.Add(p);
                }
                conn.Open();
                var dt = new DataTable();
                using (var reader = cmd.ExecuteReader())
                {
                    dt.Load(reader);
                }
                return dt;
            }
            finally
            {
                if (conn.State != ConnectionState.Closed)
                    conn.Close();
            }
        }
    }
}
