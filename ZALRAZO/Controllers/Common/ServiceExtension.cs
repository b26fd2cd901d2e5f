/*
 * Configures the web host's services in one call: it fixes thread pool bounds and registers SOAP,
 * CORS, MVC with Newtonsoft JSON, health checks and two middlewares, then loads settings into the
 * static AppSettingUtility.Instance. The Redis and NLog steps read that static instance, so
 * InitialAppSetting has to run before them, as AddZALRAZOEx does. AddNLogEx rewrites nlog.config
 * on disk so its database and Exceptionless targets use the loaded settings, then loads that file
 * and registers the resulting LogFactory. UseCsRedisClient builds one client and hands it to the
 * static RedisHelper, not to the container.
 */
using CSRedis;
using ZALRAZO.Common;
using ZALRAZO.Controllers.Filter;
using ZALRAZO.Controllers.Soap;
using ZALRAZO.Extensions;
using ZALRAZO.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Newtonsoft.Json;
using Oracle.ManagedDataAccess.Client;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using NLog;
using NLog.Web;
using SoapCore;
namespace ZALRAZO.Controllers.Common
{
    public static class ServiceExtension
    {
        /// <summary>
        /// 初始化扩展
        /// </summary>
        /// <param name="services"></param>
        /// <param name="configuration"></param>
        /// <returns></returns>
        public static IServiceCollection AddZALRAZOEx(this IServiceCollection services, IConfiguration configuration)
        {

            // SetMinThreads returns false for values it rejects, such as values above the current
            // maximum, so startup stops with an exception instead of running on default pool
            // sizes.
            if (!ThreadPool.SetMinThreads(100, 100))
                throw new Exception("设置程序最小线程数失败!");
            // The maximum must stay at or above the minimum of 100 set just before, or
            // SetMaxThreads returns false and this throws.
            if (!ThreadPool.SetMaxThreads(2000, 2000))
                throw new Exception("设置程序最大线程数失败!");
            //单例
            services.TryAddSingleton<SoapService>();

            services.AddMemoryCache();
            //soap
            services.AddSoapCore();

            // Makes legacy code-page encodings available to Encoding.GetEncoding, which .NET Core
            // does not provide by default.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            //跨域
            services.AddCors(options =>
            {
                // This is a named policy, so it only takes effect where "DefaultCors" is applied
                // by that name.
                options.AddPolicy("DefaultCors", builder =>
                {
                    builder.AllowAnyOrigin()
                        .AllowAnyHeader()
                        .AllowAnyMethod();
                });
            });

            services.AddControllers(options =>
            {
                // Registered globally, so the filter applies to every controller action.
                options.Filters.Add<SysExceptionFilter>();
            }).AddNewtonsoftJson(options =>
            {
                // DateTime values are written as local time, and the format string below has no
                // offset part, so the time zone is not in the output.
                options.SerializerSettings.DateTimeZoneHandling = DateTimeZoneHandling.Local;
                options.SerializerSettings.DateFormatString = "yyyy-MM-dd HH:mm:ss";
                // A property that points back to an object already being serialized is skipped
                // instead of causing an error on the cycle.
                options.SerializerSettings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;

            });
            //初始化配置
            services.InitialAppSetting(configuration);

            //redis
            services.UseCsRedisClient(AppSettingUtility.Instance.Redis);

            //nlog
            services.AddNLogEx();

            //解析soap
            services.AddSoapServiceOperationTuner(new SoapServiceOperationTuner());
            //健康检查
            services.AddHealthChecks()
                .AddCheck("HealthCheck", () => HealthCheckResult.Healthy());

            // IMiddleware types are resolved from the container on each request, so they must be
            // registered here for the pipeline to create them.
            services.AddTransient<LogRequestAndResponsMiddleware>();
            services.AddTransient<SoapMiddleware>();

            //oracle
            OracleConfiguration.AddOracleTypesDeserialization();
            

            return services;
        }

        /// <summary>
        /// 初始化配置
        /// </summary>
        /// <param name="services"></param>
        /// <param name="configuration"></param>
        /// <returns></returns>
        public static IServiceCollection InitialAppSetting(this IServiceCollection services, IConfiguration configuration)
        {
            //完整配置
            AppSettingUtility.Instance = AppSettingHelper.Load(configuration);

            // The collection comes back unchanged; the only effect is the static settings instance
            // that the Redis and NLog steps read.
            return services;
        }

        /// <summary>
        /// 初始化NLog
        /// </summary>
        /// <param name="services"></param>
        /// <param name="configPath"></param>
        /// <returns></returns>
        public static IServiceCollection AddNLogEx(this IServiceCollection services,
            string configPath = "")
        {
            // An empty or blank path falls back to nlog.config beside the application binaries.
            if (configPath.IsEmptyTrim())
            {
                configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nlog.config");
            }



            // Without a config file nothing is registered, so no LogFactory can be resolved from
            // the container.
            if (!File.Exists(configPath))
            {
                return services;
            }

            //处理数据库add
            if (AppSettingUtility.Instance.Db != null)
            {
                // The file is patched only when database settings exist; the Exceptionless step
                // below is inside this branch too, so it is skipped when Db is null.
                var doc = new XmlDocument();
                doc.Load(configPath);

                var namespaceManager = new XmlNamespaceManager(doc.NameTable);
                // NLog config elements live in this default namespace, so XPath needs a prefix to
                // match them, and xsi is needed for the xsi:type test.
                namespaceManager.AddNamespace("n", "http://www.nlog-project.org/schemas/NLog.xsd");
                namespaceManager.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
                var dbTargetNodes = doc.SelectNodesEx("//n:target[@xsi:type='Database']", namespaceManager);
                for (var i = dbTargetNodes.Count - 1; i >= 0; i--)
                {
                    if (dbTargetNodes[i] is XmlElement ele)
                    {
                        // Every Database target gets the provider and log connection string from
                        // settings, replacing whatever the file held.
                        ele.SetAttribute("dbProvider", AppSettingUtility.Instance.Db.DbProvider);
                        ele.SetAttribute("connectionString", AppSettingUtility.Instance.Db.LogConnectionString);

                        //oracle
                        if (AppSettingUtility.Instance.Db.DbType.CompareEx("ORACLE", true))
                        {
                            // For Oracle, backticks are removed and @ parameter markers become
                            // Oracle's : bind markers, e.g. insert into `log` values(@msg) turns
                            // into insert into log values(:msg).
                            var commandTextNode = ele.SelectSingleNodeEx("n:commandText", namespaceManager);
                            var cmdStr = commandTextNode.GetChildNodeValue("", true);
                            if (cmdStr.IsNotEmptyTrim())
                            {
                                commandTextNode.InnerText = cmdStr.Replace("`", string.Empty).Replace('@', ':');
                            }

                            foreach (var param in ele.SelectNodesEx("n:parameter", namespaceManager))
                            {
                                if (param is XmlElement p)
                                {
                                    var name = param.GetAttributValue("name", true);
                                    // Parameter names get the same change, e.g. "@msg" becomes
                                    // ":msg", so they keep matching the markers in the rewritten
                                    // command text.
                                    p.SetAttribute("name", name.Replace('@', ':'));
                                }
                            }
                        }
                    }
                }

                //exceptionless
                if (AppSettingUtility.Instance.Exceptionless != null && AppSettingUtility.Instance.Exceptionless.ApiKey.IsNotEmptyTrim() &&
                    AppSettingUtility.Instance.Exceptionless.ServerUrl.IsNotEmptyTrim())
                {
                    var target = doc.SelectSingleNode("//n:target[@xsi:type='Exceptionless']", namespaceManager);
                    // Only the first Exceptionless target found is updated, and only when it
                    // already has attributes.
                    if (target is { Attributes: { Count: > 0 } } && target is XmlElement ele)
                    {
                        ele.SetAttribute("apiKey", AppSettingUtility.Instance.Exceptionless.ApiKey);
                        ele.SetAttribute("serverUrl", AppSettingUtility.Instance.Exceptionless.ServerUrl);
                    }
                }

                //保存
                doc.Save(configPath);
            }


            //reload
            var factory = NLogBuilder.ConfigureNLog(configPath);
            // The patched document was saved over the same file, so the factory built here, and
            // later runs, read the substituted values; the singleton is what SoapMiddleware
            // resolves.
            services.AddSingleton(factory);

            return services;
        }

        /// <summary>
        /// 扩展批量使用redis连接
        /// </summary>
        /// <param name="services"></param>
        /// <param name="redisConnectionStrings"></param>
        /// <returns></returns>
        public static IServiceCollection UseCsRedisClient(this IServiceCollection services, params string[] redisConnectionStrings)
        {
            if (services == null)
                throw new ArgumentNullException(nameof(services));

            // Nothing is set up when no strings are given or any one of them is blank; a single
            // blank entry disables all of them.
            if (redisConnectionStrings == null || redisConnectionStrings.IsEmpty() ||
                redisConnectionStrings.Any(s => s.IsEmptyTrim()))
                return services;


            CSRedisClient redisClient;

            // A single string builds a plain client; several build one client over all of them,
            // with null passed as the node rule.
            if (redisConnectionStrings.Length == 1)
            {
                if (redisConnectionStrings[0].IsEmptyTrim())
                    return services;
                redisClient = new CSRedisClient(redisConnectionStrings[0]);
            }
            else
            {
                redisClient = new CSRedisClient((Func<string, string>)null, redisConnectionStrings);
            }

            //初始化 RedisHelper
            RedisHelper.Initialization(redisClient);

            // RedisHelper is static, so code reaches the client through it and not through the
            // returned collection.
            return services;
        }
    }

}
