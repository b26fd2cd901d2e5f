/*
 * Runs SQL against Oracle or MySQL connections through IDbConnection extensions, picking the
 * provider's adapter or command from the connection's runtime type and throwing for any other
 * type. Queries fill a DataSet through a data adapter, while statements and scalar queries open
 * the connection, run a command built by GetDbCmd, and close it. Every public method closes the
 * connection in a finally block, so the caller gets it back closed whether the call succeeds or
 * throws. GetTableData builds on GetDataSetData, and ExecListSql runs each batch through ExecSql.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using MySql.Data.MySqlClient;
using Oracle.ManagedDataAccess.Client;
using ZALRAZO.Common;

namespace ZALRAZO.Extensions
{
    public static class SqlExtension
    {
        /// <summary>
        /// 获取数据库的数据表
        /// </summary>
        /// <param name="conn">数据库连接</param>
        /// <param name="sql">sql语句</param>
        /// <param name="timeoutSeconds">SQL超时时长(单位:秒) default:30</param>
        /// <returns></returns>
        public static DataTable GetTableData(this IDbConnection conn, string sql, int timeoutSeconds = 30)
        {
            try
            {
                var ds = conn.GetDataSetData(sql, timeoutSeconds);
                // When the IsEmpty check reports the DataSet as empty, the result is null rather
                // than an empty table.
                if (ds.IsEmpty())
                {
                    return null;
                }
                // Only the first table is returned, and any further result sets from the query are
                // dropped.
                return ds.Tables[0];
            }
            finally
            {
                // The state check makes this a no-op when the inner call has already closed the
                // connection.
                if (conn != null && conn.State != ConnectionState.Closed)
                    conn.Close();
            }
        }

        /// <summary>
        /// 查询数据库
        /// </summary>
        /// <param name="conn">数据库连接</param>
        /// <param name="sql">sql语句</param>
        /// <param name="timeoutSeconds">SQL超时时长(单位:秒) default:30</param>
        /// <returns></returns>
        public static DataSet GetDataSetData(this IDbConnection conn, string sql, int timeoutSeconds = 30)
        {
            try
            {
                if (conn == null)
                    throw new Exception("数据库连接对象不能为Null");
                var ds = new DataSet();
                DbDataAdapter da;
                // The adapter type follows the connection's concrete type, so a connection from
                // any other provider reaches the exception below.
                if (conn is OracleConnection conOracle)
                {
                    da = new OracleDataAdapter(sql, conOracle);
                }
                else if (conn is MySqlConnection conMysql)
                {
                    da = new MySqlDataAdapter(sql, conMysql);
                }
                else
                    throw new Exception("未知的数据库类型");
                da.SelectCommand.CommandTimeout = timeoutSeconds;
                // Fill opens a closed connection itself and closes it again afterwards, so this
                // method needs no explicit Open.
                da.Fill(ds);
                return ds;
            }
            finally
            {
                if (conn != null && conn.State != ConnectionState.Closed)
                    conn.Close();
            }
        }

        /// <summary>
        /// 执行sql语句
        /// </summary>
        /// <param name="conn">数据库连接</param>
        /// <param name="sql">sql语句</param>
        /// <param name="timeoutSeconds">SQL超时时长(单位:秒) default:30</param>
        /// <param name="paras">SQL参数</param>
        /// <returns></returns>
        public static bool ExecSql(this IDbConnection conn, string sql, int timeoutSeconds = 30, params DbParameter[] paras)
        {
            try
            {
                if (conn == null)
                    throw new Exception("数据库连接对象不能为Null");
                if (sql.IsEmptyTrim())
                    throw new Exception("需要执行的sql语句不能为空!");
                // The command is disposed at the end of the try block, before the finally closes
                // the connection.
                using var cmd = conn.GetDbCmd(sql);
                cmd.CommandTimeout = timeoutSeconds;
                foreach (var p in paras)
                    cmd.Parameters.Add(p);
                // Open is called unconditionally, so the connection is expected to arrive closed,
                // as every method here leaves it.
                conn.Open();
                cmd.ExecuteNonQuery();
                // Errors surface as exceptions, so this method never returns false.
                return true;
            }
            finally
            {
                if (conn != null && conn.State != ConnectionState.Closed)
                    conn.Close();
            }
        }

        /// <summary>
        /// 执行一组sql语句。List中的每条sql之间一定互不影响(约分为一组某次执行某条影响了后面执行某条的结果) 不支持sql语句中带占位符
        /// </summary>
        /// <param name="conn">数据库连接</param>
        /// <param name="listSql">sql语句集合</param>
        /// <param name="OnceExecSqlCount">每次执行sql条数</param>
        /// <param name="timeoutSeconds">SQL超时时长(单位:秒) default:30</param>
        /// <param name="paras">SQL参数</param>
        /// <returns></returns>
        public static List<bool> ExecListSql(this IDbConnection conn, List<string> listSql, int OnceExecSqlCount = Consts.OnceExecSqlCount, int timeoutSeconds = 30, params DbParameter[] paras)
        {
            try
            {
                var listSplitedSql = listSql.Split(OnceExecSqlCount);
                var rs = new List<bool>();
                foreach (var batch in listSplitedSql)
                {
                    // Statements in one batch are joined into a single command text, which is why
                    // they cannot use placeholders or depend on each other's results.
                    var sql = batch.Join(";");
                    // 如果sql条数大于1,并且数据库是Oracle
                    if (batch.Count() > 1 && conn is OracleConnection)
                        sql = " BEGIN " + sql + " ; END;";
                    // Each batch runs with a fixed 600-second timeout and no parameters, and a
                    // failing batch throws out of the loop, so later batches do not run.
                    var flg = conn.ExecSql(sql, 600);
                    rs.Add(flg);
                }
                // The list holds one entry per batch, not per statement.
                return rs;
            }
            finally
            {
                if (conn != null && conn.State != ConnectionState.Closed)
                    conn.Close();
            }
        }

        /// <summary>
        /// 执行sql语句返回单元值
        /// </summary>
        /// <param name="conn">数据库连接</param>
        /// <param name="sql">sql语句</param>
        /// <param name="timeoutSeconds">SQL超时时长(单位:秒) default:30</param>
        /// <param name="paras">SQL参数</param>
        /// <returns></returns>
        public static string ExecScalar(this IDbConnection conn, string sql, int timeoutSeconds = 30, params DbParameter[] paras)
        {
            try
            {
                if (conn == null)
                    throw new Exception("数据库连接对象不能为Null");
                if (sql.IsEmptyTrim())
                    throw new Exception("需要执行的sql语句不能为空!");
                using var cmd = conn.GetDbCmd(sql);
                cmd.CommandTimeout = timeoutSeconds;
                foreach (var p in paras)
                    cmd.Parameters.Add(p);
                conn.Open();
                var obj = cmd.ExecuteScalar();
                // Both a missing result and a database NULL become an empty string, so the two
                // cannot be told apart from the return value.
                if (obj == null || obj == DBNull.Value)
                    return string.Empty;
                return obj.ToString();
            }
            finally
            {
                if (conn != null && conn.State != ConnectionState.Closed)
                    conn.Close();
            }
        }

        /// <summary>
        /// 获取需要执行的sql语句的DbCommand
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="sql"></param>
        /// <returns></returns>
        private static DbCommand GetDbCmd(this IDbConnection conn, string sql)
        {
            // The command is bound to the connection but not opened, and the caller owns its
            // disposal.
            DbCommand cmd;
            if (conn is OracleConnection conOracle)
            {
                cmd = new OracleCommand(sql, conOracle);
            }
            else if (conn is MySqlConnection conMysql)
            {
                cmd = new MySqlCommand(sql, conMysql);
            }
            else
                throw new Exception("未知的数据库类型");
            return cmd;
        }
    }
}
