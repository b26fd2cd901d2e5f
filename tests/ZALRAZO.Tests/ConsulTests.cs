using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using Consul;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using Xunit;
using ZALRAZO.Common;

namespace ZALRAZO.Tests
{
    /// <summary>
    /// Job 14 of the README's Jobs: the Consul config centre, against the stand-in's Consul agent
    /// (Config/ZT05: Inbound/Api/Ping/ZT05KEY posts to the OpenApiUrl of Mapping/Ping.xml).
    /// </summary>
    [Collection("app")]
    public class ConsulTests
    {
        private const string PingKey = "ZT05/Inbound/Mapping/Ping.xml";
        /// <summary>
        /// Four above the fixture's app port, so this second instance runs beside the shared one
        /// without a port clash.
        /// </summary>
        private static readonly int Port = ZalrazoFixture.AppPort + 4;
        private static readonly Uri ConsulUri = new Uri($"http://127.0.0.1:{ZalrazoFixture.StandinPort}");
        private readonly ZalrazoFixture _fx;
        private readonly HttpClient _app = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}/") };

        public ConsulTests(ZalrazoFixture fx)
        {
            _fx = fx;
        }

        [Fact]
        public void ConfigCentreRegistersPutsPullsAndZips()
        {
            var env = new Dictionary<string, string> { { "ConsulUrl", ConsulUri.ToString() } };
            // Read from the source tree before anything changes, so the finally block can put the
            // shipped file back.
            var shipped = File.ReadAllText(Path.Combine(ZalrazoFixture.Root, "ZALRAZO", "Config", PingKey));
            var app = ZalrazoFixture.StartApp(Port, env);
            try
            {
                // The service is registered under ZALRAZO-{address}-{port}, with a health check
                // pointing at this instance's HealthCheck path.
                var service = JObject.Parse(_fx.Standin.GetStringAsync("v1/agent/services").Result)[$"ZALRAZO-127.0.0.1-{Port}"];
                Assert.Equal($"http://127.0.0.1:{Port}/HealthCheck", service["Check"]["HTTP"].ToString());
                Assert.Subset(Keys().ToHashSet(), new HashSet<string> { "appsettings.json", "nlog.config", "ZT05/Inbound/InboundSetting.xml", PingKey });
                Assert.Contains($"\"HostIpPort\":\"127.0.0.1:{Port}\"", Value("appsettings.json"));

                // Only Consul gets V2 here; UpdateKey must pull that one key into the local Config
                // file.
                Put(PingKey, shipped.Replace("ZT05/V1", "ZT05/V2"));
                Assert.Contains("\"success\":true", _app.GetStringAsync("Api/UpdateKey?key=" + PingKey).Result);
                Assert.Contains("ZT05/V2", File.ReadAllText(ConfigFile(PingKey)));
                // A key ending in / is a folder entry without content; the full pull must cope
                // with it and still write the file below it.
                Put("ZT05/Extra/", "");
                Put("ZT05/Extra/note.txt", "all");
                Assert.Contains("\"success\":true", _app.GetStringAsync("Api/UpdateAllKey").Result);
                Assert.Equal("all", File.ReadAllText(ConfigFile("ZT05/Extra/note.txt")));

                // The export holds every key except folder entries; entry names are normalised to
                // / since they may use backslashes.
                using (var zip = new ZipArchive(new MemoryStream(_app.GetByteArrayAsync("Api/GetDowloadFile").Result)))
                {
                    Assert.Equal(Keys().Where(k => !k.EndsWith("/")).OrderBy(k => k), zip.Entries.Select(e => e.FullName.Replace('\\', '/')).OrderBy(k => k));
                }

                // changed at Consul only: the pull at start wins over the local file, which is not put over it
                Put(PingKey, shipped.Replace("ZT05/V1", "ZT05/V3"));
                app.Kill(true);
                app.WaitForExit();
                app = ZalrazoFixture.StartApp(Port, env);
                Assert.True(PingReaches("V3"));
                // Consul still holds V3, showing the older local file was not uploaded over it on
                // start.
                Assert.Contains("ZT05/V3", Value(PingKey));
            }
            finally
            {
                app.Kill(true);
                app.WaitForExit();
                // The pulls changed the Config copy and wrote appsettings.json and nlog.config
                // into it; all of that is undone so other tests start from the shipped files.
                File.WriteAllText(ConfigFile(PingKey), shipped);
                if (Directory.Exists(ConfigFile("ZT05/Extra")))
                {
                    Directory.Delete(ConfigFile("ZT05/Extra"), true);
                }
                File.Delete(ConfigFile("appsettings.json"));
                File.Delete(ConfigFile("nlog.config"));
            }
        }

        [Fact]
        public void StartsOnLocalConfigWhenConsulIsDown()
        {
            // Nothing listens on this port, so every Consul call fails.
            var deadPort = ZalrazoFixture.AppPort + 7;
            var app = ZalrazoFixture.StartApp(Port, new Dictionary<string, string> { { "ConsulUrl", $"http://127.0.0.1:{deadPort}" } });
            try
            {
                // The ping still reaches V1, the version in the shipped local config.
                Assert.True(PingReaches("V1"));
                // The system log must hold the Consul failure message together with the
                // unreachable address.
                Assert.Contains(Directory.GetFiles(Path.Combine(ZalrazoFixture.AppDir, "txtLog"), "ZALRAZO.Global.SystemLog.txt", SearchOption.AllDirectories),
                    f => File.ReadLines(f).Any(l => l.Contains("使用consul时失败,采用本地的配置文件") && l.Contains($"127.0.0.1:{deadPort}")));
            }
            finally
            {
                app.Kill(true);
                app.WaitForExit();
            }
        }

        [Fact]
        public void KeysMapToPathsUnderConfig()
        {
            // A fresh temp folder per run, so leftovers from other runs cannot satisfy the file
            // checks.
            var dir = Path.Combine(Path.GetTempPath(), "zt05-consul-" + Guid.NewGuid().ToString("N"));
            var file = Path.Combine(AppContext.BaseDirectory, "Config", "ZT05", "rule", "k.txt");
            try
            {
                // A leading / is dropped and a backslash counts as a separator, so the key lands
                // at a/b/c.xml.
                Assert.True(ConsulHelper.SaveKVPair2Local(new KVPair("/a\\b/c.xml") { Value = Encoding.UTF8.GetBytes("<c/>") }, dir).Success);
                Assert.Equal("<c/>", File.ReadAllText(Path.Combine(dir, "a", "b", "c.xml")));
                // A folder key succeeds without writing a file, while an empty value is refused;
                // the next assert proves neither left anything but c.xml.
                Assert.True(ConsulHelper.SaveKVPair2Local(new KVPair("a/d/"), dir).Success);
                Assert.False(ConsulHelper.SaveKVPair2Local(new KVPair("a/e.xml") { Value = new byte[0] }, dir).Success);
                Assert.Equal(new[] { "c.xml" }, Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(Path.GetFileName));

                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, "k");
                // Without an explicit key the key is the file's path below Config, here
                // ZT05/rule/k.txt.
                Assert.True(ConsulHelper.PutFile2Consul(ConsulUri, file).Success);
                Assert.Equal("k", Value("ZT05/rule/k.txt"));
            }
            finally
            {
                ConsulHelper.Delete(ConsulUri, "ZT05/rule/k.txt");
                foreach (var folder in new[] { Path.GetDirectoryName(file), dir }.Where(Directory.Exists))
                {
                    Directory.Delete(folder, true);
                }
            }
        }

        [Fact]
        public void PutKeepsAnExistingValueUnlessRewriteAndPullReplacesLocalFile()
        {
            const string key = "ZT05/rule/put.txt";
            var dir = Path.Combine(Path.GetTempPath(), "zt05-consul-" + Guid.NewGuid().ToString("N"));
            var file = Path.Combine(dir, "put.txt");
            try
            {
                Directory.CreateDirectory(dir);
                File.WriteAllText(file, "one");
                // The first put stores "one"; the second, without rewrite, must leave it in place
                // even though the file changed.
                Assert.True(ConsulHelper.PutFile2Consul(ConsulUri, file, key).Success);
                File.WriteAllText(file, "a longer two");
                Assert.True(ConsulHelper.PutFile2Consul(ConsulUri, file, key).Success);
                Assert.Equal("one", Value(key));
                // A value of only whitespace is refused.
                Assert.False(ConsulHelper.PutKeyValue(ConsulUri, key, " ").Success);

                // The full pull writes every key below dir, so ZT05/rule/put.txt gets Consul's
                // "one" and not the newer local text.
                Assert.True(ConsulHelper.GetAllAndSave(ConsulUri, dir).Success);
                Assert.Equal("one", File.ReadAllText(Path.Combine(dir, "ZT05", "rule", "put.txt")));
                // With rewrite set, the put replaces the stored value.
                Assert.True(ConsulHelper.PutFile2Consul(ConsulUri, file, key, true).Success);
                Assert.Equal("a longer two", Value(key));
            }
            finally
            {
                ConsulHelper.Delete(ConsulUri, key);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ExportAfterAFailedOneHoldsOnlyTheKeysStillThere()
        {
            const string gone = "ZT05/rule/gone.txt";
            try
            {
                Put(gone, "x");
                // A key with an empty value makes the export fail.
                Put("ZT05/rule/empty.txt", "");
                Assert.False(ConsulHelper.GetDowloadFile(ConsulUri).Success);
                ConsulHelper.Delete(ConsulUri, gone);
                ConsulHelper.Delete(ConsulUri, "ZT05/rule/empty.txt");

                // After both keys are gone the export must succeed and must not carry the deleted
                // key over from the failed attempt.
                var export = ConsulHelper.GetDowloadFile(ConsulUri);
                Assert.True(export.Success);
                using var zip = ZipFile.OpenRead(export.Result.FullName);
                Assert.DoesNotContain(zip.Entries, e => e.FullName.Replace('\\', '/') == gone);
            }
            finally
            {
                ConsulHelper.Delete(ConsulUri, gone);
                ConsulHelper.Delete(ConsulUri, "ZT05/rule/empty.txt");
            }
        }

        [Fact]
        public void HostIpPortGetsTheDefaultPortOnlyWithoutOne()
        {
            // A given port is kept; a bare address gets the default port appended.
            foreach (var (given, expected) in new[] { ("127.0.0.1:20636", "127.0.0.1:20636"), ("127.0.0.1", "127.0.0.1:20032") })
            {
                var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { { "HostIpPort", given } }).Build();
                Assert.Equal(expected, AppSettingHelper.Load(configuration).HostIpPort);
            }
        }

        /// <summary>
        /// Posts a ping to ZT05 on the second instance until the stand-in keeps it at OpenApi/ZT05/{version}
        /// (the interface configs load in the background after start).
        /// </summary>
        private bool PingReaches(string version)
        {
            // Clears earlier calls so only pings from this loop count.
            _fx.ClearKept();
            // Forty tries half a second apart give the background config load about twenty
            // seconds.
            for (var i = 0; i < 40; i++)
            {
                _app.PostAsync("Inbound/Api/Ping/ZT05KEY", new StringContent("{\"ping\":{\"no\":\"A1\"}}", Encoding.UTF8, "application/json")).Wait();
                if (_fx.Kept("/OpenApi/ZT05/").Any())
                {
                    // True only when every recorded call went to the wanted version; a single call
                    // to another version gives false at once.
                    return _fx.Kept("/OpenApi/ZT05/").All(k => k["path"].ToString().EndsWith("/OpenApi/ZT05/" + version));
                }
                Thread.Sleep(500);
            }
            return false;
        }

        private static string ConfigFile(string key)
        {
            return Path.Combine(ZalrazoFixture.AppDir, "Config", key);
        }

        private List<string> Keys()
        {
            // Listing at the root with ?keys returns every key as a JSON array, folder entries
            // included with their trailing /.
            return JArray.Parse(_fx.Standin.GetStringAsync("v1/kv/?keys").Result).Select(k => k.ToString()).ToList();
        }

        private string Value(string key)
        {
            // Consul's KV read returns an array of entries whose Value is base64 text.
            return Encoding.UTF8.GetString(Convert.FromBase64String(JArray.Parse(_fx.Standin.GetStringAsync("v1/kv/" + key).Result)[0]["Value"].ToString()));
        }

        private void Put(string key, string value)
        {
            // The raw string becomes the stored value, and an empty string stores an empty value.
            _fx.Standin.PutAsync("v1/kv/" + key, new StringContent(value)).Wait();
        }
    }
}
