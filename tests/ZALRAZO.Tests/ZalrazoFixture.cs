/*
 * Starts two processes once for every check in the "app" collection: the python3 server from
 * stubs/standin.py and the built program. StartApp points the program's TMSUrl, WMSUrl, SCMUrl and
 * AOMSUrl settings at that server. It returns only after /HealthCheck answers. The checks then use
 * the App and Standin clients, and Kept and ClearKept read or empty what the python3 server
 * recorded. Scalar and Execute open a new MySQL connection for each statement. Dispose kills both
 * process trees.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Microsoft.Extensions.Configuration;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Xunit;
using ZALRAZO.Common;
using ZALRAZO.Models;

namespace ZALRAZO.Tests
{
    /// <summary>
    /// Starts the stand-in (stubs/standin.py) and the built program as its own process, once for
    /// all tests of the "app" collection. MariaDB and Redis are started by scripts/services.sh.
    /// </summary>
    public class ZalrazoFixture : IDisposable
    {
        /// <summary>
        /// With no ZALRAZO_TEST_PORT set, the program listens on 20032 and the python3 server on
        /// 20040.
        /// </summary>
        public static readonly int AppPort = int.Parse(Environment.GetEnvironmentVariable("ZALRAZO_TEST_PORT") ?? "20032");
        public static readonly int StandinPort = AppPort + 8;
        public const string Db = "server=127.0.0.1;port=3306;database=zalrazo;user=zalrazo;password=zalrazo;SslMode=None;AllowPublicKeyRetrieval=true";

        public static readonly string Root = FindRoot();
        /// <summary>
        /// A test base directory ending in bin/Debug/net10.0/ has its trailing slash trimmed. Its
        /// parent's name, Debug, then gives Root/ZALRAZO/bin/Debug/net10.0.
        /// </summary>
        public static readonly string AppDir = Path.Combine(Root, "ZALRAZO", "bin",
            new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/')).Parent!.Name, "net10.0");

        private readonly Process _standin;
        private readonly Process _app;
        /// <summary>
        /// The long timeout lets slow calls through the program finish before the client gives up.
        /// </summary>
        public HttpClient App { get; } = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{AppPort}/"), Timeout = TimeSpan.FromSeconds(120) };
        public HttpClient Standin { get; } = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{StandinPort}/") };

        public ZalrazoFixture()
        {
            // Working from Root lets the relative script path resolve.
            _standin = Process.Start(new ProcessStartInfo("python3", $"stubs/standin.py {StandinPort}") { WorkingDirectory = Root });
            _app = StartApp(AppPort, new Dictionary<string, string>());
        }

        /// <summary>
        /// Starts the program on a port, its urls pointed at the stand-in, and waits for /HealthCheck.
        /// </summary>
        public static Process StartApp(int port, Dictionary<string, string> env)
        {
            var psi = new ProcessStartInfo("dotnet", $"ZALRAZO.dll --urls http://127.0.0.1:{port}")
            {
                WorkingDirectory = AppDir,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (var system in new[] { "TMSUrl:tms", "WMSUrl:wms", "SCMUrl:scm", "AOMSUrl:aoms" })
            {
                var parts = system.Split(':');
                psi.Environment[parts[0]] = $"http://127.0.0.1:{StandinPort}/{parts[1]}";
            }
            psi.Environment["HostIpPort"] = $"127.0.0.1:{port}";
            // Caller values are applied last, so they can replace any of the variables set above.
            foreach (var kv in env)
            {
                psi.Environment[kv.Key] = kv.Value;
            }
            var process = Process.Start(psi);
            // Both output streams are read and thrown away so the child is not blocked by a full
            // pipe.
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            using var client = new HttpClient();
            // The loop sleeps only after a failed request. A reply other than "Healthy" retries at
            // once, so the sleeps add up to at most sixty seconds.
            for (var i = 0; i < 120; i++)
            {
                try
                {
                    if (client.GetStringAsync($"http://127.0.0.1:{port}/HealthCheck").Result == "Healthy")
                    {
                        return process;
                    }
                }
                catch (Exception)
                {
                    Thread.Sleep(500);
                }
            }
            throw new Exception("ZALRAZO did not start");
        }

        /// <summary>
        /// The program's appsettings.json for the classes called in this process, unless settings are already set.
        /// </summary>
        public static void LoadSettings()
        {
            // This loads the settings only when Instance is still null, so settings set earlier in
            // this process are kept.
            AppSettingUtility.Instance ??= AppSettingHelper.Load(new ConfigurationBuilder()
                .AddJsonFile(Path.Combine(AppDir, "appsettings.json")).Build());
        }

        /// <summary>
        /// What the stand-in kept, optionally only the requests whose path holds the text.
        /// </summary>
        public List<JObject> Kept(string pathPart = "")
        {
            // An empty pathPart matches every record, because every string contains the empty
            // string.
            return JArray.Parse(Standin.GetStringAsync("_kept").Result).Cast<JObject>()
                .Where(k => k["path"]!.ToString().Contains(pathPart)).ToList();
        }

        /// <summary>
        /// Polls the condition every 100 ms, at most tries times; its last answer.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int tries = 50)
        {
            // The condition is tried up to tries times with a sleep between tries, then once more
            // for the result. The default of 50 waits about five seconds at most.
            for (var i = 0; i < tries && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        public void ClearKept()
        {
            // This empties the record, so later Kept calls see only requests made after it.
            Standin.DeleteAsync("_kept").Wait();
        }

        public static object Scalar(string sql, string connectionString = Db)
        {
            using var conn = new MySqlConnection(connectionString);
            conn.Open();
            using var cmd = new MySqlCommand(sql, conn);
            // Returns the first column of the first row, such as a count(*).
            return cmd.ExecuteScalar();
        }

        public static void Execute(string sql, string connectionString = Db)
        {
            using var conn = new MySqlConnection(connectionString);
            conn.Open();
            using var cmd = new MySqlCommand(sql, conn);
            cmd.ExecuteNonQuery();
        }

        public HttpResponseMessage Post(string url, string body, string contentType = "application/json")
        {
            // The body is always sent as UTF-8, as JSON unless another content type is given.
            return App.PostAsync(url, new StringContent(body, System.Text.Encoding.UTF8, contentType)).Result;
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // The walk goes upward from the test output folder to the first folder holding a
            // ZALRAZO subfolder. If there is none, dir ends null and the return throws.
            while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "ZALRAZO")))
            {
                dir = dir.Parent;
            }
            return dir!.FullName;
        }

        public void Dispose()
        {
            foreach (var process in new[] { _app, _standin })
            {
                try
                {
                    // Kill(true) also ends child processes. A failure is ignored so the second
                    // process is still killed.
                    process.Kill(true);
                }
                catch (Exception)
                {
                }
            }
        }
    }

    /// <summary>
    /// Every class marked [Collection("app")] shares this single fixture, and xUnit does not run
    /// the tests of one collection in parallel.
    /// </summary>
    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<ZalrazoFixture>
    {
    }
}
