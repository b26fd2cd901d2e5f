/*
 * Tests outbound HTTP sending for TTID ZT03, first end to end through the program's
 * Outbound/HttpFeedback endpoint, then through the helpers it is built on, called in-process. The
 * fixture's local listener records every request the program makes; Kept reads those back by path,
 * and Flag reads the SEND_FLAG/SEND_MSG written to the source rows. Data is seeded into the zt03_*
 * warehouse databases and the shared tables with ZalrazoFixture.Execute. In-process tests call
 * UseSettings first, so AppSettingUtility points at the fixture's database and the local listener,
 * and they build interfaces with Interface, which runs InitMiddleware before use. UseSettings
 * replaces the process-wide AppSettingUtility.Instance and the reject test adds to the shared
 * Outbound.Http cache, so these tests rely on the app collection keeping them out of parallel
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json.Linq;
using NLog;
using Xunit;
using ZALRAZO.Common;
using ZALRAZO.Extensions;
using ZALRAZO.Middleware.Outbound.Http;
using ZALRAZO.Models;
using ZALRAZO.Models.Enums;
using ZALRAZO.Models.MsgRobot;
using ZALRAZO.Models.Outbound;
using ZALRAZO.Models.Outbound.Http;
using ZALRAZO.Models.Workflow.Outbound.Http;
using ZALRAZO.Workflow.Outbound.Http;

namespace ZALRAZO.Tests
{
    /// <summary>
    /// Job 10 (outbound HTTP) of the README's Jobs on Config/ZT03/Outbound: through the started program,
    /// then the rules it rests on (SQL placeholders and child tables, reply check and flag SQL, the
    /// Parameter steps).
    /// </summary>
    [Collection("app")]
    public class OutboundHttpTests
    {
        /// <summary>
        /// Base address of the fixture's local listener; the path appended to it is also the key
        /// that Kept filters recorded requests by.
        /// </summary>
        private static readonly string Standin = $"http://127.0.0.1:{ZalrazoFixture.StandinPort}";
        /// <summary>
        /// One static logger shared by every in-process call in this class.
        /// </summary>
        private static readonly LoggerEx Logger = new LogFactory().GetLoggerEx("Test.ZT03.Outbound");
        private readonly ZalrazoFixture _fx;

        public OutboundHttpTests(ZalrazoFixture fx)
        {
            _fx = fx;
        }

        private JObject Feedback(string json)
        {
            return JObject.Parse(_fx.Post("Outbound/HttpFeedback", json).Content.ReadAsStringAsync().Result);
        }

        private static string Flag(string table, string id)
        {
            // Returns SEND_FLAG|SEND_MSG, with a NULL message shown as empty, for example Y|ok or
            // N|. Tables whose name ends in ORDER are keyed by ORDER_NO and all others by ID; the
            // id goes into the SQL unescaped, so it must not contain a quote.
            return ZalrazoFixture.Scalar($"SELECT CONCAT(SEND_FLAG, '|', IFNULL(SEND_MSG, '')) FROM {table} WHERE {(table.EndsWith("ORDER") ? "ORDER_NO" : "ID")}='{id}'").ToString();
        }

        /// <summary>
        /// Orders A1, A2 in zt03_wh1 and B1, B2 in zt03_wh2, each with lines (A1 and B1 two).
        /// </summary>
        private static void SeedOrders()
        {
            foreach (var (db, a, b) in new[] { ("zt03_wh1", "A1", "A2"), ("zt03_wh2", "B1", "B2") })
            {
                ZalrazoFixture.Execute($"DELETE FROM {db}.ZT03_ORDER; DELETE FROM {db}.ZT03_ORDER_LINE;"
                    + $" INSERT INTO {db}.ZT03_ORDER (ORDER_NO, CUSTOMER) VALUES ('{a}', 'C'), ('{b}', 'C');"
                    + $" INSERT INTO {db}.ZT03_ORDER_LINE VALUES ('{a}', 1, 'S1', 2), ('{a}', 2, 'S2', 3), ('{b}', 1, 'S3', 1)");
            }
        }

        /// <summary>
        /// The program's settings for the classes called in this process, pointed at the stand-in.
        /// </summary>
        private static void UseSettings()
        {
            // Replaces the global settings object. All three connection strings go to the
            // fixture's database, and the TMS, WMS and AOMS base URLs become paths on the local
            // listener; WMSUrl, for example, becomes Standin + /wms.
            AppSettingUtility.Instance = new AppSettingUtility
            {
                Db = new ScmDbDto { DbType = "MySql", RoleManageConnectionString = ZalrazoFixture.Db, ScmConfigrationConnectionString = ZalrazoFixture.Db, TmsConnectionString = ZalrazoFixture.Db },
                Urls = new BaseUrls { TMSUrl = Standin + "/tms", WMSUrl = Standin + "/wms", AOMSUrl = Standin + "/aoms" }
            };
        }

        /// <summary>
        /// An interface of Config/ZT03/Outbound/Http/{mapping} as OutboundConfigHelper builds it.
        /// </summary>
        private static OutboundHttpConfigImpl Interface(string key, string mapping, string url, RobotMsgSetting robot = null)
        {
            // Every built interface is a 30-second JSON POST with empty request and middleware
            // settings, and its mapping is read from the project's Config folder under
            // ZalrazoFixture.Root.
            var config = new OutboundHttpConfig
            {
                TTID = "ZT03", Key = key, ApiKey = "ZT03", Url = url, IsPost = true, ContentType = ContentTypeEnum.Json, TimeOutSecond = 30,
                HttpRequestDto = new HttpRequestDto(), HttpMiddlewareDto = new OutboundHttpMiddlewareDto(), RobotMsgSetting = robot,
                MappingXml = File.ReadAllText(Path.Combine(ZalrazoFixture.Root, "ZALRAZO", "Config", "ZT03", "Outbound", "Http", mapping))
            };
            var impl = new OutboundHttpConfigImpl { OutboundHttpConfig = config };
            // InitMiddleware prepares the mapping and middlewares; callers read OutboundMapping
            // from the returned object.
            impl.InitMiddleware();
            return impl;
        }

        [Fact]
        public void FeedbackSendsEachWarehouseRowOnceUnderItsJobLockAndFlagsIt()
        {
            SeedOrders();
            // Clearing LAST_READ_TIME for ZT03_ORDER lets the run read every seeded row; the
            // IsType assertion below shows that the run sets it again.
            ZalrazoFixture.Execute("UPDATE ZALRAZO_LAST_READ_TIME SET LAST_READ_TIME=NULL WHERE TTID='ZT03' AND INTERFAC_ID='ZT03_ORDER'");
            _fx.ClearKept();
            // A fresh transaction id ensures the log count below matches only this call's lines.
            var tid = "zt03-" + Guid.NewGuid().ToString("N");

            var reply = Feedback($"{{\"TTID\":\"ZT03\",\"Interface\":\"ZT03_ORDER\",\"JobName\":\"zt03job\",\"TransactionId\":\"{tid}\"}}");

            Assert.Equal(0, (int)reply["resultCode"]);
            var bodies = _fx.Kept("/wms/zt03/order").Select(k => JObject.Parse(k["body"].ToString())).ToList();
            // Rows from both warehouse databases are sent exactly once each; sorting makes the
            // check independent of send order.
            Assert.Equal(new[] { "A1", "A2", "B1", "B2" }, bodies.Select(b => b["ORDER_NO"].ToString()).OrderBy(s => s));
            // A1's two lines are nested under Lines in line order.
            Assert.Equal(new[] { "S1", "S2" }, bodies.Single(b => b["ORDER_NO"].ToString() == "A1")["Lines"].Select(l => l["SKU"].ToString()));
            foreach (var (db, id) in new[] { ("zt03_wh1", "A1"), ("zt03_wh1", "A2"), ("zt03_wh2", "B1"), ("zt03_wh2", "B2") })
            {
                Assert.Equal("Y|ok", Flag(db + ".ZT03_ORDER", id));
            }
            Assert.IsType<DateTime>(ZalrazoFixture.Scalar("SELECT LAST_READ_TIME FROM ZALRAZO_LAST_READ_TIME WHERE TTID='ZT03' AND INTERFAC_ID='ZT03_ORDER'"));
            // WaitFor polls because the log row may be written after the reply, and the count must
            // reach exactly one lock line for this transaction.
            Assert.True(ZalrazoFixture.WaitFor(() => Convert.ToInt32(ZalrazoFixture.Scalar($"SELECT COUNT(*) FROM ZALRAZO_LOG WHERE TRANSACTION_ID='{tid}' AND MESSAGE LIKE '%获取到了分布式锁%'")) == 1));

            // A second call finds every row already flagged and answers with the no-data text,
            // while the listener still holds only the first four requests.
            Assert.Contains("没有数据需要回馈", Feedback("{\"TTID\":\"ZT03\",\"Interface\":\"ZT03_ORDER\"}")["data"].ToString());
            Assert.Equal(4, _fx.Kept("/wms/zt03/order").Count);
        }

        [Fact]
        public void RequestWithoutTtidGetsTheErrorReply()
        {
            // The missing-TTID reply is checked by its text alone.
            Assert.Contains("请求参数缺少TTID", _fx.Post("Outbound/HttpFeedback", "{\"Interface\":\"ZT03_ORDER\"}").Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void MiddleDbRowIsSentThenNextApiRunsTmsWhoseRepliesReachTheInboundInterface()
        {
            // Seeds one ZT03_MIDDLE row and two TMS rows in ZT03_SEND; only ZT03_MIDDLE is called
            // below, and its next API is expected to send the TMS rows as well.
            ZalrazoFixture.Execute("DELETE FROM zt03_wh2.ZT03_MIDDLE; INSERT INTO zt03_wh2.ZT03_MIDDLE (ID, CONTENT) VALUES ('M1', 'm');"
                + " DELETE FROM ZT03_SEND WHERE STEP='TMS'; INSERT INTO ZT03_SEND (ID, STEP, CONTENT) VALUES ('T1', 'TMS', 't'), ('T2', 'TMS', 't')");
            _fx.ClearKept();

            Assert.Equal(0, (int)Feedback("{\"TTID\":\"ZT03\",\"Interface\":\"ZT03_MIDDLE\"}")["resultCode"]);

            // The middle row is sent as a flat JSON object of its columns, in column order.
            Assert.Equal("{\"ID\":\"M1\",\"CONTENT\":\"m\"}", _fx.Kept("/tms/zt03/middle").Single()["body"].ToString());
            Assert.Equal(new[] { "T1", "T2" }, _fx.Kept("/tms/zt03/tms").Select(k => JObject.Parse(k["body"].ToString())["ID"].ToString()).OrderBy(s => s));
            // Each TMS reply is passed on to the AOMS path wrapped under reply, so two posts
            // arrive there, each with msg ok.
            var inbound = _fx.Kept("/aoms/zt03/next").Select(k => JObject.Parse(k["body"].ToString())).ToList();
            Assert.Equal(2, inbound.Count);
            Assert.All(inbound, b => Assert.Equal("ok", b["reply"]["msg"].ToString()));
            // All three source rows end flagged Y with the reply's message.
            Assert.Equal(new[] { "Y|ok", "Y|ok", "Y|ok" }, new[] { Flag("zt03_wh2.ZT03_MIDDLE", "M1"), Flag("ZT03_SEND", "T1"), Flag("ZT03_SEND", "T2") });
        }

        [Fact]
        public void ScmSapAndSfQiaoRequestsCarryWhatTheirStepBuilds()
        {
            // One ZT03_SEND row per step; each interface sends only the row for its own step,
            // which the Single calls below confirm.
            ZalrazoFixture.Execute("DELETE FROM ZT03_SEND WHERE STEP IN ('SCM', 'SAP', 'SFQIAO');"
                + " INSERT INTO ZT03_SEND (ID, STEP, CONTENT) VALUES ('S1', 'SCM', 'c'), ('P1', 'SAP', 'c'), ('F1', 'SFQIAO', 'c')");
            _fx.ClearKept();
            foreach (var name in new[] { "ZT03_SCM", "ZT03_SAP", "ZT03_SFQIAO" })
            {
                Assert.Equal(0, (int)Feedback($"{{\"TTID\":\"ZT03\",\"Interface\":\"{name}\"}}")["resultCode"]);
            }

            var scm = JObject.Parse(_fx.Kept("/tms/zt03/scm").Single()["body"].ToString());
            // The SCM step adds token and tk, both "token-" plus the ApiKey, and apiKey itself, to
            // the JSON body.
            Assert.Equal(new[] { "S1", "token-ZT03", "token-ZT03", "ZT03" }, new[] { "ID", "token", "tk", "apiKey" }.Select(k => scm[k].ToString()));

            var sap = _fx.Kept("/wms/zt03/sap").Single();
            // The SAPWebServiceParameterMiddleware path sends a SOAPAction naming the function and
            // a Basic Authorization header built from the configured user and password. It does
            // not forward those settings as headers, sends text/xml, and wraps each column as an
            // element inside ITEM in the SOAP body.
            Assert.Equal("urn:sap-com:document:sap:rfc:functions:ZT03_DELIVERY", sap["headers"]["SOAPAction"].ToString());
            Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("zt03:zt03pwd")), sap["headers"]["Authorization"].ToString());
            Assert.DoesNotContain(((JObject)sap["headers"]).Properties(), h => h.Name.ToLower() is "username" or "pwd");
            Assert.StartsWith("text/xml", sap["headers"]["Content-Type"].ToString());
            Assert.Contains("<soapenv:Body><urn:ZT03_DELIVERY><ITEM><ID>P1</ID><CONTENT>c</CONTENT></ITEM></urn:ZT03_DELIVERY>", sap["body"].ToString());

            // The ZT03_SFQIAO step posts a form: partnerID and serviceCode from its settings, the
            // row JSON as msgData, plus timestamp, requestID and msgDigest.
            var form = HttpUtility.ParseQueryString(_fx.Kept("/tms/zt03/sf").Single()["body"].ToString());
            Assert.Equal(new[] { "ZT03PARTNER", "EXP_RECE_CREATE_ORDER", "{\"ID\":\"F1\",\"CONTENT\":\"c\"}" }, new[] { form["partnerID"], form["serviceCode"], form["msgData"] });
            // The digest is Base64 of MD5 over the URL-encoded concatenation of msgData, timestamp
            // and the configured check word, recomputed here from the form's own fields.
            var digest = Convert.ToBase64String(MD5.HashData(Encoding.UTF8.GetBytes(WebUtility.UrlEncode(form["msgData"] + form["timestamp"] + "zt03check"))));
            Assert.Equal(digest, form["msgDigest"]);
            Assert.NotEmpty(form["requestID"]);

            Assert.All(new[] { "S1", "P1", "F1" }, id => Assert.Equal("Y|ok", Flag("ZT03_SEND", id)));
        }

        [Fact]
        public void SqlPlaceholdersAndChildTablesGiveOneJsonPerRowWithItsFlagSql()
        {
            UseSettings();
            SeedOrders();
            // LAST_READ_TIME is fixed so that @LastReadDataTime@ has a known value below.
            ZalrazoFixture.Execute("UPDATE ZALRAZO_LAST_READ_TIME SET LAST_READ_TIME='2026-01-02 03:04:05' WHERE TTID='ZT03' AND INTERFAC_ID='ZT03_ORDER'");
            var request = new OutboundHttpRequest { TTID = "ZT03", Interface = "ZT03_ORDER", SqlWhere = "ORDER_NO='A1'", ExArg1 = "x" };

            // ReplaceArg places SqlWhere on a new line prefixed with AND, and writes ExArg1 and
            // the last read time in place, the latter inside the quotes already present in the
            // template.
            Assert.Equal("WHERE 1=1 " + Environment.NewLine + "AND ORDER_NO='A1' x '2026-01-02 03:04:05'",
                request.ReplaceArg("WHERE 1=1 @SqlWhere@ @ExArg1@ '@LastReadDataTime@'", Logger));

            var mapping = Interface("ZT03_ORDER", "ZT03_ORDER.xml", Standin).OutboundHttpConfig.OutboundMapping;
            var db = new DbDto { DbType = "MySql", ConnectionString = ZalrazoFixture.Db.Replace("database=zalrazo", "database=zt03_wh1") };
            var table = mapping.DicTables["ZT03_ORDER"];
            // GetOutboundData reads zt03_wh1's ZT03_ORDER rows narrowed by SqlWhere, leaving only
            // A1.
            var rows = OutboundHelper.GetOutboundData(request, table, db, Logger);
            // A child table's placeholder @ORDER_NO@ is filled from the parent row only when the
            // table name passed matches the parent's; with ZT03_OTHER the text comes back
            // unchanged.
            Assert.Equal("x='A1'", OutboundHelper.ReplaceSqlParam(request, "x='@ORDER_NO@'", "ZT03_ORDER", mapping.DicTables["ZT03_ORDER_LINE"].DicParam, rows.Rows[0], Logger));
            Assert.Equal("x='@ORDER_NO@'", OutboundHelper.ReplaceSqlParam(request, "x='@ORDER_NO@'", "ZT03_OTHER", mapping.DicTables["ZT03_ORDER_LINE"].DicParam, rows.Rows[0], Logger));

            var list = new List<OutboundSqlResultHttp>();
            // CreateJsonString adds one entry per parent row to list, nests the child rows under
            // Lines, and fills the mapping's flag SQL with the row key, leaving @msg@ for the
            // reply message.
            OutboundHelper.CreateJsonString(request, db, mapping, list, table, rows, Logger);

            var one = Assert.Single(list);
            var json = JObject.Parse(one.HttRequestStr);
            Assert.Equal("A1", json["ORDER_NO"].ToString());
            Assert.Equal(new[] { "S1", "S2" }, json["Lines"].Select(l => l["SKU"].ToString()));
            Assert.Equal("UPDATE ZT03_ORDER SET SEND_FLAG='Y', SEND_MSG='@msg@' WHERE ORDER_NO='A1'", Assert.Single(one.SuccessUpdateSql));
            Assert.Equal("UPDATE ZT03_ORDER SET SEND_FLAG='E', SEND_MSG='@msg@' WHERE ORDER_NO='A1'", Assert.Single(one.ErrorUpdateSql));
        }

        [Fact]
        public void SqlPlaceholderValuesStayInsideTheirQuotes()
        {
            var request = new OutboundHttpRequest { TTID = "ZT03", ExArg1 = "O'Neil", ExArg2 = @"C:\" };
            // ExArg values are escaped for SQL by doubling quotes and backslashes; with the third
            // argument true, backslashes stay single.
            Assert.Equal(@"CUSTOMER='O''Neil' AND DIR='C:\\'", request.ReplaceArg("CUSTOMER='@ExArg1@' AND DIR='@ExArg2@'", Logger));
            Assert.Equal(@"DIR='C:\'", request.ReplaceArg("DIR='@ExArg2@'", Logger, true));

            var dt = new DataTable("ZT03_ORDER");
            dt.Columns.Add("ORDER_NO");
            var dr = dt.Rows.Add("O'1");
            // Row values placed by ReplaceSqlParam get the same quote doubling.
            Assert.Equal("x='O''1'", OutboundHelper.ReplaceSqlParam(request, "x='@ORDER_NO@'", "ZT03_ORDER", new Dictionary<string, string> { { "@ORDER_NO@", "ORDER_NO" } }, dr, Logger));
        }

        [Fact]
        public void RowValuesKeepTheirJsonTypeAndXmlText()
        {
            var dt = new DataTable("T");
            dt.Columns.Add("QTY", typeof(int));
            dt.Columns.Add("BATCH", typeof(long));
            dt.Columns.Add("NAME", typeof(string));
            // 3000000000 exceeds Int32, so BATCH checks that a long column stays a JSON number.
            var dr = dt.Rows.Add(5, 3000000000L, "A&B <1>");
            var mapping = new OutboundMapping { DicTables = new Dictionary<string, OutboundMappingTable> { { "T", new OutboundMappingTable { TableName = "T" } } } };
            var json = new StringBuilder("{");
            // MakeJsonByDr appends the row's fields to the open builder without a closing brace;
            // int and long become bare numbers, and strings are quoted with & and < left as they
            // are.
            OutboundHelper.MakeJsonByDr(new OutboundHttpRequest(), dr, mapping, null, json, out _, out _, Logger);
            Assert.Equal("{\"QTY\":5,\"BATCH\":3000000000,\"NAME\":\"A&B <1>\"", json.ToString());

            // ReplaceGlobalByTemplate XML-escapes each value it puts into the template.
            Assert.Equal("<n>A&amp;B &lt;1&gt;</n>", OutboundHelper.ReplaceGlobalByTemplate("<n>@NAME@</n>", dr));
            // Text containing @ that names no column is left untouched, while @QTY@ is filled.
            Assert.Equal("<a>x@y.com</a><n>5</n><b>z@y.com</b>", OutboundHelper.ReplaceGlobalByTemplate("<a>x@y.com</a><n>@QTY@</n><b>z@y.com</b>", dr));
        }

        [Fact]
        public void SignAndDesGiveUsableResultsOrFail()
        {
            using var rsa = RSA.Create(1024);
            var sign = SignHelper.RSAPkcs8Sign("data", Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()), Convert.ToBase64String(rsa.ExportPkcs8PrivateKey()));
            // RSAPkcs8Sign returns hex, verified here as a SHA1 PKCS#1 signature against the
            // matching public key.
            Assert.True(rsa.VerifyData(Encoding.UTF8.GetBytes("data"), Convert.FromHexString(sign), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));

            // A three-character DES key is refused with an exception.
            Assert.ThrowsAny<Exception>(() => SignHelper.DesEncrypt("data", "key", Encoding.UTF8));

            // GBK needs the code-pages provider on .NET; the round trip uses an 8-character key
            // with Base64 output.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var gbk = Encoding.GetEncoding("GBK");
            Assert.Equal("订单", SignHelper.DesDecrypt(SignHelper.DesEncrypt("订单", "12345678", gbk, isReturnBase64: true), "12345678", gbk));
        }

        [Fact]
        public void ReplyCheckReadsFlagAndMessage()
        {
            // CheckApiResult compares the named field with the expected value when both are given.
            // Without them it looks for a success flag, such as data.Success Y or an XML Flag, and
            // fails when none is found; the message is read from Message as well as msg.
            Assert.True(OutboundHelper.CheckApiResult(ContentTypeEnum.Json, "{\"resultCode\":0,\"msg\":\"ok\"}", "resultCode", "0").Success);
            var rejected = OutboundHelper.CheckApiResult(ContentTypeEnum.Json, "{\"resultCode\":5,\"Message\":\"bad\"}", "resultCode", "0");
            Assert.Equal((false, "bad"), (rejected.Success, rejected.Msg));
            Assert.True(OutboundHelper.CheckApiResult(ContentTypeEnum.Json, "{\"data\":{\"Success\":\"Y\"}}").Success);
            Assert.False(OutboundHelper.CheckApiResult(ContentTypeEnum.Json, "{\"msg\":\"no flag\"}").Success);
            Assert.True(OutboundHelper.CheckApiResult(ContentTypeEnum.XmlApplication, "<r><resultCode>0</resultCode></r>", "resultCode", "0").Success);
            Assert.False(OutboundHelper.CheckApiResult(ContentTypeEnum.XmlApplication, "<r><Flag>false</Flag><msg>no</msg></r>").Success);
            // With DataNodeName set, Result is the named node's JSON text.
            Assert.Equal("{\"id\":1}", OutboundHelper.CheckApiResult(ContentTypeEnum.Json, "{\"success\":true,\"data\":{\"id\":1}}", DataNodeName: "data").Result);
            // CheckJsonResult succeeds on the nested reply and returns the first waybill number
            // through its out parameter.
            Assert.True(SFQiaoUpdateFlagMiddleware.CheckJsonResult(
                "{\"apiResultData\":{\"success\":true,\"msgData\":{\"waybillNoInfoList\":[{\"waybillNo\":\"SF1\"}]}}}", out var waybillNo, out _));
            Assert.Equal("SF1", waybillNo);
        }

        [Fact]
        public void RejectedReplyRunsTheErrorSqlAndPostsARobotMessage()
        {
            UseSettings();
            SeedOrders();
            var robot = new RobotMsgSetting { WebhookUrl = Standin + "/robot/zt03", AtPhones = new() { "13800000001", "13800000002" } };
            var impl = Interface("ZT03_ORDER_REJECT", "ZT03_ORDER.xml", Standin + "/wms/reject/zt03/order", robot);
            // The shared Outbound.Http cache may already hold the program's interfaces, so the
            // test adds its own entry instead of replacing the dictionary.
            if (!MemoryCacheManager.Cacher.TryGetValue("Outbound.Http", out Dictionary<string, OutboundHttpConfigImpl> cache))
            {
                cache = MemoryCacheManager.Cacher.Set("Outbound.Http", new Dictionary<string, OutboundHttpConfigImpl>());
            }
            cache[impl.OutboundHttpConfig.CacheId] = impl;
            _fx.ClearKept();

            // Whs WH2 with SqlWhere on B1 limits the run to one zt03_wh2 row, which is sent to the
            // reject path.
            OutboundHttpWorkflow.StartWork(new OutboundHttpRequest { TTID = "ZT03", Interface = "ZT03_ORDER_REJECT", Whs = "WH2", SqlWhere = "ORDER_NO='B1'" }, Logger);

            Assert.Single(_fx.Kept("/wms/reject/zt03/order"));
            // The rejected row gets flag E with the reply message; B2 was not selected and keeps N
            // with no message.
            Assert.Equal("E|rejected", Flag("zt03_wh2.ZT03_ORDER", "B1"));
            Assert.Equal("N|", Flag("zt03_wh2.ZT03_ORDER", "B2"));
            // WaitFor polls because the robot post may arrive after StartWork returns.
            Assert.True(ZalrazoFixture.WaitFor(() => _fx.Kept("/robot/zt03").Count == 1));
            JObject Message() => JObject.Parse(_fx.Kept("/robot/zt03")[0]["body"].ToString());
            Assert.Contains("rejected", (string)Message()["text"]["content"]);
            // The robot text carries the rejection message and a Name line, and at.atMobiles lists
            // the configured phones in their given order.
            Assert.Contains("\nName:", (string)Message()["text"]["content"]);
            Assert.Equal(robot.AtPhones, Message()["at"]["atMobiles"].Select(p => (string)p));

            // Line breaks and backslashes of the content stay JSON.
            _fx.ClearKept();
            RobotMsgHelper.SendTextMsg(robot, "C:\\in\r\nrejected");
            Assert.True(ZalrazoFixture.WaitFor(() => _fx.Kept("/robot/zt03").Count == 1));
            // SendTextMsg prefixes a fixed heading and a CRLF; the CRLF and backslash in the
            // content come back unchanged once the JSON is parsed.
            Assert.Equal("接口平台消息通知\r\nC:\\in\r\nrejected", (string)Message()["text"]["content"]);
        }

        [Fact]
        public void ParameterStepsBuildTheirRequestOrRefuseWithoutTheirSettings()
        {
            UseSettings();
            var request = new OutboundHttpRequest { TTID = "ZT03", Interface = "ZT03_STEP" };
            var data = new OutboundSqlResultHttp { HttRequestStr = "{\"ID\":\"1\"}" };
            // Builds a minimal Json config whose header and body parameter dictionaries are
            // exactly the ones given.
            OutboundHttpConfig Config(string apiKey, Dictionary<string, string> headers, Dictionary<string, string> body)
            {
                return new OutboundHttpConfig
                {
                    ApiKey = apiKey, ContentType = ContentTypeEnum.Json, DataParameterName = "msgData",
                    HttpRequestDto = new HttpRequestDto { HeaderParameter = new HttpRequestParameterDto { Parameters = headers }, BodyParameter = new HttpRequestParameterDto { Parameters = body } }
                };
            }

            // The plain step puts the request text under the Content-Type header's media type,
            // with its charset stripped.
            var plain = new ParameterMiddleware().MakeHttpRequestParameter(request, Config("ZT03", new() { { "Content-Type", "application/xml;charset=GBK" } }, new()), data, Logger).Result;
            Assert.Equal(data.HttRequestStr, plain.BodyParameter.Parameters["application/xml"]);
            // Each special step fails instead of building a request when a setting it needs is
            // missing: the web-service step given only UserName, the form step given only
            // partnerID and serviceCode, and the SCM step with an empty ApiKey.
            Assert.False(new SAPWebServiceParameterMiddleware().MakeHttpRequestParameter(request, Config("ZT03", new() { { "UserName", "u" } }, new()), data, Logger).Success);
            Assert.False(new SFQiaoParameterMiddleware().MakeHttpRequestParameter(request, Config("ZT03", new(), new() { { "partnerID", "p" }, { "serviceCode", "s" } }), data, Logger).Success);
            Assert.False(new SCMParameterMiddleware().MakeHttpRequestParameter(request, Config("", new(), new()), data, Logger).Success);
        }

        [Fact]
        public void DeepCopyKeepsInheritedGenericAndEmptyMembers()
        {
            // DeepCopy keeps a value set through ApiResultDtoStr's factory and the Msg of a
            // generic type, and returns empty arrays, lists and dictionaries as empty.
            Assert.Equal("r", ApiResultDtoStr.CreateSuccessResult("r").DeepCopy().Result);
            Assert.Equal("m", new ApiResultDto<string> { Msg = "m" }.DeepCopy().Msg);
            Assert.Empty(new int[0].DeepCopy());
            Assert.Empty(new List<string>().DeepCopy());
            Assert.Empty(new HttpRequestParameterDto { Parameters = new Dictionary<string, string>() }.DeepCopy().Parameters);
        }
    }
}
