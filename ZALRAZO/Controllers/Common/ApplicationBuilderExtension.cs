/*
 * Builds the application's HTTP pipeline in a fixed order: request logging, static files, CORS,
 * routing, log and config file browsing, Consul configuration, body buffering, SOAP handling, then
 * the endpoints. UseZALRAZOEx is the single entry point and calls the other extension methods in
 * turn. UseConsulConfigCenter pushes local configuration to Consul when a Consul URL is set and
 * pulls it back, and a timed service repeats the pull. Inbound and outbound interface
 * configuration is always loaded from local files at the end, after each successful pull. NLog is
 * shut down when the host begins stopping.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using ZALRAZO.Common;
using ZALRAZO.Extensions;
using ZALRAZO.Models;
using ZALRAZO.Models.Workflow.Outbound;
using ZALRAZO.Workflow.Inbound;
using Exceptionless;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using NLog;
using SoapCore;
using System.ServiceModel;

namespace ZALRAZO.Controllers.Common
{
    /*
     * 关于App自己的 中间件扩展
     * 一个站点通常会用到好多中间件 那么我们只需要在这里面一个一个Use**并封装为使用简单的方法就可以了
     * 写这个扩展方便维护代码和进行AOP的处理
     * */

    public static class ApplicationBuilderExtension
    {
        /// <summary>
        /// 在特定IApplicationBuilder上 增加DEC中间件.
        /// </summary>
        /// <param name="app">扩展自的对象IApplicationBuilder.</param>
        /// <param name="env">webConfig里面设置为dev时使用.</param>
        /// <returns>返回新的IApplicationBuilder.</returns>
        public static IApplicationBuilder UseZALRAZOEx(this IApplicationBuilder app, IWebHostEnvironment env)
        {
            // The detailed exception page is added only when the host environment is Development.
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            // Middleware runs in registration order, so the logging middleware wraps everything
            // registered after it.
            app.UseMiddleware<LogRequestAndResponsMiddleware>();
            app.UseStaticFiles();
            // The CORS policy accepts every origin, method and header.
            app.UseCors(config =>
            {
                config.AllowAnyOrigin();
                config.AllowAnyMethod();
                config.AllowAnyHeader();
            });
            app.UseRouting();
            app.UseDirectoryBrowerEx();
            // Besides the optional Consul setup, this call always loads the inbound and outbound
            // configuration in its finally block, so that configuration is loaded while the
            // pipeline is being built.
            app.UseConsulConfigCenter();

            //Exceptionless
            ExceptionlessClient.Default.Configuration.UseFolderStorage("ExceptionlessLog");

            //防止request.body不能重新读取的问题
            app.Use(next => context =>
             {
                 // Buffering lets the request body be read more than once, so SOAP handling and
                 // later components can reread it. It must be registered before those components
                 // to take effect.
                 context.Request.EnableBuffering();
                 return next.Invoke(context);

             });

            //用来处理soap服务用的
            app.UseMiddleware<SoapMiddleware>();

            // This only registers a stopping callback and adds no middleware.
            app.ShutDownNlogEx();

            app.UseEndpoints(endpoints =>
            {  //接口中的soap支持
                //basic HttpBiding
                var basicBinding = new BasicHttpBinding(BasicHttpSecurityMode.None)
                {
                    MaxBufferPoolSize = int.MaxValue,
                    MaxBufferSize = int.MaxValue,
                    MaxReceivedMessageSize = int.MaxValue,
                    OpenTimeout = new TimeSpan(0, 10, 0),
                    CloseTimeout = new TimeSpan(0, 10, 0),
                    SendTimeout = new TimeSpan(0, 10, 0),
                    ReceiveTimeout = new TimeSpan(0, 10, 0)
                };
                // Both SOAP routes share one unsecured binding, with size limits of int.MaxValue
                // and 10-minute open, close, send and receive timeouts. The .svc route uses
                // DataContractSerializer and the .asmx route uses XmlSerializer.
                app.UseSoapEndpoint<Soap.SoapService>("/soapservice.svc", basicBinding, SoapSerializer.DataContractSerializer)
                    .UseSoapEndpoint<Soap.SoapService>("/soapservice.asmx", basicBinding, SoapSerializer.XmlSerializer);

                // A predicate that always returns true includes every registered health check in
                // the report.
                endpoints.MapHealthChecks("/HealthCheck", new HealthCheckOptions
                {
                    Predicate = check => true
                });

                endpoints.MapControllers();
            });
            return app;
        }

        /// <summary>
        /// Called from the finally block of UseConsulConfigCenter and again after each successful
        /// Consul pull, so in-memory configuration is refreshed from whatever files are on disk.
        /// </summary>
        private static void LoadZALRAZOConfig(LogFactory lf)
        {
            //管通接口的配置加载.
            var logger = lf.GetLoggerEx("Global.ConfigLog");
            new InboundConfigHelper().LoadConfigAsync(logger);
            new OutboundConfigHelper().LoadConfigAsync(logger);
        }

        public static IApplicationBuilder UseDirectoryBrowerEx(this IApplicationBuilder app)
        {
            // The logger is resolved before the try block so that the catch block can use it.
            var logger = app.ApplicationServices.GetService<LogFactory>().GetLoggerEx("Global.SystemLog");
            try
            {
                //Config目录发布
                var configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config");
                // Each directory is created first because PhysicalFileProvider needs an existing
                // directory.
                if (!Directory.Exists(configPath))
                {
                    Directory.CreateDirectory(configPath);
                }

                //txtLog目录发布.
                var logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "txtLog");
                if (!Directory.Exists(logPath))
                {
                    Directory.CreateDirectory(logPath);
                }
                //nlogs 目录发布
                var nlogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nlogs");
                if (!Directory.Exists(nlogPath))
                {
                    Directory.CreateDirectory(nlogPath);
                }

                //公共Ftp目录发布.
                var ftpPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ftpfiles");
                if (!Directory.Exists(ftpPath))
                {
                    Directory.CreateDirectory(ftpPath);
                }

                // Serves the txtLog folder under /log with directory listing and the custom HTML
                // formatter.
                var serverOpt = new FileServerOptions()
                {
                    EnableDirectoryBrowsing = true,//是否显示目录
                    RequestPath = new PathString("/log"), //指定所需文件资源文件地址路由。
                    FileProvider = new PhysicalFileProvider($"{logPath}") //指定所需文件资源文件系统路径。
                };
                // Only files under /log get this override. For example, both "a.txt" and "A.TXT"
                // match because the comparison ignores case, and both are sent as UTF-8 plain
                // text.
                serverOpt.StaticFileOptions.OnPrepareResponse = ctx =>
                {
                    //txt日志文件发布设置中文.
                    if (ctx.File.Name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                    {
                        ctx.Context.Response.ContentType = "text/plain;charset=utf-8";
                    }
                };

                serverOpt.DirectoryBrowserOptions.Formatter = new ZALRAZOHtmlDirectoryFormatter();
                app.UseFileServer(serverOpt);

                // The nlogs folder under /nlog uses the default listing formatter and default
                // content types.
                app.UseFileServer(new FileServerOptions()
                {
                    EnableDirectoryBrowsing = true,//是否显示目录
                    RequestPath = new PathString("/nlog"), //指定所需文件资源文件地址路由。
                    FileProvider = new PhysicalFileProvider($"{nlogPath}") //指定所需文件资源文件系统路径。
                });

                var configServerOpt = new FileServerOptions()
                {
                    EnableDirectoryBrowsing = true,//是否显示目录
                    RequestPath = new PathString("/config"), //指定所需文件资源文件地址路由。
                    FileProvider = new PhysicalFileProvider($"{configPath}") //指定所需文件资源文件系统路径。
                };
                configServerOpt.DirectoryBrowserOptions.Formatter = new ZALRAZOHtmlDirectoryFormatter();
                app.UseFileServer(configServerOpt);

                var ftpServerOpt = new FileServerOptions()
                {
                    EnableDirectoryBrowsing = true,//是否显示目录
                    RequestPath = new PathString("/ftpfiles"), //指定所需文件资源文件地址路由。
                    FileProvider = new PhysicalFileProvider($"{ftpPath}") //指定所需文件资源文件系统路径。
                };
                ftpServerOpt.DirectoryBrowserOptions.Formatter = new ZALRAZOHtmlDirectoryFormatter();
                app.UseFileServer(ftpServerOpt);

                return app;
            }
            catch (Exception ex)
            {
                // The exception is logged and rethrown, so startup stops.
                logger.Error(ex, "UseDirectoryBrowerEx时发生错误");
                throw;
            }
        }

        public static IApplicationBuilder UseConsulConfigCenter(this IApplicationBuilder app)
        {
            var lf = app.ApplicationServices.GetService<LogFactory>();
            var logger = lf.GetLoggerEx("Global.SystemLog");
            try
            {
                // An empty or whitespace URL skips Consul entirely. The finally block still loads
                // the local configuration.
                if (AppSettingUtility.Instance.Urls.ConsulUrl.IsEmptyTrim())
                {
                    return app;
                }

                var consulUri = new Uri(AppSettingUtility.Instance.Urls.ConsulUrl);
                // If connecting fails, the error is logged and the app keeps its local
                // configuration files.
                var useConsulResult = ConsulHelper.UseZalrazoConsulEx(app, consulUri, logger);
                if (!useConsulResult.Success)
                {
                    logger.Error($"使用consul时失败,采用本地的配置文件,错误信息:{useConsulResult.Msg}");
                    return app;
                }

                //以下所有错误均不影响程序启动，只记录日志
                //Put AppSettings.json
                ConsulHelper.PutAppSettingsForConsul(consulUri);
                //Put nlog.config
                ConsulHelper.PutFile2Consul(consulUri, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nlog.config"), "nlog.config");

                //Put Config
                var putDirResult = ConsulHelper.PutDir2Consul(consulUri, Path.Combine(AppContext.BaseDirectory, "Config"), false, 3);
                // When per-file results exist, only failed items with non-blank messages are kept.
                // For example, failures "x" and "y" plus one failure with a blank message give
                // "x;y". A failure here is logged as Info because keys that already exist are
                // expected.
                if (!putDirResult.Success)
                {
                    var errMsg = putDirResult.Result == null ? putDirResult.Msg : putDirResult.Result.Where(s => s.Success == false && s.Msg.IsNotEmptyTrim()).Select(d => d.Msg).Join(";");
                    logger.Info($"将Config中的配置文件Put到Consul时失败,有可能是consul已经存在,正常逻辑,错误消息:{errMsg}");
                }

                // One pull runs right away. The timed service then repeats it with an interval
                // argument of 300.
                ReloadConsulConfig(logger, consulUri);

                //定时获取consul中的数据
                new TimedExecutService("GetAllKeyFormConsul", () =>
                {
                    //consul中数据获取到本地，并保存在本地.
                    ReloadConsulConfig(logger, consulUri);
                }, 300, logger).StartAsync(CancellationToken.None);
                return app;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "UseConsulConfigCenter时发生错误");
                throw;
            }
            finally
            {
                // This runs on success, on early return and before an exception propagates.
                LoadZALRAZOConfig(lf);
            }
        }

        private static void ReloadConsulConfig(LoggerEx logger, Uri consulUri)
        {
            //appsettings拉取
            var pullAppSettingsResult = ConsulHelper.PullAppSettingsForConsul(consulUri);
            // A failed appsettings pull is only logged, and the pull of the remaining keys still
            // goes ahead.
            if (!pullAppSettingsResult.Success)
            {
                logger.Error($"从consul拉取Appsetting到本地时未成功,错误消息:{pullAppSettingsResult.Msg}");
            }
            var getResult = ConsulHelper.GetAllAndSave(consulUri);
            if (!getResult.Success)
            {
                // The message is built the same way as for the Put failure above.
                var errMsg = getResult.Result == null ? getResult.Msg : getResult.Result.Where(s => s.Success == false && s.Msg.IsNotEmptyTrim()).Select(d => d.Msg).Join(";");
                logger.Error($"从consul拉取配置到本地时未成功,错误消息:{errMsg}");
                // Returning here skips the reload, so in-memory configuration stays as it was
                // before this pull.
                return;
            }
            //顺利从consul拉取配置 加载到内存中
            LoadZALRAZOConfig(logger.Factory);
        }

        /// <summary>
        /// 关闭nlog，会自动把缓冲区的数据写到文件中，这样不会丢数据.
        /// </summary>
        private static void ShutDownNlogEx(this IApplicationBuilder app)
        {
            // GetRequiredService throws if the lifetime service is not registered.
            var lifeTime = app.ApplicationServices.GetRequiredService<IHostApplicationLifetime>();
            lifeTime.ApplicationStopping.Register(() =>
            {
                // LogManager.Shutdown flushes buffered NLog targets when the host begins stopping.
                LogManager.Shutdown();
            });
        }
    }
}
