/*
 * Converts a raw POST body between XML and JSON: Xml2Json replies with JSON, and Json2Xml replies
 * with XML under an XML content type. Both read the whole body as UTF-8 and treat a blank body as
 * an error. Failures are returned in the same format as a success, with the default 200 status
 * rather than an error status.
 */
using System;
using System.IO;

using System.Text;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ZALRAZO.Extensions;
using Newtonsoft.Json;
using NLog;
using ZALRAZO.Models.Enums;
using Newtonsoft.Json.Linq;
using ZALRAZO.Workflow.Inbound.File;
using ZALRAZO.Models;
using ZALRAZO.Workflow.Inbound.Http;

namespace ZALRAZO.Controllers
{
    /// <summary>
    /// 功能接口, 非通用入口进去的接口
    /// </summary>
    public class ToolsController : ControllerBase
    {
        /// <summary>
        /// xml转Json
        /// </summary>
        [Route("Tools/Xml2Json")]
        [HttpPost]
        public IActionResult Xml2Json()
        {
            try
            {
                string postData = string.Empty;
                using (StreamReader reader = new StreamReader(HttpContext.Request.Body, Encoding.UTF8))
                {
                    // .Result blocks on the asynchronous read so the whole body is in memory
                    // before conversion starts.
                    postData = reader.ReadToEndAsync().Result;
                    reader.Close();
                }

                // A whitespace-only body counts as empty and goes to the catch below like any
                // other error.
                if (postData.IsEmptyTrim())
                    throw new Exception("参数不能为空!");

                // The empty string is passed to XML2Json as-is. The converted value is serialized
                // by JsonResult.
                return new JsonResult(postData.XML2Json(""));
            }
            catch (Exception ex)
            {
                // The exception object itself is serialized to JSON as the reply.
                return new JsonResult(ex);
            }
        }
        /// <summary>
        /// Json转Xml
        /// </summary>
        [Route("Tools/Json2Xml")]
        [HttpPost]
        public IActionResult Json2Xml()
        {
            try
            {
                string postData = string.Empty;
                using (StreamReader reader = new StreamReader(HttpContext.Request.Body, Encoding.UTF8))
                {
                    postData = reader.ReadToEndAsync().Result;
                    reader.Close();
                }

                if (postData.IsEmptyTrim())
                    throw new Exception("参数不能为空!");

                return new ContentResult
                {
                    ContentType = ContentTypeEnum.XmlApplication.ContentTypeStringEx(),
                    Content = postData.Json2XML()
                };
            }
            catch (Exception ex)
            {
                // ToXmlStrEx renders the exception as XML, so an error reply has the same format
                // as a successful conversion.
                return new ContentResult
                {
                    ContentType = ContentTypeEnum.XmlApplication.ContentTypeStringEx(),
                    Content = ex.ToXmlStrEx()
                };
            }
        }
    }
}
