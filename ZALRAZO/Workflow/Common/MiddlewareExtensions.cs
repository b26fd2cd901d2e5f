/*
 * Turns a middleware configuration record into an instance of the requested middleware type by
 * resolving its configured class name to a runtime type. The four public extension methods each
 * fix a direction (inbound or outbound) and a transport (Http, Db or File) and hand off to one
 * shared resolver. The resolver tries a fixed sequence of candidate type names, first scoped to
 * the running application's domain name and then to the ZALRAZO middleware namespace. It
 * instantiates the first type found; when the record is absent or no candidate resolves, it
 * returns the caller's default.
 */
using ZALRAZO.Extensions;
using ZALRAZO.Models;
using ZALRAZO.Models.Inbound.File;
using ZALRAZO.Models.Inbound.Http;
using ZALRAZO.Models.Outbound.Db;
using ZALRAZO.Models.Outbound.Http;
using System;

namespace ZALRAZO.Workflow.Common
{
    public static class MiddlewareExtensions
    {
        /// <summary>
        /// Each public entry point differs only in the direction flag and transport string it
        /// passes, which pick the "Inbound"/"Outbound" and "Http"/"Db"/"File" segments of the
        /// candidate names.
        /// </summary>
        public static T GetInboundHttpMiddleware<T>(this MiddlewareBaseDto dto, T defaultMiddleware = null) where T : class
        {
            return GetMiddleware<T>(dto, defaultMiddleware, true, "Http");
        }
        public static T GetOutboundHttpMiddleware<T>(this MiddlewareBaseDto dto, T defaultMiddleware = null) where T : class
        {
            return GetMiddleware<T>(dto, defaultMiddleware, false, "Http");
        }
        public static T GetOutboundDbMiddleware<T>(this MiddlewareBaseDto dto, T defaultMiddleware = null) where T : class
        {
            return GetMiddleware<T>(dto, defaultMiddleware, false, "Db");
        }
        public static T GetInboundFileMiddleware<T>(this MiddlewareBaseDto dto, T defaultMiddleware = null) where T : class
        {
            return GetMiddleware<T>(dto, defaultMiddleware, true, "File");
        }
        /// <summary>
        /// Candidates run in a fixed order and the first non-null type wins. For example, with
        /// domain name "App", class "Foo", outbound Db, the order is "Foo", "App.Middleware.Foo",
        /// "App.Foo", "App.Middleware.Outbound.Db.Foo", "App.Middleware.Outbound.Foo", then the
        /// ZALRAZO-scoped names.
        /// </summary>
        private static T GetMiddleware<T>(MiddlewareBaseDto dto, T defaultMiddleware, bool isInbound, string strType = "Http") where T : class
        {
            // A null or null-flagged record skips lookup entirely, so the default (possibly null)
            // is returned.
            if (dto == null || dto.IsNull)
            {
                return defaultMiddleware;
            }
            // The domain's friendly name serves both as the scope argument and as the prefix of
            // the first set of candidate names.
            string defaultNamespace = AppDomain.CurrentDomain.FriendlyName;
            //如果配置项里没有带命名空间
            Type middlewareType = ZALRAZO.Common.RuntimeHelper.GetType(defaultNamespace, dto.Class);
            string inOutBoundClassName = isInbound ? "Inbound" : "Outbound";
            if (middlewareType == null)
            {
                middlewareType = ZALRAZO.Common.RuntimeHelper.GetType(defaultNamespace, $"{ defaultNamespace}.Middleware.{ dto.Class}");
            }
            if (middlewareType == null)
            {
                middlewareType = ZALRAZO.Common.RuntimeHelper.GetType(defaultNamespace, $"{ defaultNamespace}.{ dto.Class}");
            }
            if (middlewareType == null)
            {
                middlewareType = ZALRAZO.Common.RuntimeHelper.GetType(defaultNamespace, $"{ defaultNamespace}.Middleware.{inOutBoundClassName}.{strType}.{ dto.Class}");
            }
            if (middlewareType == null)
            {
                middlewareType = ZALRAZO.Common.RuntimeHelper.GetType(defaultNamespace, $"{ defaultNamespace}.Middleware.{inOutBoundClassName}.{dto.Class}");
            }
            // Once host-relative names fail, the scope switches to the ZALRAZO middleware
            // namespace for this direction and transport, e.g. "ZALRAZO.Middleware.Outbound.Db".
            if (middlewareType == null)
            {
                defaultNamespace = $"ZALRAZO.Middleware.{inOutBoundClassName}.{strType}";
            }
            // Reassigning the scope above leaves the type null, so this and every later check
            // still runs.
            if (middlewareType == null)
            {
                middlewareType = ZALRAZO.Common.RuntimeHelper.GetType(defaultNamespace, $"{ dto.Class}");
            }
            if (middlewareType == null)
            {
                middlewareType = ZALRAZO.Common.RuntimeHelper.GetType(defaultNamespace, $"ZALRAZO.Middleware.{ dto.Class}");
            }
            if (middlewareType == null)
            {
                middlewareType = ZALRAZO.Common.RuntimeHelper.GetType(defaultNamespace, $"ZALRAZO.Middleware.{inOutBoundClassName}.{strType}.{ dto.Class}");
            }
            if (middlewareType == null)
            {
                middlewareType = ZALRAZO.Common.RuntimeHelper.GetType(defaultNamespace, $"ZALRAZO.Middleware.{inOutBoundClassName}.{dto.Class}");
            }
            if (middlewareType == null)
            {
                middlewareType = ZALRAZO.Common.RuntimeHelper.GetType(defaultNamespace, $"ZALRAZO.{ dto.Class}");
            }
            // When no candidate resolves, the caller's default is returned rather than an
            // exception being raised.
            if (middlewareType == null)
            {
                return defaultMiddleware;
            }
            return ZALRAZO.Common.RuntimeHelper.CreateInstance<T>(middlewareType);
        }

    }
}
