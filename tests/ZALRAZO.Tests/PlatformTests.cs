/*
 * Runs end-to-end checks against the program started by ZalrazoFixture, shared through the "app"
 * collection, over HTTP. Each check sends requests through the fixture's App client. It then looks
 * at the HTTP reply, at files the program writes under AppDir, or at MariaDB rows read through the
 * fixture's Scalar and Execute helpers. The last two checks call extension methods directly in
 * this process, without the program.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;
using ZALRAZO.Extensions;

namespace ZALRAZO.Tests
{
    /// <summary>
    /// Jobs 1 to 6 and 15 of the README's Jobs, through the started program.
    /// </summary>
    [Collection("app")]
    public class PlatformTests
    {
        private readonly ZalrazoFixture _fx;

        public PlatformTests(ZalrazoFixture fx)
        {
            _fx = fx;
        }

        [Fact]
        public void WelcomeAndVersionAnswer()
        {
            Assert.Contains("ZALRAZO", _fx.App.GetStringAsync("").Result);
            Assert.Matches(@"^\d{4}-\d{2}-\d{2}", _fx.App.GetStringAsync("version").Result);
        }

        [Fact]
        public void HealthCheckIsHealthy()
        {
            Assert.Equal("Healthy", _fx.App.GetStringAsync("HealthCheck").Result);
        }

        [Fact]
        public void FoldersAreBrowsableAndServeFiles()
        {
            // The file is written first so the later request has a known body to return.
            File.WriteAllText(Path.Combine(ZalrazoFixture.AppDir, "ftpfiles", "browse.txt"), "served");
            foreach (var folder in new[] { "log", "nlog", "config", "ftpfiles" })
            {
                Assert.Contains($"Index of /{folder}/", _fx.App.GetStringAsync(folder + "/").Result);
            }
            Assert.Equal("served", _fx.App.GetStringAsync("ftpfiles/browse.txt").Result);
            Assert.Contains("Info", _fx.App.GetStringAsync("nlog/internal-nlog.txt").Result);
            Assert.Contains("ZT01KEY", _fx.App.GetStringAsync("config/ZT01/Inbound/InboundSetting.xml").Result);
            // The log folder is named after today's date, so this only finds the file once the
            // program has written a request log today.
            var log = _fx.App.GetAsync($"log/{DateTime.Now:yyyy-MM-dd}/ZALRAZO.Global.RequestAndResponse.txt").Result;
            Assert.Equal("utf-8", log.Content.Headers.ContentType!.CharSet);
        }

        [Fact]
        public void ToolsConvertXmlAndJsonAndRejectEmptyBody()
        {
            var json = _fx.Post("Tools/Xml2Json", "<a><b>1</b></a>", "application/xml").Content.ReadAsStringAsync().Result;
            // The converted JSON comes back inside a JSON string, so its quotes show up escaped in
            // the raw body.
            Assert.Contains("\\\"b\\\":\\\"1\\\"", json);
            var xml = _fx.Post("Tools/Json2Xml", "{\"root\":{\"c\":[1,2]}}").Content.ReadAsStringAsync().Result;
            // The two-item array under c becomes two repeated c elements.
            Assert.Contains("<root><c>1</c><c>2</c></root>", xml);
            Assert.Contains("参数不能为空", _fx.Post("Tools/Xml2Json", "", "application/xml").Content.ReadAsStringAsync().Result);
            Assert.Contains("参数不能为空", _fx.Post("Tools/Json2Xml", "").Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void TestLogWritesTwoErrorsToFileAndTable()
        {
            // The table keeps rows from earlier runs, so the check compares counts taken before
            // and after rather than an absolute number.
            var before = Convert.ToInt32(ZalrazoFixture.Scalar("select count(*) from ZALRAZO_LOG where LOGGER='ZALRAZO.Api.cccc'"));
            Assert.True(_fx.App.GetAsync("Test/TestLog").Result.IsSuccessStatusCode);
            // This gives the program half a second to write both rows before they are counted.
            Thread.Sleep(500);
            var after = Convert.ToInt32(ZalrazoFixture.Scalar("select count(*) from ZALRAZO_LOG where LOGGER='ZALRAZO.Api.cccc'"));
            Assert.Equal(before + 2, after);
            // Single fails if the file is missing or sits in more than one subfolder, such as the
            // folders of two different days.
            var file = Directory.GetFiles(Path.Combine(ZalrazoFixture.AppDir, "txtLog"), "ZALRAZO.Api.cccc.txt", SearchOption.AllDirectories).Single();
            Assert.Contains("我是中国人1", File.ReadAllText(file));
        }

        [Fact]
        public void TestQueriesTheConfiguredDatabase()
        {
            // Query logging goes into the mysql.general_log table, and truncating it first leaves
            // only the statements run during this check.
            ZalrazoFixture.Execute("set global log_output='TABLE'; truncate table mysql.general_log; set global general_log=1");
            try
            {
                Assert.True(_fx.App.GetAsync("Test/Test").Result.IsSuccessStatusCode);
                // The counting query also contains the searched text and is logged too, so the
                // second condition keeps it from counting itself.
                Assert.Equal(1L, Convert.ToInt64(ZalrazoFixture.Scalar(
                    "select count(*) from mysql.general_log where argument like '%from srm.srm_wms_delivery_bill%' and argument not like '%general_log%'")));
            }
            finally
            {
                // Logging is turned off even when the request or the assertion fails, so other
                // checks are not slowed by it.
                ZalrazoFixture.Execute("set global general_log=0");
            }
        }

        [Fact]
        public void RequestAndResponseAreLogged()
        {
            // Only the log entry matters here, so the status of the reply is never checked.
            _fx.App.GetAsync("v?logged=request-and-response").Wait();
            Thread.Sleep(300);
            var file = Directory.GetFiles(Path.Combine(ZalrazoFixture.AppDir, "txtLog"), "ZALRAZO.Global.RequestAndResponse.txt", SearchOption.AllDirectories).Single();
            var text = File.ReadAllText(file);
            Assert.Contains("?logged=request-and-response", text);
            Assert.Contains("返回结果是", text);
        }

        [Fact]
        public void JsonHelpersSortArraysOfValuesAndKeepObjectEntries()
        {
            // The expected text puts key a before b, while the array keeps its order [2,1].
            Assert.Equal("{\"a\":\"x\",\"b\":[2,1]}", JsonExtension.GetSortStrJson(new { b = new[] { 2, 1 }, a = "x" }));
            var items = new JProperty("Items", new JArray(new JObject { { "id", 1 } }, ""));
            items.SetValue("s");
            // After SetValue, the object element is kept, and "s" takes the place the empty string
            // held.
            Assert.Equal("[{\"id\":1},\"s\"]", items.Value.ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void RowDecimalKeepsItsDefaultAndTimestampsCountFromTheUtcEpoch()
        {
            var table = new DataTable();
            table.Columns.Add("QTY");
            table.Rows.Add("n/a");
            // The text "n/a" cannot be read as a decimal, so the supplied default of 5 comes back.
            Assert.Equal(5m, table.Rows[0].GetDecimalValue("QTY", 5m));

            var tz = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Asia/Shanghai");
            // Without clearing the cache, TimeZoneInfo.Local would keep the zone it read before TZ
            // changed.
            TimeZoneInfo.ClearCachedData();
            try
            {
                // Eight o'clock local time in a UTC+8 zone is midnight UTC, so it must give the
                // same seconds as the UTC value on the next line.
                Assert.Equal("1704067200", new DateTime(2024, 1, 1, 8, 0, 0, DateTimeKind.Local).ToUnixTimeStamp());
                Assert.Equal("1704067200", new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc).ToUnixTimeStamp());
            }
            finally
            {
                // Restoring the old value puts the variable back as it was, or removes it if it
                // was unset (null).
                Environment.SetEnvironmentVariable("TZ", tz);
                TimeZoneInfo.ClearCachedData();
            }
        }
    }
}
