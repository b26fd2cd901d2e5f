/*
 * Models an inbound HTTP request: URL, scheme and method flags, body, and query, authorization,
 * header and form dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZALRAZO.Models.Enums;

namespace ZALRAZO.Models.Inbound.Http
{
    public class InboundHttpRequest : InboundHttpRequestBase
    {
        public bool IsHttps { get; set; }
        public string Url { get; set; }
        public bool IsHttpPost { get; set; } = true;
        public string Body { get; set; }
        /// <summary>
        /// True only when query and form are empty and Body is null or empty; headers and
        /// authorization are ignored, so a request carrying only headers counts as empty.
        /// </summary>
        public bool IsEmpty => DicQuery.Any() == false && DicForm.Any() == false && String.IsNullOrEmpty(Body);

        /// <summary>
        /// Dictionaries start empty rather than null, which IsEmpty relies on, since Any() throws
        /// on null.
        /// </summary>
        public Dictionary<string, string> DicQuery { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> DicAuthorization { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> DicHeader { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> DicForm { get; set; } = new Dictionary<string, string>();


    }
}
