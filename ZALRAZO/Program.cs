/*
 * Starts the web host with its content root at the application's base directory, binds to the
 * default port only when no urls setting exists, and wires services and the pipeline through
 * AddZALRAZOEx and UseZALRAZOEx.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using ZALRAZO.Common;
using ZALRAZO.Controllers.Common;

namespace ZALRAZO
{
    /// <summary>
    /// 程序入口
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            // Pinning the content root to the base directory lets relative paths resolve beside
            // the binaries even when started from another working directory.
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = args,
                ContentRootPath = AppContext.BaseDirectory
            });
            // A urls value from settings, environment or command line wins; the default applies
            // only without one.
            if (builder.Configuration["urls"] == null)
            {
                builder.WebHost.UseUrls($"http://*:{Consts.ConstPort.DefaultZalrazoPort}");
            }
            builder.Services.AddZALRAZOEx(builder.Configuration);
            var app = builder.Build();
            app.UseZALRAZOEx(app.Environment);
            app.Run();
        }
    }
}
