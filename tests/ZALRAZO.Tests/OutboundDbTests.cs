/*
 * Exercises the outbound database copy for TTID ZT04 in two ways: through the running program's
 * Outbound/DbFeedback endpoint, and by calling OutboundDbWorkflow, OutboundHelper and the
 * interface middlewares directly. Each test first resets the zt04_* tables it reads through
 * ZalrazoFixture.Execute, then checks the outcome with ZalrazoFixture.Scalar queries. Direct calls
 * need the interface built by Interface, which reads the shipped mapping XML and runs
 * InitMiddleware before any middleware is touched. The workflow test also places that interface in
 * the Outbound.Db memory cache under its CacheId before starting the workflow. The class belongs
 * to the app collection, so xUnit never runs it in parallel with the other tests sharing that
 * fixture.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using NLog;
using Xunit;
using ZALRAZO.Common;
using ZALRAZO.Extensions;
using ZALRAZO.Middleware.Outbound.Db;
using ZALRAZO.Models;
using ZALRAZO.Models.Outbound;
using ZALRAZO.Models.Outbound.Db;
using ZALRAZO.Models.Workflow.Outbound;
using ZALRAZO.Models.Workflow.Outbound.Db;
using ZALRAZO.Workflow.Outbound.Db;
using Microsoft.Extensions.Caching.Memory;

namespace ZALRAZO.Tests
{
    /// <summary>
    /// Job 11 of the README's Jobs (outbound DB, with job 12's lock): Config/ZT04/Outbound against
    /// the zt04_* databases of Sql/schema.mysql.sql.
    /// </summary>
    [Collection("app")]
    public class OutboundDbTests
    {
        /// <summary>
        /// Shared fixture providing the HTTP client (Post) and the record of requests received on
        /// the local port (Kept, ClearKept).
        /// </summary>
        private readonly ZalrazoFixture _fx;

        public OutboundDbTests(ZalrazoFixture fx)
        {
            _fx = fx;
        }

        /// <summary>
        /// Derives a connection string for another database by replacing the exact text
        /// database=zalrazo; if ZalrazoFixture.Db does not contain that text, the result still
        /// points at the original database.
        /// </summary>
        private static string Conn(string db) => ZalrazoFixture.Db.Replace("database=zalrazo", "database=" + db);

        private static object Scalar(string sql) => ZalrazoFixture.Scalar(sql);

        /// <summary>
        /// Posts the JSON body and blocks on .Result for the reply, which must parse as a JSON
        /// object holding resultCode and msg.
        /// </summary>
        private JObject Feedback(string body) => JObject.Parse(_fx.Post("Outbound/DbFeedback", body).Content.ReadAsStringAsync().Result);

        /// <summary>
        /// Source orders O1..O3 (O2 already in the target with other values) and the given extra rows.
        /// </summary>
        private static void ResetOrders(string extraRows = "")
        {
            // Both tables are emptied first, so every caller starts from the same three source
            // rows. The target's O2 (QTY 1, REMARK 'old') lets a test tell an update from an
            // insert, and 'it''s new' is SQL quote escaping stored as it's new. extraRows is
            // appended directly after the VALUES list, so it must begin with a comma, as in ",
            // ('O4', -1, 'refused')".
            ZalrazoFixture.Execute("DELETE FROM zt04_src.ZT04_ORDER; DELETE FROM zt04_tgt.ZT04_ORDER;" +
                "INSERT INTO zt04_tgt.ZT04_ORDER VALUES ('O2', 1, 'old');" +
                "INSERT INTO zt04_src.ZT04_ORDER (ORDER_NO, QTY, REMARK) VALUES ('O1', 5, 'first'), ('O2', 7, 'it''s new'), ('O3', 9, NULL)" + extraRows);
        }

        /// <summary>
        /// The shipped interface, loaded as OutboundConfigHelper does, its robot pointed at the stand-in.
        /// </summary>
        private static OutboundDbConfigImpl Interface(string key)
        {
            // Rewrites the robot webhook's fixed port to ZalrazoFixture.StandinPort, so robot
            // messages reach the fixture's local listener and can be read back with Kept.
            var mapping = File.ReadAllText(Path.Combine(ZalrazoFixture.AppDir, "Config", "ZT04", "Outbound", "Db", key + ".xml"))
                .Replace("127.0.0.1:20040/robot", $"127.0.0.1:{ZalrazoFixture.StandinPort}/robot");
            // Source and target are separate databases on the same server, both derived from the
            // fixture's connection string through Conn.
            var impl = new OutboundDbConfigImpl
            {
                OutboundDbConfig = new OutboundDbConfig
                {
                    TTID = "ZT04",
                    Key = key,
                    MappingXml = mapping,
                    SourceDb = new DbDto { DbType = "MySql", ConnectionString = Conn("zt04_src") },
                    TargetDb = new DbDto { DbType = "MySql", ConnectionString = Conn("zt04_tgt") }
                }
            };
            // InitMiddleware has to run before use, because callers read Mapping,
            // CheckTargetExistsMiddleware and UpdateSourceFlagMiddleware from the returned object.
            impl.InitMiddleware();
            return impl;
        }

        /// <summary>
        /// Builds a per-request logger from a new LogFactory; the workflow and middleware calls
        /// below take it as their log target.
        /// </summary>
        private static LoggerEx Logger(OutboundDbRequest request) => new LogFactory().GetOutboundHttpLogger(request);

        [Fact]
        public void DbFeedbackInsertsOrUpdatesAndFlagsTheSource()
        {
            ResetOrders();
            // resultCode 0 is the success reply.
            Assert.Equal(0, (int)Feedback("{\"TTID\":\"ZT04\",\"Interface\":\"DbOrder\"}")["resultCode"]);
            // CONCAT_WS with IFNULL renders each target row as ORDER_NO:QTY:REMARK. O3's NULL
            // remark therefore shows as an empty last field, and O2 shows the source values in
            // place of 'old'.
            Assert.Equal("O1:5:first,O2:7:it's new,O3:9:", Scalar(
                "SELECT GROUP_CONCAT(CONCAT_WS(':', ORDER_NO, QTY, IFNULL(REMARK, '')) ORDER BY ORDER_NO) FROM zt04_tgt.ZT04_ORDER"));
            // Each copied source row is flagged Y; the three flags are concatenated in ORDER_NO
            // order with no separator.
            Assert.Equal("YYY", Scalar("SELECT GROUP_CONCAT(FLAG ORDER BY ORDER_NO SEPARATOR '') FROM zt04_src.ZT04_ORDER"));

            // No new rows: nothing copied again.
            ZalrazoFixture.Execute("UPDATE zt04_tgt.ZT04_ORDER SET QTY = 2");
            // All target QTYs were just set to 2. A run that copied again would restore 5+7+9 =
            // 21, whereas 6 (three rows of 2) shows that no source row was picked up, since all of
            // them were already flagged Y.
            Feedback("{\"TTID\":\"ZT04\",\"Interface\":\"DbOrder\"}");
            Assert.Equal(6m, Convert.ToDecimal(Scalar("SELECT SUM(QTY) FROM zt04_tgt.ZT04_ORDER")));
        }

        [Fact]
        public void DbFeedbackCopiesWithinTheSourceUnderItsLockAndPerWarehouse()
        {
            // Notes are copied into a second table of the same source database. The job name
            // carries the current ticks, so exactly one log file should match it below.
            ZalrazoFixture.Execute("DELETE FROM zt04_src.ZT04_NOTE; DELETE FROM zt04_src.ZT04_NOTE_COPY;" +
                "INSERT INTO zt04_src.ZT04_NOTE (NOTE_ID, TEXT) VALUES ('N1', 'a'), ('N2', 'b')");
            var job = "Job" + DateTime.Now.Ticks;
            Assert.Equal(0, (int)Feedback($"{{\"TTID\":\"ZT04\",\"Interface\":\"DbNote\",\"JobName\":\"{job}\"}}")["resultCode"]);
            Assert.Equal("N1:a,N2:b", Scalar("SELECT GROUP_CONCAT(CONCAT(NOTE_ID, ':', TEXT) ORDER BY NOTE_ID) FROM zt04_src.ZT04_NOTE_COPY"));
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM zt04_src.ZT04_NOTE WHERE FLAG <> 'Y'"));
            // Single fails if the log file for this job and interface is missing or found twice;
            // its name joins TTID, Outbound.Db, the job name and the interface in parentheses.
            var log = Directory.GetFiles(Path.Combine(ZalrazoFixture.AppDir, "txtLog"), $"ZALRAZO.ZT04.Outbound.Db.{job}(DbNote).txt", SearchOption.AllDirectories).Single();
            // The lock line in that log names the same key as the file, showing that the copy ran
            // while holding this job's lock.
            Assert.Contains($"锁:ZT04.Outbound.Db.{job}(DbNote)获取到了分布式锁", File.ReadAllText(log));

            // Row B is stored in zt04_wh1 but carries WH_ID WH2. Expecting B in zt04_wh2 and A in
            // zt04_wh1 checks that rows are routed by WH_ID, not by the database they were read
            // from.
            ZalrazoFixture.Execute("DELETE FROM zt04_wh1.ZT04_WH_OUT; DELETE FROM zt04_wh1.ZT04_WH_IN; DELETE FROM zt04_wh2.ZT04_WH_OUT; DELETE FROM zt04_wh2.ZT04_WH_IN;" +
                "INSERT INTO zt04_wh1.ZT04_WH_OUT (ID, WH_ID, QTY) VALUES ('A', 'WH1', 1), ('B', 'WH2', 2);" +
                "INSERT INTO zt04_wh2.ZT04_WH_OUT (ID, WH_ID, QTY) VALUES ('C', 'WH2', 3)");
            Assert.Equal(0, (int)Feedback("{\"TTID\":\"ZT04\",\"Interface\":\"DbWhOrder\"}")["resultCode"]);
            Assert.Equal("A", Scalar("SELECT GROUP_CONCAT(ID ORDER BY ID) FROM zt04_wh1.ZT04_WH_IN"));
            Assert.Equal("B,C", Scalar("SELECT GROUP_CONCAT(ID ORDER BY ID) FROM zt04_wh2.ZT04_WH_IN"));
            // The DISTINCT flags of each warehouse database must each be the single value Y, so
            // the concatenation is YY.
            Assert.Equal("YY", Scalar("SELECT CONCAT((SELECT GROUP_CONCAT(DISTINCT FLAG) FROM zt04_wh1.ZT04_WH_OUT), (SELECT GROUP_CONCAT(DISTINCT FLAG) FROM zt04_wh2.ZT04_WH_OUT))"));
        }

        [Fact]
        public void DbFeedbackWithoutTtidGetsTheErrorReply()
        {
            // Without TTID the endpoint still answers, with a nonzero resultCode and a msg that
            // names TTID.
            var reply = Feedback("{\"Interface\":\"DbOrder\"}");
            Assert.NotEqual(0, (int)reply["resultCode"]);
            Assert.Contains("TTID", (string)reply["msg"]);
        }

        [Fact]
        public void RefusedRowKeepsTheErrorFlagAndTellsTheRobot()
        {
            // O4 with QTY -1 is expected to be refused by the target with a CONSTRAINT message.
            // Every other row is flagged Y straight away, so O4 is the only row left to copy.
            ResetOrders(", ('O4', -1, 'refused')");
            ZalrazoFixture.Execute("UPDATE zt04_src.ZT04_ORDER SET FLAG = 'Y' WHERE ORDER_NO <> 'O4'");
            // Loads the settings, then replaces the Outbound.Db cache with one holding only this
            // interface, so the workflow started below runs with the rewritten robot port.
            ZalrazoFixture.LoadSettings();
            var impl = Interface("DbOrder");
            MemoryCacheManager.Cacher.Set("Outbound.Db", new Dictionary<string, OutboundDbConfigImpl> { { impl.OutboundDbConfig.CacheId, impl } });
            _fx.ClearKept();
            var request = new OutboundDbRequest { TTID = "ZT04", Interface = "DbOrder" };

            // The workflow runs in-process, bypassing the endpoint, so its ApiResult can be
            // inspected directly.
            var res = new OutboundDbWorkflow().StartWork(request, Logger(request));

            Assert.False(res.Success);
            // On refusal the source row gets flag E and a FLAG_MSG equal to the workflow's
            // message, and nothing reaches the target.
            Assert.Contains("CONSTRAINT", res.Msg);
            Assert.Equal("E", Scalar("SELECT FLAG FROM zt04_src.ZT04_ORDER WHERE ORDER_NO = 'O4'"));
            Assert.Equal(res.Msg, Scalar("SELECT FLAG_MSG FROM zt04_src.ZT04_ORDER WHERE ORDER_NO = 'O4'"));
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM zt04_tgt.ZT04_ORDER WHERE ORDER_NO = 'O4'"));
            // Robot bodies are JSON with text.content; this local function returns the first
            // content that contains the failure message, or null.
            string Robot() => _fx.Kept("/robot/zt04").Select(k => (string)JObject.Parse((string)k["body"])["text"]["content"]).FirstOrDefault(c => c.Contains(res.Msg));
            // WaitFor polls because the robot message may arrive after StartWork has returned.
            ZalrazoFixture.WaitFor(() => Robot() != null);
            Assert.NotNull(Robot());
        }

        /// <summary>
        /// The shipped ZT04 settings loaded in this process: DbOrder sets no TimeOutSecond, so it gets
        /// the 30 minutes that Http interfaces get, in milliseconds.
        /// </summary>
        [Fact]
        public void InterfaceWithoutTimeOutSecondGetsThirtyMinutes()
        {
            ZalrazoFixture.LoadSettings();
            // Removing the cache entry means Loaded can only see what LoadConfigAsync writes in
            // this run.
            MemoryCacheManager.Cacher.Remove("Outbound.Db");
            OutboundDbConfig Loaded(string key) => MemoryCacheManager.Cacher.TryGetValue("Outbound.Db", out Dictionary<string, OutboundDbConfigImpl> impls)
                && impls.TryGetValue("ZT04.Outbound.Db." + key, out var impl) ? impl.OutboundDbConfig : null;

            // LoadConfigAsync is not awaited; the test polls until DbWhOrder is cached and takes
            // that as the point where DbOrder is loaded too.
            new OutboundConfigHelper().LoadConfigAsync(new LogFactory().GetLoggerEx("Test.OutboundConfig"));

            Assert.True(ZalrazoFixture.WaitFor(() => Loaded("DbWhOrder") != null));
            // 30 * 60 * 1000 = 1,800,000: the default is stored in milliseconds despite the
            // property's name.
            Assert.Equal(30 * 60 * 1000, Loaded("DbOrder").TimeOutSecond);
        }

        [Fact]
        public void InsertAndUpdateSqlFollowTheMapping()
        {
            var dt = new DataTable();
            dt.Columns.Add("ORDER_NO", typeof(string));
            dt.Columns.Add("QTY", typeof(int));
            dt.Columns.Add("DUE", typeof(DateTime));
            dt.Columns.Add("SCHEMA_NAME", typeof(string));
            dt.Columns.Add("TEMP_NOTE", typeof(string));
            // The row carries the target schema in SCHEMA_NAME and a key O'1 whose quote must be
            // escaped.
            var dr = dt.Rows.Add("O'1", 5, new DateTime(2024, 1, 2, 3, 4, 5), "zt04_tgt", "x");
            var table = new OutboundDbMappingTable
            {
                TargetTableName = "ZT04_ORDER",
                TargetSchemaCloumnName = "SCHEMA_NAME",
                KeyColumnName = new List<string> { "ORDER_NO" },
                IsUpdate = true,
                UpdateColumns = new List<string> { "QTY", "DUE" }
            };

            // With the third argument true, the DateTime is written as to_date with a 'yyyy-MM-dd
            // HH24:mi:ss' format and the schema is taken from the row's SCHEMA_NAME. The column
            // list holds only ORDER_NO, QTY and DUE, leaving out SCHEMA_NAME and TEMP_NOTE.
            var insert = OutboundHelper.GetInsertSql(table, dr, true);
            Assert.Contains("INSERT INTO  zt04_tgt.ZT04_ORDER ( ORDER_NO,QTY,DUE )  VALUES( 'O''1',5,to_date('2024-01-02 03:04:05','yyyy-MM-dd HH24:mi:ss') )", insert);

            // The update sets only UpdateColumns and matches on KeyColumnName, applying the same
            // quote doubling to the key.
            var update = OutboundHelper.GetUpdateSql(table, dr, true).Trim();
            Assert.StartsWith("UPDATE zt04_tgt.ZT04_ORDER SET QTY=5,DUE=to_date(", update);
            Assert.EndsWith(" WHERE ORDER_NO='O''1'", update);

            table.IsUpdate = false;
            // Assert.Throws requires exactly Exception, so with IsUpdate false GetUpdateSql throws
            // that base type and returns no SQL.
            Assert.Throws<Exception>(() => OutboundHelper.GetUpdateSql(table, dr));
        }

        [Fact]
        public void InsertSqlHasAValueForEachColumnOfAnyType()
        {
            var dt = new DataTable();
            dt.Columns.Add("ORDER_NO", typeof(string));
            dt.Columns.Add("TEMPERATURE", typeof(int));
            dt.Columns.Add("schema_name", typeof(string));
            dt.Columns.Add("ID", typeof(Guid));
            dt.Columns.Add("DONE", typeof(bool));
            dt.Columns.Add("BATCH", typeof(long));
            dt.Columns.Add("PATH", typeof(string));
            dt.Columns.Add("DUE", typeof(DateTime));
            var id = Guid.NewGuid();
            var dr = dt.Rows.Add("O1", 5, "zt04_tgt", id, true, DBNull.Value, @"C:\in\", new DateTime(2024, 1, 2, 3, 4, 5));
            // The mapping names Schema_Name while the column is schema_name, so the expected
            // schema zt04_tgt shows that the lookup ignores case; that column is still left out of
            // the column list.
            var table = new OutboundDbMappingTable { TargetTableName = "T", TargetSchemaCloumnName = "Schema_Name" };

            // Without the third argument, the Guid is quoted, true becomes 1, DBNull becomes NULL,
            // each backslash is doubled (C:\in\ is written C:\\in\\ in the SQL) and the DateTime
            // is a plain quoted string.
            Assert.Equal($" INSERT INTO  zt04_tgt.T ( ORDER_NO,TEMPERATURE,ID,DONE,BATCH,PATH,DUE )  VALUES( 'O1',5,'{id}',1,NULL,'C:\\\\in\\\\','2024-01-02 03:04:05' ) ",
                OutboundHelper.GetInsertSql(table, dr).TrimEnd('\r', '\n'));
            // With the third argument true, backslashes stay single.
            Assert.Contains(@",'C:\in\',", OutboundHelper.GetInsertSql(table, dr, true));
        }

        [Fact]
        public void RowSqlChecksTheTargetAndFlagsTheSource()
        {
            ResetOrders();
            var impl = Interface("DbOrder");
            var config = impl.OutboundDbConfig;
            var request = new OutboundDbRequest { TTID = "ZT04", Interface = "DbOrder" };
            var logger = Logger(request);
            // GetDbData reads the source rows for the single mapping table and returns one entry
            // per row, each carrying the row data, the SQL that checks the target for that row,
            // and the target DbDto.
            var rows = OutboundHelper.GetDbData(request, config, config.SourceDb, config.Mapping.DicTables.Values.Single(), logger);
            Assert.Equal(new[] { "O1", "O2", "O3" }, rows.Select(r => r.DrData.GetStringValue("ORDER_NO")));
            var o2 = rows[1];
            // The check SQL names the table without a schema and puts the key value in quotes.
            Assert.Equal("SELECT COUNT(1) FROM ZT04_ORDER WHERE ORDER_NO = 'O2'", o2.CheckExistsSql);
            Assert.Equal(Conn("zt04_tgt"), o2.Db.ConnectionString);

            // CheckExists runs on the target: O2 is there, O1 is not; without its SQL it fails.
            var check = impl.CheckTargetExistsMiddleware;
            Assert.True(check.CheckTargetExists(request, config, o2, logger).Result);
            Assert.False(check.CheckTargetExists(request, config, rows[0], logger).Result);
            rows[0].CheckExistsSql = null;
            Assert.False(check.CheckTargetExists(request, config, rows[0], logger).Success);

            // Flag SQL runs on the source: the success SQL, or the error SQL with the message.
            var flag = impl.UpdateSourceFlagMiddleware;
            Assert.True(flag.UpdateSourceFlag(request, config, ApiResultDtoStr.CreateSuccessResult("done"), rows[0], logger).Success);
            Assert.True(flag.UpdateSourceFlag(request, config, ApiResultDtoStr.CreateFailResult("it's refused"), o2, logger).Success);
            // O3 was never flagged and keeps N; the quote in it's refused arrives intact in
            // FLAG_MSG.
            Assert.Equal("O1:Y:,O2:E:it's refused,O3:N:", Scalar(
                "SELECT GROUP_CONCAT(CONCAT_WS(':', ORDER_NO, FLAG, IFNULL(FLAG_MSG, '')) ORDER BY ORDER_NO) FROM zt04_src.ZT04_ORDER"));
        }
    }
}
