/*
 * Runs the inbound file workflow end to end for tenant ZT02. Test files are written into the FTP
 * root or onto the SFTP server, then the FileApi endpoint or InboundFileWorkflow.StartWork is
 * called, and the orders the fixture kept for each open-API path are compared with the orders
 * built into the files. Content and Expected build the same orders from a type and a file number,
 * so a sorted comparison with Posted shows that each order arrived exactly once. Several tests put
 * their own InboundFileConfigImpl into the "Inbound.File" memory cache, replacing the whole
 * dictionary. Some also swap AppSettingUtility.Instance.Urls and restore it in finally. The shared
 * "app" collection keeps these tests from running in parallel with each other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json.Linq;
using NLog;
using Renci.SshNet;
using Xunit;
using ZALRAZO.Common;
using ZALRAZO.Extensions;
using ZALRAZO.Middleware.Inbound.File;
using ZALRAZO.Models;
using ZALRAZO.Models.Enums;
using ZALRAZO.Models.Inbound.File;
using ZALRAZO.Workflow.Inbound;
using ZALRAZO.Workflow.Inbound.File;

namespace ZALRAZO.Tests
{
    /// <summary>
    /// Job 9 of the README's Jobs (inbound file, with job 12's lock): Config/ZT02/Inbound against the
    /// FTP, SFTP and SMTP servers that scripts/services.sh starts.
    /// </summary>
    [Collection("app")]
    public class InboundFileTests
    {
        /// <summary>
        /// Local folder the FTP tests write into: FtpRoot/ZT02/{type}Order is what an interface
        /// reads, and the same path with _bak appended is where processed files are expected
        /// afterwards.
        /// </summary>
        private const string FtpRoot = "/tmp/zalrazo-ftp";
        private static readonly string Inbound = Path.Combine(ZalrazoFixture.AppDir, "Config", "ZT02", "Inbound");
        /// <summary>
        /// Maps each interface prefix (XmlOrder, JsonOrder, TxtOrder, EdiOrder) to the extension of
        /// the files written; its keys also drive the loop in the FTP test.
        /// </summary>
        private static readonly Dictionary<string, string> Ext = new() { { "Xml", "xml" }, { "Json", "json" }, { "Txt", "txt" }, { "Edi", "edi" } };
        private readonly ZalrazoFixture _fx;

        public InboundFileTests(ZalrazoFixture fx)
        {
            _fx = fx;
        }

        /// <summary>
        /// File n of a type: two orders, {letter}{n}01 for ACME and {letter}{n}02 for BETA (text with
        /// CRLF line ends, EDI with a released "+").
        /// </summary>
        private static string Content(string type, int n) => type switch
        {
            "Xml" => $"<Orders><Order><OrderNo>X{n}01</OrderNo><Customer>ACME</Customer><Qty>{n}</Qty></Order><Order><OrderNo>X{n}02</OrderNo><Customer>BETA</Customer><Qty>7</Qty></Order></Orders>",
            "Json" => $"{{\"Orders\":[{{\"OrderNo\":\"J{n}01\",\"Customer\":\"ACME\",\"Qty\":{n}}},{{\"OrderNo\":\"J{n}02\",\"Customer\":\"BETA\",\"Qty\":7}}]}}",
            "Txt" => $"T{n}01ACME00{n}\r\nT{n}02BETA007\r\n",
            _ => $"UNA:+.? '\r\nUNB+UNOC:3+SENDER+ZALRAZO+240101:1200+{n}'UNH+1+ORDERS:D:96A:UN'BGM+220+E{n}01+9'NAD+BY+ACME'QTY+21:{n}'UNT+5+1'" +
                 $"UNH+2+ORDERS:D:96A:UN'BGM+220+E{n}02+9'NAD+BY+BE?+TA'QTY+21:7'UNT+5+2'UNZ+2+{n}'"
        };

        /// <summary>
        /// Builds the sorted "OrderNo:Customer:Qty" strings that files 1 and 2 of a type carry,
        /// with order numbers starting with the type's first letter. For Xml and n = 2 it yields
        /// X201 with quantity 2 and X202 with quantity 7. For Edi the second customer is expected
        /// as BE+TA, because the released ?+ in the EDI text has to come out as a plain "+".
        /// </summary>
        private static string[] Expected(string type) => new[] { 1, 2 }
            .SelectMany(n => new[] { $"{type[0]}{n}01:ACME:{n}", $"{type[0]}{n}02:{(type == "Edi" ? "BE+TA" : "BETA")}:7" }).OrderBy(s => s).ToArray();

        /// <summary>
        /// Reads every request the fixture kept for /ZT02/{method}, takes the Order object from
        /// each JSON body and formats it the way Expected does, sorted so that arrival order does
        /// not matter.
        /// </summary>
        private string[] Posted(string method) => _fx.Kept($"/ZT02/{method}")
            .Select(k => JObject.Parse((string)k["body"]!)["Order"]!).Select(o => $"{o["OrderNo"]}:{o["Customer"]}:{o["Qty"]}").OrderBy(s => s).ToArray();

        /// <summary>
        /// Posts the body to Inbound/FileApi, blocking on .Result, and parses the JSON reply;
        /// callers read resultCode, or success and msg, from it.
        /// </summary>
        private JObject FileApi(string body) => JObject.Parse(_fx.Post("Inbound/FileApi", body).Content.ReadAsStringAsync().Result);

        [Fact]
        public void FtpFilesOfEachTypeReachTheOpenApiOnceAndAreBackedUp()
        {
            // Clears earlier kept requests so Posted sees only the orders from this run.
            _fx.ClearKept();
            // Ticks prefix the file names and the job name so the backup folders, which keep files
            // from earlier runs, can be filtered down to this run's files.
            var stamp = DateTime.Now.Ticks;
            var job = "Job" + stamp;
            foreach (var type in Ext.Keys)
            {
                var dir = Directory.CreateDirectory(Path.Combine(FtpRoot, "ZT02", type + "Order")).FullName;
                // Removes leftovers from earlier runs so that the empty-folder check and the order
                // comparison see only this run's two files.
                Array.ForEach(Directory.GetFiles(dir), File.Delete);
                for (var n = 1; n <= 2; n++)
                {
                    File.WriteAllText(Path.Combine(dir, $"{stamp}_{n}.{Ext[type]}"), Content(type, n));
                }
                // Only the XmlOrder call names a job, so only it writes the job-named log that the
                // lock check reads at the end.
                var jobName = type == "Xml" ? $",\"JobName\":\"{job}\"" : "";
                // A resultCode of 0 marks the run as successful; the checks that follow read
                // results without waiting, so processing is finished by the time the reply comes
                // back.
                Assert.Equal(0, (int)FileApi($"{{\"TTID\":\"ZT02\",\"Interface\":\"{type}Order\"{jobName}}}")["resultCode"]!);

                Assert.Equal(Expected(type), Posted(type + "Order"));
                // The source folder must be empty and the server-side _bak folder must hold both
                // stamped files, so each file was handled and then moved.
                Assert.Empty(Directory.GetFiles(dir));
                Assert.Equal(2, Directory.GetFiles(dir + "_bak", $"{stamp}_*").Length);
                // The local copy under ftpfiles/ZT02/{type}Order_bak may appear after the reply,
                // so this polls with WaitFor until both stamped files are present.
                Assert.True(ZalrazoFixture.WaitFor(() => Directory.GetFiles(Path.Combine(ZalrazoFixture.AppDir, "ftpfiles", "ZT02", type + "Order_bak"), $"{stamp}_*").Length == 2, 100));
            }
            // Single() fails if the job's log under txtLog was written zero times or under several
            // paths.
            var log = Directory.GetFiles(Path.Combine(ZalrazoFixture.AppDir, "txtLog"), $"ZALRAZO.ZT02.Inbound.File.{job}(XmlOrder).txt", SearchOption.AllDirectories).Single();
            Assert.Contains($"锁:ZT02.Inbound.File.{job}(XmlOrder)获取到了分布式锁", File.ReadAllText(log));
            // The job log must not contain any apikey= text.
            Assert.DoesNotContain("apikey=", File.ReadAllText(log));
        }

        [Fact]
        public void SftpFilesAreFetchedAndMovedToTheServersBackupFolder()
        {
            _fx.ClearKept();
            var dir = "/tmp/zalrazo-sftp/ZT02/SftpJsonOrder";
            // Connects to the SFTP server directly so the test can prepare the remote folders and
            // inspect them afterwards.
            using var sftp = new SftpClient("127.0.0.1", 2222, "zalrazo", "zalrazo");
            sftp.Connect();
            // Creates the parent folder before the interface folder, because each CreateDirectory
            // call makes one level only.
            foreach (var d in new[] { "/tmp/zalrazo-sftp/ZT02", dir })
            {
                if (!sftp.Exists(d))
                {
                    sftp.CreateDirectory(d);
                }
            }
            // Deletes only regular files from the folder, leaving its directory entries alone.
            foreach (var f in sftp.ListDirectory(dir).Where(f => f.IsRegularFile))
            {
                sftp.DeleteFile(f.FullName);
            }
            var stamp = DateTime.Now.Ticks;
            sftp.WriteAllText($"{dir}/{stamp}_1.json", Content("Json", 1));
            sftp.WriteAllText($"{dir}/{stamp}_2.json", Content("Json", 2));

            Assert.Equal(0, (int)FileApi("{\"TTID\":\"ZT02\",\"Interface\":\"SftpJsonOrder\"}")["resultCode"]!);

            Assert.Equal(Expected("Json"), Posted("SftpJsonOrder"));
            // The stamped files must be gone from the remote folder and both present in its remote
            // _bak folder; the local ftpfiles copy is then polled for.
            Assert.DoesNotContain(sftp.ListDirectory(dir), f => f.Name.StartsWith(stamp.ToString()));
            Assert.Equal(2, sftp.ListDirectory(dir + "_bak").Count(f => f.Name.StartsWith(stamp.ToString())));
            Assert.True(ZalrazoFixture.WaitFor(() => Directory.GetFiles(Path.Combine(ZalrazoFixture.AppDir, "ftpfiles", "ZT02", "SftpJsonOrder_bak"), $"{stamp}_*").Length == 2, 100));
        }

        /// <summary>
        /// The SFTP adapter on a folder holding a subfolder, a readable file and one it cannot read:
        /// only the two files are listed, and the unreadable one stays on the server.
        /// </summary>
        [Fact]
        public void SftpDownloadListsOnlyFilesAndKeepsOneItCouldNotRead()
        {
            var stamp = DateTime.Now.Ticks;
            var dir = $"/tmp/zalrazo-sftp/ZT02/adapter{stamp}";
            var local = Path.Combine(Path.GetTempPath(), $"zt02-sftp-{stamp}");
            using var sftp = new SftpClient("127.0.0.1", 2222, "zalrazo", "zalrazo");
            sftp.Connect();
            sftp.CreateDirectory(dir);
            sftp.CreateDirectory(dir + "/sub");
            sftp.WriteAllText(dir + "/a.txt", "a");
            sftp.WriteAllText(dir + "/b.txt", "b");
            // Mode 0 removes every permission from b.txt, so reading it fails while the file still
            // shows up in the listing.
            sftp.ChangePermissions(dir + "/b.txt", 0);
            // Sends the adapter's log messages to memory so the count of listed files can be
            // checked.
            var memory = new NLog.Targets.MemoryTarget { Layout = "${message}" };
            var config = new NLog.Config.LoggingConfiguration();
            config.AddRuleForAllLevels(memory);
            var logger = new LogFactory { Configuration = config }.GetLoggerEx("Test.ZT02.Sftp");

            // Calls the adapter directly, without the workflow, so the test sees only how it lists
            // and fetches files.
            new ZALRAZO.Common.Ftp.SftpUpDownloadFileAdapter().DownLoadFile(logger,
                new UpDownloadFileAdapterDto { Type = UpDownloadFileAdapterTypeEnum.SFTP, Server = "127.0.0.1", Port = 2222, User = "zalrazo", Pwd = "zalrazo" }, dir, "", local);

            // The count in the message is [2]: a.txt and b.txt were listed, and the sub folder was
            // not.
            Assert.Contains(memory.Logs, l => l.StartsWith("获取到[2]个文件"));
            Assert.Equal("a", File.ReadAllText(Path.Combine(local, "a.txt")));
            Assert.False(File.Exists(Path.Combine(local, "b.txt")));
            // a.txt no longer appears on the server after its download, while b.txt and sub
            // remain. Names starting with a dot are filtered out so the . and .. entries do not
            // count.
            Assert.Equal(new[] { "b.txt", "sub" }, sftp.ListDirectory(dir).Select(f => f.Name).Where(n => !n.StartsWith(".")).OrderBy(n => n));
            sftp.DeleteFile(dir + "/b.txt");
            sftp.DeleteDirectory(dir + "/sub");
            sftp.DeleteDirectory(dir);
            Directory.Delete(local, true);
        }

        [Fact]
        public void FileApiWithoutTtidOrInterfaceGetsTheErrorReply()
        {
            // A request without TTID fails with a message naming TTID; one without Interface fails
            // with a message naming InterfaceName.
            var reply = FileApi("{\"Interface\":\"XmlOrder\"}");
            Assert.False((bool)reply["success"]!);
            Assert.Contains("TTID", (string)reply["msg"]!);
            Assert.Contains("InterfaceName", (string)FileApi("{\"TTID\":\"ZT02\"}")["msg"]!);
        }

        /// <summary>
        /// The shipped XmlOrder interface, run in this process with its RobotMsg and mail settings
        /// from InboundSetting.xml and the robot pointed at the stand-in: a malformed file is moved to
        /// the error folder with a mail and a robot message; a file past FileExpireDays stays put.
        /// </summary>
        [Fact]
        public void MalformedFileGoesToTheErrorFolderWithMailAndRobotAndExpiredFileWaits()
        {
            // Loads the application settings into this process before the workflow reads them.
            ZalrazoFixture.LoadSettings();
            var setting = XDocument.Load(Path.Combine(Inbound, "InboundSetting.xml"));
            // Takes the shipped RobotMsg element, retargets its webhook host to the fixture's
            // StandinPort, and appends the first SendEmailMiddleware element. The combined string
            // is spliced in before <Mapping so this interface carries both alert settings.
            var alerts = setting.Root!.Element("RobotMsg")!.ToString().Replace("127.0.0.1:20040", $"127.0.0.1:{ZalrazoFixture.StandinPort}")
                + setting.Descendants("SendEmailMiddleware").First();
            var impl = new InboundFileConfigImpl
            {
                FileConfig = new InboundFileConfig
                {
                    TTID = "ZT02",
                    Method = "XmlOrder",
                    ApiKey = "ZT02",
                    MappingXmlStr = File.ReadAllText(Path.Combine(Inbound, "Mapping", "XmlOrder.xml"))
                        .Replace("FtpDir=\"/ZT02/XmlOrder\"", "FtpDir=\"/ZT02/none\"").Replace("<Mapping ", alerts + "<Mapping "),
                    DtoJsonStr = File.ReadAllText(Path.Combine(Inbound, "Dto", "Order.json")),
                    UpDownloadFileAdapterDto = new UpDownloadFileAdapterDto { Type = UpDownloadFileAdapterTypeEnum.FTP, Server = "127.0.0.1", Port = 2121, User = "zalrazo", Pwd = "zalrazo" }
                }
            };
            // Builds the middleware from the configuration; it has to run before the impl is put
            // into the cache and used.
            impl.InitMiddleware();
            // Configured step classes are looked up in the assembly named after the process (testhost here).
            impl.SendEmailMiddleware ??= new SendEmailMiddleware();
            // StartWork finds the interface through this cache entry, keyed by CacheId. Because
            // the whole dictionary is replaced, this is the only file interface known during the
            // test.
            MemoryCacheManager.Cacher.Set("Inbound.File", new Dictionary<string, InboundFileConfigImpl> { { impl.FileConfig.CacheId, impl } });
            var mapping = impl.FileConfig.Mapping;
            var stamp = DateTime.Now.Ticks;
            // An unclosed element makes this file fail conversion.
            File.WriteAllText(Path.Combine(mapping.LocalDir, $"bad{stamp}.xml"), "<Orders><Order>");
            var old = Path.Combine(mapping.LocalDir, $"old{stamp}.xml");
            File.WriteAllText(old, Content("Xml", 1));
            // A creation time 31 days back puts the file past a 30-day FileExpireDays, so it is
            // reported instead of processed.
            File.SetCreationTimeUtc(old, DateTime.UtcNow.AddDays(-31));
            _fx.ClearKept();
            var request = new InboundFileRequest { TTID = "ZT02", Interface = "XmlOrder" };

            // The run as a whole reports failure because one of its files failed.
            Assert.False(new InboundFileWorkflow().StartWork(request, new LogFactory().GetInboundFileLogger(request)).Success);

            // The mail body is searched in its Base64 form, so the expected text is encoded the
            // same way before the search.
            var mail = Convert.ToBase64String(Encoding.UTF8.GetBytes($"File bad{stamp}.xml failed"));
            // Waits for three things: the bad file in the error folder, two robot messages (one
            // per problem file), and a mail in the maildir's new folder.
            Assert.True(ZalrazoFixture.WaitFor(() => File.Exists(Path.Combine(mapping.LocalErrDir, $"bad{stamp}.xml")) && _fx.Kept("/robot/zt02").Count == 2
                && Directory.GetFiles("/tmp/zalrazo-mail/new").Any(f => File.ReadAllText(f).Contains(mail)), 100));
            var robot = string.Join("\n", _fx.Kept("/robot/zt02").Select(k => (string)JObject.Parse((string)k["body"]!)["text"]!["content"]!));
            Assert.Contains($"bad{stamp}.xml转换失败", robot);
            Assert.Contains($"old{stamp}.xml不在设置的过期时间30之内", robot);
            // The expired file stays where it was, and neither file reaches the open API.
            Assert.True(File.Exists(old));
            Assert.Empty(_fx.Kept("/ZT02/XmlOrder"));
            File.Delete(old);
        }

        /// <summary>
        /// The shipped XmlOrder interface run in this process, its OpenApiUrl on the stand-in's rejecting
        /// path: the file is posted, rejected and moved to the error folder, and the run fails.
        /// </summary>
        [Fact]
        public void FileRejectedByTheOpenApiFailsTheRun()
        {
            ZalrazoFixture.LoadSettings();
            var urls = AppSettingUtility.Instance.Urls;
            // The record is copied with only TMSUrl changed, pointing at the fixture's /tms path;
            // the finally block restores the original so later tests see the loaded urls.
            AppSettingUtility.Instance.Urls = urls with { TMSUrl = $"http://127.0.0.1:{ZalrazoFixture.StandinPort}/tms" };
            try
            {
                var impl = new InboundFileConfigImpl
                {
                    FileConfig = new InboundFileConfig
                    {
                        TTID = "ZT02",
                        Method = "RejectOrder",
                        ApiKey = "ZT02",
                        MappingXmlStr = File.ReadAllText(Path.Combine(Inbound, "Mapping", "XmlOrder.xml")).Replace("ZT02/XmlOrder", "ZT02/reject"),
                        DtoJsonStr = File.ReadAllText(Path.Combine(Inbound, "Dto", "Order.json")),
                        UpDownloadFileAdapterDto = new UpDownloadFileAdapterDto { Type = UpDownloadFileAdapterTypeEnum.FTP, Server = "127.0.0.1", Port = 2121, User = "zalrazo", Pwd = "zalrazo" }
                    }
                };
                impl.InitMiddleware();
                MemoryCacheManager.Cacher.Set("Inbound.File", new Dictionary<string, InboundFileConfigImpl> { { impl.FileConfig.CacheId, impl } });
                var file = Path.Combine(impl.FileConfig.Mapping.LocalDir, $"{DateTime.Now.Ticks}.xml");
                File.WriteAllText(file, Content("Xml", 1));
                _fx.ClearKept();
                var request = new InboundFileRequest { TTID = "ZT02", Interface = "RejectOrder" };

                Assert.False(new InboundFileWorkflow().StartWork(request, new LogFactory().GetInboundFileLogger(request)).Success);

                // Two posts are kept, one for each of the two orders in the file, even though the
                // open API rejects them.
                Assert.Equal(2, _fx.Kept("/ZT02/reject").Count);
                // The rejected file may be moved after StartWork returns, so the error folder is
                // polled.
                Assert.True(ZalrazoFixture.WaitFor(() => File.Exists(Path.Combine(impl.FileConfig.Mapping.LocalErrDir, Path.GetFileName(file)))));
            }
            finally
            {
                AppSettingUtility.Instance.Urls = urls;
            }
        }

        /// <summary>
        /// A tenant loaded in this process whose FileApiSetting has a RobotMsg and whose first group has
        /// its own: the first group's Api alerts its group's robot, the second group's Api the setting's.
        /// </summary>
        [Fact]
        public void RobotMsgOfTheSettingAndOfAGroupReachTheirOwnApis()
        {
            ZalrazoFixture.LoadSettings();
            // Tenant ZT98 is written under AppContext.BaseDirectory's Config folder and deleted
            // again in finally.
            var dir = Path.Combine(AppContext.BaseDirectory, "Config", "ZT98");
            Directory.CreateDirectory(Path.Combine(dir, "Inbound", "Mapping"));
            Directory.CreateDirectory(Path.Combine(dir, "Inbound", "Dto"));
            File.Copy(Path.Combine(Inbound, "Mapping", "XmlOrder.xml"), Path.Combine(dir, "Inbound", "Mapping", "XmlOrder.xml"), true);
            File.Copy(Path.Combine(Inbound, "Dto", "Order.json"), Path.Combine(dir, "Inbound", "Dto", "Order.json"), true);
            // Builds one FileApiGroup whose Api method is {name}Order, with an optional RobotMsg
            // of its own, reusing the copied XmlOrder mapping and Order dto.
            string Group(string name, string robot) => $"<FileApiGroup Name=\"{name}\">{robot}<DownloadAdapter Type=\"FTP\" Server=\"127.0.0.1\" Port=\"2121\" />" +
                $"<Apis><Api Method=\"{name}Order\" MappingXml=\"XmlOrder\" DtoJson=\"Order\" /></Apis></FileApiGroup>";
            File.WriteAllText(Path.Combine(dir, "Inbound", "InboundSetting.xml"), "<InboundSetting><FileApiSetting ApiKey=\"ZT98\"><RobotMsg WebhookUrl=\"http://127.0.0.1/robot/setting\" />" +
                Group("A", "<RobotMsg WebhookUrl=\"http://127.0.0.1/robot/a\" />") + Group("B", "") + "</FileApiSetting></InboundSetting>");
            // Returns null while the interface is not yet cached, "none" when it has no
            // RobotMsgSetting, and otherwise its webhook url; cache keys have the form
            // {TTID}.Inbound.File.{method}.
            string Robot(string method) => MemoryCacheManager.Cacher.TryGetValue("Inbound.File", out Dictionary<string, InboundFileConfigImpl> impls)
                && impls.TryGetValue($"ZT98.Inbound.File.{method}", out var impl) ? impl.FileConfig.RobotMsgSetting?.WebhookUrl ?? "none" : null;
            try
            {
                // The load is not awaited; the test polls the cache until BOrder appears and only
                // then reads both interfaces.
                new InboundConfigHelper().LoadConfigAsync(new LogFactory().GetLoggerEx("Test.InboundConfig"));

                Assert.True(ZalrazoFixture.WaitFor(() => Robot("BOrder") != null));
                // Group A keeps its own robot, while group B, which has none, falls back to the
                // setting-level RobotMsg.
                Assert.Equal("http://127.0.0.1/robot/a", Robot("AOrder"));
                Assert.Equal("http://127.0.0.1/robot/setting", Robot("BOrder"));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
