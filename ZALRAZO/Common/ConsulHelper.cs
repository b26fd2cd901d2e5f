/*
 * Mirrors the service's configuration between a local folder and a Consul key/value store, and
 * registers the running service with the Consul agent for HTTP health checks. Methods that talk to
 * Consul build a fresh ConsulClient for the given Uri. They block on the asynchronous call with
 * .Result or .Wait(), and report through ApiResultDto objects; almost all of them catch exceptions
 * and turn them into failure messages. Keys map to relative file paths: pulling writes each key
 * under a config directory, and pushing derives the key from a file's path below
 * BaseDirectory/Config. Registration depends on AppSettingUtility.Instance.HostIpPort, which
 * GetHostIp fills in when it is empty, and the registration is removed when the application stops.
 */
using Consul;

using ZALRAZO.Extensions;
using ZALRAZO.Models;

using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ZALRAZO.Common
{
    public static class ConsulHelper
    {
        /// <summary>
        /// 数据中心，默认dec
        /// </summary>
        private const string ConsulDataCenterName = "zalrazo";
        /// <summary>
        /// 当前接口的服务名称，默认dec
        /// </summary>
        private const string ConsulServiceName = "zalrazo";

        /// <summary>
        /// 获取ConsulClient客户端
        /// </summary>
        /// <param name="consulUrl"></param>
        /// <returns></returns>
        public static ConsulClient GetConsulClient(string consulUrl)
        {
            // new Uri throws for a null, malformed or relative string, and there is no try/catch
            // here, so that exception reaches the caller.
            return GetConsulClient(new Uri(consulUrl));
        }

        /// <summary>
        /// 获取ConsulClient客户端
        /// </summary>
        /// <param name="consulUri"></param>
        /// <returns></returns>
        public static ConsulClient GetConsulClient(Uri consulUri)
        {
            // A new client is created on every call; the callers in this class neither keep nor
            // dispose it.
            return new ConsulClient(
                (configuration) =>
                {
                    configuration.Address = consulUri;
                    configuration.Datacenter = ConsulDataCenterName;
                });
        }

        #region  Consul操作
        #region  获取Consul的信息
        /// <summary>
        /// 从consul获取某个Key的配置
        /// </summary>
        /// <returns></returns>
        public static ApiResultDtoStr GetKeyValue(Uri consulUri, string key)
        {
            try
            {
                // Checks a null Uri before reading Host; the same guard opens most of the Consul
                // operations.
                if (consulUri == null || consulUri.Host.IsEmptyTrim())
                {
                    return ApiResultDtoStr.CreateFailResult("Consul的信息不正确！");
                }
                if (key.IsEmptyTrim())
                {
                    return ApiResultDtoStr.CreateFailResult("要拉取的Key不能为空！");
                }
                var consulClient = GetConsulClient(consulUri);
                // .Result blocks the calling thread until Consul answers; a failure inside the
                // task surfaces as an exception caught below.
                var originResult = consulClient.KV.Get(key).Result;
                // A missing key leaves Response null, and a key stored with zero bytes is handled
                // the same way, so callers cannot tell an absent key from an empty one.
                if (originResult == null || originResult.Response == null || originResult.Response.Value.IsEmpty())
                {
                    return ApiResultDtoStr.CreateFailResult($"从consul获取{key}的结果为空！");
                }
                // Values are decoded as UTF-8, matching how PutKeyValue and SaveKeyValue2Local
                // encode them.
                return ApiResultDtoStr.CreateSuccessResult(System.Text.Encoding.UTF8.GetString(originResult.Response.Value));
            }
            catch (Exception ex)
            {
                return ApiResultDtoStr.CreateFailResult($"从consul拉取{key}的值发生错误:{ex.GetExMsg()}！");
            }
        }

        /// <summary>
        /// 获取所有的Keys
        /// </summary>
        /// <returns></returns>
        public static ApiResultDto<List<string>> GetAllKeys(Uri consulUri)
        {
            try
            {
                if (consulUri == null || consulUri.Host.IsEmptyTrim())
                {
                    return ApiResultDto<List<string>>.CreateFailResult("Consul的信息不正确！");
                }
                var consulClient = GetConsulClient(consulUri);
                // An empty prefix lists every key in the store.
                var originResult = consulClient.KV.Keys(string.Empty).Result;
                // An empty store counts as a failure here, not as an empty success.
                if (originResult == null || originResult.Response == null || originResult.Response.IsEmpty())
                {
                    return ApiResultDto<List<string>>.CreateFailResult($"从consul获取Keys的结果为空！");
                }
                return ApiResultDto<List<string>>.CreateSuccessResult(originResult.Response.ToList(), "获取所有keys成功");
            }
            catch (Exception ex)
            {
                return ApiResultDto<List<string>>.CreateFailResult($"从consul拉取Keys发生错误:{ex.GetExMsg()}！");
            }

        }

        /// <summary>
        /// 根据某个Path获取全部配置
        /// </summary>
        /// <returns></returns>
        public static ApiResultDto<List<KVPair>> GetAll(Uri consulUri)
        {
            try
            {
                if (consulUri == null || consulUri.Host.IsEmptyTrim())
                {
                    return ApiResultDto<List<KVPair>>.CreateFailResult("Consul的信息不正确！");
                }
                var consulClient = GetConsulClient(consulUri);
                // Unlike GetAllKeys, an empty store is a success: a null Response becomes an empty
                // list.
                var originResult = consulClient.KV.List(string.Empty).Result;
                if (originResult == null)
                {
                    return ApiResultDto<List<KVPair>>.CreateFailResult($"从consul获取所有配置的结果为空！");
                }
                return ApiResultDto<List<KVPair>>.CreateSuccessResult(originResult.Response?.ToList() ?? new List<KVPair>());
            }
            catch (Exception ex)
            {
                return ApiResultDto<List<KVPair>>.CreateFailResult($"从consul获取所有配置时发生错误:{ex.GetExMsg()}！");
            }
        }

        /// <summary>
        /// 根据某个Path获取全部配置并写到文件中
        /// </summary>
        /// <param name="consulUri"></param>
        /// <param name="configDir"></param>
        /// <returns></returns>
        public static ApiResultDto<List<ApiResultDtoStr>> GetAllAndSave(Uri consulUri, string configDir = "")
        {
            try
            {
                if (consulUri == null || consulUri.Host.IsEmptyTrim())
                {
                    return ApiResultDto<List<ApiResultDtoStr>>.CreateFailResult("Consul的信息不正确！");
                }
                var getAllRes = GetAll(consulUri);
                if (!getAllRes.Success)
                {
                    return ApiResultDto<List<ApiResultDtoStr>>.CreateFailResult($"从consul上GetAll时失败:{getAllRes.Msg}");
                }
                List<ApiResultDtoStr> writeRes = new List<ApiResultDtoStr>();

                // Each pair is written on its own, so one failing key does not stop the rest;
                // every per-key result is collected.
                foreach (var keyValue in getAllRes.Result)
                {
                    ApiResultDtoStr res = SaveKVPair2Local(keyValue, configDir);
                    writeRes.Add(res);
                }
                // Success only when every write succeeded; folder keys count as successes in
                // SaveKVPair2Local. On failure the whole list of per-key results is returned so
                // that each message can be inspected.
                if (writeRes.All(d => d.Success == true))
                {
                    return ApiResultDto<List<ApiResultDtoStr>>.CreateSuccessResult($"更新本地数据:{getAllRes.Result.Count}条");
                }
                else
                {
                    return ApiResultDto<List<ApiResultDtoStr>>.CreateFailMsgAndResult(writeRes, $"GetAllAndSave时失败!");
                }
            }
            catch (Exception ex)
            {
                return ApiResultDto<List<ApiResultDtoStr>>.CreateFailResult($"从consul获取保存配置时发生错误:{ex.GetExMsg()}！");
            }
        }


        /// <summary>
        /// 将consul上的某个Key写到本地
        /// </summary>
        /// <param name="kVPair"></param>
        /// <param name="configDir"></param>
        /// <returns></returns>
        public static ApiResultDtoStr SaveKVPair2Local(KVPair kVPair, string configDir = "")
        {
            try
            {
                // The key is checked first because it becomes the relative file path below.
                if (kVPair.Key.IsEmpty())
                {
                    return ApiResultDtoStr.CreateFailResult($"key为空");
                }
                if (kVPair.Value.IsEmpty())
                {
                    // A folder key (ending with "/") has no value and nothing to write, so it counts as saved.
                    return kVPair.Key.EndsWith("/") ? ApiResultDtoStr.CreateSuccessResult($"{kVPair.Key}是文件夹") : ApiResultDtoStr.CreateFailResult($"Value不能为空");
                }
                // With no directory given, files go to BaseDirectory/Config. PutFile2Consul and
                // PutDir2Consul read from the same folder by default, so a pull and a later push
                // use one place.
                if (configDir.IsEmptyTrim())
                {
                    configDir = Path.Combine(AppContext.BaseDirectory, "Config");
                }
                if (!Directory.Exists(configDir))
                {
                    Directory.CreateDirectory(configDir);
                }
                // FileHelper.GetRuntimeDirectory turns the key into a path under configDir.
                // Because keys can contain folder segments, the file's parent directory may not
                // exist yet, and it is created next.
                var localPath = Path.Combine(configDir, FileHelper.GetRuntimeDirectory(kVPair.Key));
                FileInfo fileInfo = new FileInfo(localPath);
                if (!fileInfo.Directory.Exists)
                {
                    fileInfo.Directory.Create();
                }
                // FileMode.Create truncates an existing file, so the local copy is replaced rather
                // than appended to, and the bytes are written exactly as Consul returned them.
                using (var fs = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    fs.Write(kVPair.Value, 0, kVPair.Value.Length);
                    fs.Flush();
                    fs.Close();
                    fs.Dispose();

                }
                return ApiResultDtoStr.CreateSuccessResult($"保存{kVPair.Key}成功");
            }
            catch (Exception ex)
            {
                return ApiResultDtoStr.CreateFailResult($"保存{kVPair.Key}时发生错误:{ex.GetExMsg()}！");
            }
        }

        /// <summary>
        /// 将consul上的某个Key-Value写到本地
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="configDir"></param>
        /// <returns></returns>
        public static ApiResultDtoStr SaveKeyValue2Local(string key, string value, string configDir = "")
        {
            try
            {
                if (key.IsEmpty())
                {
                    return ApiResultDtoStr.CreateFailResult($"key为空");
                }
                // The string is encoded as UTF-8 and passed to the pair-based writer. An empty
                // value is therefore rejected there unless the key ends with "/", and a null value
                // throws inside GetBytes and lands in the catch.
                return SaveKVPair2Local(new KVPair(key) { Value = System.Text.Encoding.UTF8.GetBytes(value) }, configDir);
            }
            catch (Exception ex)
            {
                return ApiResultDtoStr.CreateFailResult($"保存{key}时发生错误:{ex.GetExMsg()}！");
            }
        }

        /// <summary>
        /// 获取指定Key并保存到DEC
        /// </summary>
        /// <param name="consulUri"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static ApiResultDtoStr GetKVAndSaveKV2Local(Uri consulUri, string key)
        {
            try
            {
                // A failed read is passed back unchanged, so the caller sees GetKeyValue's own
                // message.
                ApiResultDtoStr getRes = GetKeyValue(consulUri, key);
                if (!getRes.Success)
                {
                    return getRes;
                }
                // No directory is passed, so the value is written into the default
                // BaseDirectory/Config folder.
                return SaveKeyValue2Local(key, getRes.Result);
            }
            catch (Exception ex)
            {
                return ApiResultDtoStr.CreateFailResult($"从consul更新{key}到DEC时发生错误:{ex.GetExMsg()}");
            }
        }

        /// <summary>
        /// 下载文件
        /// </summary>
        /// <param name="consulUri"></param>
        /// <returns></returns>
        public static ApiResultDto<FileInfo> GetDowloadFile(Uri consulUri)
        {
            try
            {
                // Staging folder for the export, separate from the default Config folder, so
                // exporting writes only into this folder and the zips folder.
                string dirPath = Path.Combine(AppContext.BaseDirectory, "ExportCofig");
                string fileName = $"zalrazo_config_back_{DateTime.Now:yyyy-MM-dd-HHmmssfff}.zip";

                string zipOutPath = Path.Combine(AppContext.BaseDirectory, "zips");
                if (!Directory.Exists(zipOutPath))
                {
                    Directory.CreateDirectory(zipOutPath);
                }
                // Every Consul entry is written into ExportCofig first, and that folder is then
                // zipped. The timestamp in the file name, down to milliseconds, keeps successive
                // exports from overwriting each other. Files left there by a failed export are
                // removed first, so they do not reach the zip.
                if (Directory.Exists(dirPath))
                {
                    Directory.Delete(dirPath, true);
                }
                var saveRes = GetAllAndSave(consulUri, dirPath);
                if (!saveRes.Success)
                {
                    // Failures from the save or the zip are thrown, and the catch below turns them
                    // into a single failure result.
                    throw new Exception(saveRes.Msg);
                }
                // The FileInfo that ZipDir returns for the archive becomes the result handed to
                // the caller.
                var zipRes = FileHelper.ZipDir(dirPath, zipOutPath, fileName, true, 20);

                if (!zipRes.Success)
                {
                    throw new Exception(zipRes.Msg);
                }
                return ApiResultDto<FileInfo>.CreateSuccessResult(zipRes.Result, "下载地址生成成功");
            }
            catch (Exception ex)
            {
                return ApiResultDto<FileInfo>.CreateFailResult($"下载文件过程中发生错误:{ex.GetExMsg()}");
            }
        }
        #endregion

        /// <summary>
        /// 在consul上删除
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static ApiResultDtoStr Delete(Uri consulUri, string key)
        {
            try
            {
                if (consulUri == null || consulUri.Host.IsEmptyTrim())
                {
                    return ApiResultDtoStr.CreateFailResult("Consul的信息不正确！");
                }

                var consulClient = GetConsulClient(consulUri);
                var deleteResult = consulClient.KV.Delete(key).Result;
                // The boolean Response from Consul alone decides between the success and failure
                // messages.
                if (!deleteResult.Response)
                {
                    return ApiResultDtoStr.CreateFailResult($"删除{key}失败");
                }
                return ApiResultDtoStr.CreateSuccessResult($"删除{key}成功");
            }
            catch (Exception ex)
            {
                return ApiResultDtoStr.CreateFailResult($"删除{key}时发生错误:{ex.GetExMsg()}！");
            }
        }

        #region  推送数据到Consul
        /// <summary>
        /// 将key-value推送到consul
        /// </summary>
        /// <returns></returns>
        public static ApiResultDtoStr PutKeyValue(Uri consulUri, string key, string value)
        {
            try
            {
                if (consulUri == null || consulUri.Host.IsEmptyTrim())
                {
                    return ApiResultDtoStr.CreateFailResult("Consul的信息不正确！");
                }
                // Blank keys and blank values are both refused, so this method cannot store an
                // empty value.
                if (key.IsEmptyTrim() || value.IsEmptyTrim())
                {
                    return ApiResultDtoStr.CreateFailResult("要推送的Key或者Value不能为空！");
                }

                var consulClient = GetConsulClient(consulUri);
                var kvPairNeedToPut = new KVPair(key)
                {
                    Value = System.Text.Encoding.UTF8.GetBytes(value)
                };
                // Put is sent without a check-and-set index, so any existing value for the key is
                // overwritten.
                var putResult = consulClient.KV.Put(kvPairNeedToPut).Result;
                if (putResult.Response)
                {
                    return ApiResultDtoStr.CreateSuccessResult("");
                }
                else
                {
                    // The whole write result is serialized into the message, so it carries
                    // Consul's full reply.
                    return ApiResultDtoStr.CreateFailResult($"推送consul时失败,接收结果是:{Newtonsoft.Json.JsonConvert.SerializeObject(putResult)}");
                }
            }
            catch (Exception ex)
            {
                return ApiResultDtoStr.CreateFailResult($"推送keyValue到consul时发生错误:{ex.GetExMsg()}！");
            }
        }

        /// <summary>
        /// 将某个路径文件推送到consul
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="key"></param>
        /// <param name="isReWrite">consul已经有此key了是否重写</param>
        /// <returns></returns>
        public static ApiResultDtoStr PutFile2Consul(Uri consulUri, string filePath, string key = "", bool isReWrite = false)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    return ApiResultDtoStr.CreateFailResult($"推送file:{filePath}到consul时,文件不存在！");
                }
                // With no key given, the key is the file path with the BaseDirectory/Config prefix
                // removed and one leading separator dropped; for example
                // "<base>/Config/sub/app.json" becomes "sub/app.json". The OS path separators
                // inside the remainder stay in the key.
                if (key.IsEmptyTrim())
                {
                    string configPath = Path.Combine(AppContext.BaseDirectory, "Config");
                    key = filePath.Replace(configPath, string.Empty);
                    if (key.StartsWith("\\"))
                    {
                        key = key.Substring(1);
                    }
                    if (key.StartsWith("/"))
                    {
                        key = key.Substring(1);
                    }
                }
                // An existing non-blank value is left in place unless isReWrite is set, and that
                // case reports success, so PutDir2Consul does not count it as a failure. A failed
                // read, including a missing key, falls through to the write.
                var original = GetKeyValue(consulUri, key);
                if (original.Success && original.Result.IsNotEmptyTrim() && !isReWrite)
                {
                    return ApiResultDtoStr.CreateSuccessResult($"consul已经存在Key:{key}的配置!");
                }
                string content = File.ReadAllText(filePath);
                return PutKeyValue(consulUri, key, content);
            }
            catch (Exception ex)
            {
                return ApiResultDtoStr.CreateFailResult($"推送file:{filePath}到consul时发生错误:{ex.GetExMsg()}！");
            }
        }

        /// <summary>
        /// 将某个目录所有文件推送到consul
        /// </summary>
        /// <returns></returns>
        public static ApiResultDto<List<ApiResultDtoStr>> PutDir2Consul(Uri consulUri, string dir = "", bool isReWrite = false, int reTryCount = 3)
        {
            try
            {
                if (dir.IsEmptyTrim())
                {
                    dir = Path.Combine(AppContext.BaseDirectory, "Config");
                }
                if (!Directory.Exists(dir))
                {
                    return ApiResultDto<List<ApiResultDtoStr>>.CreateFailResult($"推送文件夹:{dir}到consul时,文件夹不存在！");
                }
                // Every file is pushed with a key derived from its path, as in PutFile2Consul with
                // no key given.
                var fileList = FileHelper.GetDeepFileList(dir);
                if (fileList.IsEmpty())
                {
                    return ApiResultDto<List<ApiResultDtoStr>>.CreateFailResult($"推送文件夹:{dir}到consul时,文件中没有任何文件！");
                }
                List<ApiResultDtoStr> results = new List<ApiResultDtoStr>();
                foreach (var filePath in fileList)
                {
                    ApiResultDtoStr res = new ApiResultDtoStr();
                    // Each file gets up to reTryCount attempts, stopping at the first success.
                    // With reTryCount 0 or less no attempt is made, and the freshly created res
                    // decides the outcome.
                    for (int i = 0; i < reTryCount; i++)
                    {
                        res = PutFile2Consul(consulUri, filePath, string.Empty, isReWrite);
                        if (res.Success)
                        {
                            break;
                        }
                    }
                    // Only failures are kept, so on full success the list is empty and the result
                    // carries no per-file entries.
                    if (!res.Success)
                    {
                        results.Add(res);
                    }
                }
                // Since only failed results are stored, this holds exactly when the list is empty;
                // with three files failing, errorCount is 3.
                if (results.All(d => d.Success == true))
                {
                    return ApiResultDto<List<ApiResultDtoStr>>.CreateSuccessResult();
                }
                else
                {
                    var errorCount = results.Where(d => d.Success == false).Count();
                    return ApiResultDto<List<ApiResultDtoStr>>.CreateFailMsgAndResult(results, $"共有{errorCount}个文件推送失败！");
                }
            }
            catch (Exception ex)
            {
                return ApiResultDto<List<ApiResultDtoStr>>.CreateFailResult($"推送文件夹:{dir}到consul时发送错误:{ex.GetExMsg()}!");
            }
        }

        /// <summary>
        /// 将appsettings.json推送到consul
        /// </summary>
        /// <returns></returns>
        public static ApiResultDtoStr PutAppSettingsForConsul(Uri consulUri, bool isReWrite = false)
        {
            try
            {
                string appsettingsKey = "appsettings.json";
                var getRes = GetKeyValue(consulUri, appsettingsKey);
                // A successful read already implies a non-empty value, because GetKeyValue fails
                // on empty ones. An existing entry is therefore kept unless isReWrite is set. A
                // failed read, including a bad Uri, goes on to PutKeyValue, which makes its own
                // Uri check.
                if (getRes.Success && !isReWrite)
                {
                    return ApiResultDtoStr.CreateSuccessResult();
                }
                // The in-memory settings object is pushed, serialized with Newtonsoft.Json, rather
                // than the appsettings.json file on disk, so the stored JSON is what
                // AppSettingHelper.Load(string) reads back.
                var setting = AppSettingUtility.Instance;
                string content = Newtonsoft.Json.JsonConvert.SerializeObject(setting);
                return PutKeyValue(consulUri, appsettingsKey, content);
            }
            catch (Exception ex)
            {
                return ApiResultDtoStr.CreateFailResult(ex);
            }
        }
        #endregion

        /// <summary>
        /// 从consul拉取appsettings.json
        /// </summary>
        /// <returns></returns>
        public static ApiResultDtoStr PullAppSettingsForConsul(Uri consulUri)
        {
            try
            {
                if (consulUri == null || consulUri.Host.IsEmptyTrim())
                {
                    return ApiResultDtoStr.CreateFailResult("Consul的信息不正确！");
                }
                string appsettingsKey = "appsettings.json";
                var getRes = GetKeyValue(consulUri, appsettingsKey);
                // Only a non-empty successful read replaces the process-wide settings. Code still
                // holding the previous Instance reference keeps the old values. Otherwise the read
                // result is returned unchanged and Instance is untouched.
                if (getRes.Success && getRes.Result.IsNotEmptyTrim())
                {
                    AppSettingUtility.Instance = AppSettingHelper.Load(getRes.Result);
                    return ApiResultDtoStr.CreateSuccessResult();
                }
                return getRes;
            }
            catch (Exception ex)
            {
                return ApiResultDtoStr.CreateFailResult(ex);
            }
        }

        /// <summary>
        /// 将DEC注册到consul
        /// </summary>
        /// <returns></returns>
        public static ApiResultDtoStr UseZalrazoConsulEx(this IApplicationBuilder app, Uri consulUri, LoggerEx logger)
        {
            try
            {
                //获取Healthcheck超时时间，单位秒
                int healthCheckTimeOut = 5;
                //获取取消实例的超时时间
                int deregisterTimeOut = 5;
                //健康检查测试间隔
                int healthCheckIntervalTimeOut = 5;

                // GetHostIp must run first. It fills HostIpPort when empty and throws when no
                // address can be found, and the catch below logs that and returns it as a failure.
                GetHostIp(logger);
                if (AppSettingUtility.Instance.HostIpPort.IsEmptyTrim())
                {
                    return ApiResultDtoStr.CreateFailResult("未获取当前程序的ip和端口!");
                }
                var consulClient = GetConsulClient(consulUri);
                // HostIpPort holds "host:port", so reading it as an http Uri separates the two;
                // "myhost:20032" gives Host "myhost" and Port 20032.
                var selfInfo = new Uri($"{Uri.UriSchemeHttp}://{AppSettingUtility.Instance.HostIpPort}");
                var appName = AppDomain.CurrentDomain.FriendlyName;
                // The ID combines process name, host and port, so several instances on one machine
                // stay distinct, while a restarted instance registers under the same ID again.
                var serviceId = $"{appName}-{selfInfo.Host}-{selfInfo.Port}";
                var registration = new AgentServiceRegistration
                {
                    ID = serviceId,
                    Name = ConsulServiceName,
                    Address = selfInfo.Host,
                    Port = selfInfo.Port,
                    Check = new AgentServiceCheck
                    {
                        Timeout = TimeSpan.FromSeconds(healthCheckTimeOut),
                        DeregisterCriticalServiceAfter = TimeSpan.FromSeconds(deregisterTimeOut),
                        HTTP = $"{selfInfo}HealthCheck",
                        Interval = TimeSpan.FromSeconds(healthCheckIntervalTimeOut),

                    }
                };
                consulClient.Agent.ServiceRegister(registration).Wait();
                Microsoft.Extensions.Hosting.IHostApplicationLifetime applicationLifetime = app.ApplicationServices.GetRequiredService<Microsoft.Extensions.Hosting.IHostApplicationLifetime>();
                // Deregistration is tied to ApplicationStopping and waits synchronously, so a
                // graceful shutdown removes the entry. After an abrupt exit, the failing check and
                // DeregisterCriticalServiceAfter are what remove it.
                applicationLifetime.ApplicationStopping.Register(() =>
                {
                    consulClient.Agent.ServiceDeregister(serviceId).Wait();
                });
                return ApiResultDtoStr.CreateSuccessResult();
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"UseConsul时发生错误");
                return ApiResultDtoStr.CreateFailResult(ex);
            }
        }

        /// <summary>
        /// 获取程序的IP
        /// </summary>
        public static void GetHostIp(LoggerEx logger)
        {
            // A HostIpPort that is already set, whether from configuration or from settings pulled
            // from Consul, is kept and only logged.
            if (AppSettingUtility.Instance.HostIpPort.IsEmptyTrim())
            {
                #region 通过环境变量获取Ip，便于Docker
                var hostIpStr = Environment.GetEnvironmentVariable("hostip");
                logger.Info($"从环境变量获取的ip是:{hostIpStr}");
                int hostIpPort = Consts.ConstPort.DefaultZalrazoPort;
                // The hostip variable may carry "host:port"; "myhost:8080" gives host "myhost" and
                // port 8080. If the part after ":" is not a number, the default port stays.
                // Without ":" the whole value is the host and the default port is used.
                if (hostIpStr.IsNotEmptyTrim() && hostIpStr.ContainsEx(":", StringComparison.OrdinalIgnoreCase))
                {
                    var array = hostIpStr.Split(':');
                    hostIpStr = array[0];
                    if (int.TryParse(array[1], out int result))
                    {
                        hostIpPort = result;
                    }
                }
                if (hostIpStr.IsEmptyTrim())
                {
                    // Fallback: the first IPv4 unicast address that is not loopback, taken across
                    // all network interfaces in the order they are enumerated.
                    hostIpStr = NetworkInterface.GetAllNetworkInterfaces().Select(p => p.GetIPProperties())
                                  .SelectMany(p => p.UnicastAddresses)
                                  .Where(p => p.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(p.Address))
                                  .FirstOrDefault()?.Address?.ToString();
                }

                // When neither source yields an address, the method throws rather than leaving
                // HostIpPort empty.
                if (hostIpStr.IsEmptyTrim())
                {
                    logger.Error("未获取当前程序的ip和端口!");
                    throw new Exception("未获取当前程序的ip和端口!");
                }
                // The address is written back to the shared settings, so later calls find it set
                // and skip the lookup.
                AppSettingUtility.Instance.HostIpPort = $"{hostIpStr}:{hostIpPort}";
                #endregion
            }
            logger.Info("最终的HostIpPort是:" + AppSettingUtility.Instance.HostIpPort);
        }
        #endregion
    }
}
