/*
 * Writes each exception left unhandled by an MVC action to the "Global.SystemLog" logger, using
 * the LogFactory passed to the constructor. It returns a completed task and never sets
 * ExceptionHandled, so after logging the exception continues through the rest of the pipeline.
 */
using System;
using System.Threading.Tasks;
using ZALRAZO.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using NLog;

namespace ZALRAZO.Controllers.Filter
{
    /// <summary>
    ///  未捕获Exception异常记录日志
    /// </summary>
    public class SysExceptionFilter : IAsyncExceptionFilter
    {
        private LogFactory _LogFactory = null;
        public SysExceptionFilter(LogFactory loggerFactory)
        {
            _LogFactory = loggerFactory;
        }

        /// <summary>
        ///  OnExceptionAsync
        /// </summary>
        /// <param name="context">context</param>
        public Task OnExceptionAsync(ExceptionContext context)
        {
            // The logger is looked up by name on each exception, so the filter keeps only the
            // factory as state.
            var logger = _LogFactory.GetLoggerEx("Global.SystemLog");
            var ex = context.Exception;
            logger.Error(ex, "发生未捕获的异常");

            return Task.CompletedTask;
        }
    }
}
