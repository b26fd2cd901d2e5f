/*
 * Exercises the inbound HTTP and SOAP paths for tenant ZT01. Through the running app, JSON and XML
 * bodies posted to Inbound/Api and SOAP envelopes posted to the asmx and svc endpoints are mapped
 * to DTOs and forwarded. The bodies the fixture kept for each open-API path are then checked for
 * mapped fields and the token. Other tests call pieces directly in this process:
 * FieldMappingMiddleware against mapping tables in Redis, StartWorkSoap with a cached
 * InboundHttpConfigImpl, ResultMiddleware and GetResultByListStr on canned open-API replies, and
 * the WSDL endpoint on a sample DTO. Tests that swap AppSettingUtility.Instance.Urls or write
 * tenant folders undo this in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Xml.Linq;
using System.Xml.Schema;
using CSRedis;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json.Linq;
using NLog;
using Xunit;
using ZALRAZO.Common;
using ZALRAZO.Extensions;
using ZALRAZO.Middleware.Inbound;
using ZALRAZO.Middleware.Inbound.Http;
using ZALRAZO.Models;
using ZALRAZO.Models.Enums;
using ZALRAZO.Models.Inbound;
using ZALRAZO.Models.Inbound.Http;
using ZALRAZO.Workflow.Inbound;
using ZALRAZO.Workflow.Inbound.Http;

namespace ZALRAZO.Tests
{
    /// <summary>
    /// Jobs 7 (inbound HTTP API) and 8 (inbound SOAP) of the README's Jobs, on Config/ZT01/Inbound.
    /// </summary>
    [Collection("app")]
    public class InboundHttpSoapTests
    {
        /// <summary>
        /// Paths on which the fixture keeps the forwarded order and shipment requests.
        /// </summary>
        private const string OrderApi = "/api/ZT01/OrderCreate";
        private const string ShipmentApi = "/api/ZT01/ShipmentCreate";
        private readonly ZalrazoFixture _fx;

        public InboundHttpSoapTests(ZalrazoFixture fx)
        {
            _fx = fx;
        }

        /// <summary>
        /// Posts through the fixture and returns the raw reply text, blocking on .Result; the
        /// content type defaults to JSON.
        /// </summary>
        private string PostText(string url, string body, string contentType = "application/json")
        {
            return _fx.Post(url, body, contentType).Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// Wraps the body in a SOAP 1.1 Envelope and sends it with a SOAPAction header. The ApiKey
        /// header is added only when a key is given, which lets the asmx tests tell a wrong key
        /// from a missing one.
        /// </summary>
        private HttpResponseMessage PostSoap(string url, string body, string action, string apiKey = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent($"<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>{body}</s:Body></s:Envelope>",
                    System.Text.Encoding.UTF8, "text/xml")
            };
            request.Headers.Add("SOAPAction", action);
            if (apiKey != null)
            {
                request.Headers.Add("ApiKey", apiKey);
            }
            return _fx.App.SendAsync(request).Result;
        }

        /// <summary>
        /// Parses the JSON body of each request kept for the path, in the order the requests
        /// arrived.
        /// </summary>
        private List<JObject> KeptBodies(string path)
        {
            return _fx.Kept(path).Select(k => JObject.Parse(k["body"]!.ToString())).ToList();
        }

        [Fact]
        public void ApiMapsJsonAndXmlBodiesToDtosCarryingTheToken()
        {
            _fx.ClearKept();
            // With this url form the method is OrderCreate and the key is the last segment,
            // ZT01KEY.
            var reply = JObject.Parse(PostText("Inbound/Api/OrderCreate/ZT01KEY", "{\"order\":{\"no\":\"A1\",\"cust\":\"C1\",\"qty\":\"3\"}}"));
            Assert.True((bool)reply["success"]);
            Assert.Equal("ok", (string)reply["result"]![0]!["msg"]);
            // The same api replies in XML when the request body is XML.
            Assert.Contains("<Success>true</Success>", PostText("Inbound/Api/OrderCreate/ZT01KEY", "<order><no>X1</no><cust>02</cust><qty>5</qty></order>", "text/xml"));

            var kept = KeptBodies(OrderApi);
            Assert.Equal(2, kept.Count);
            // Mapping renames no and cust to orderNo and customer, turns the qty text "3" into the
            // number 3, and translates C1 to CUST-0001. For the XML call, 02 becomes CUST-0002.
            Assert.Equal("{\"orderNo\":\"A1\",\"customer\":\"CUST-0001\",\"qty\":3}", kept[0]["order"]!.ToString(Newtonsoft.Json.Formatting.None));
            // Each forwarded body carries the token token-{ApiKey}.
            Assert.Equal("token-ZT01KEY", (string)kept[0]["token"]);
            Assert.Equal("CUST-0002", (string)kept[1]["order"]!["customer"]);
        }

        [Fact]
        public void SoapBodiesReachTheOpenApiAndWsdlListsTheOperations()
        {
            _fx.ClearKept();
            var asmx = PostSoap("WebService.asmx", "<tns:Shipment xmlns:tns=\"http://zalrazo.SoapService\"><tns:ShipmentArg><tns:shipment><tns:shipNo>S1</tns:shipNo>"
                + "<tns:carrier>SF</tns:carrier><tns:weight>1.5</tns:weight></tns:shipment></tns:ShipmentArg></tns:Shipment>", "http://zalrazo.SoapService/SoapService", "ZT01KEY");
            Assert.Contains("<Success>true</Success>", asmx.Content.ReadAsStringAsync().Result);
            // In the Invoke template, {0} adds a namespace declaration, {1} is its prefix on the
            // child elements, and {2} is the payload. The asmx call uses no prefix; the svc call
            // uses the data-contract namespace under a:.
            const string invoke = "<Invoke xmlns=\"http://tempuri.org/\"><request{0}><{1}ApiKey>ZT01KEY</{1}ApiKey><{1}Method>Shipment</{1}Method><{1}RequestData>{2}</{1}RequestData></request></Invoke>";
            // The XML payload is HTML-encoded so RequestData carries it as text rather than as
            // child elements; the svc call passes JSON text instead.
            var xmlData = WebUtility.HtmlEncode("<shipment><shipNo>S2</shipNo><carrier>EMS</carrier></shipment>");
            var svcNs = " xmlns:a=\"http://schemas.datacontract.org/2004/07/ZALRAZO.Models.Inbound.Http\"";
            Assert.Contains("<Success>true</Success>", PostSoap("soapservice.asmx", string.Format(invoke, "", "", xmlData), "http://tempuri.org/SoapService/Invoke").Content.ReadAsStringAsync().Result);
            // Only ":Success>true<" is matched because the svc reply puts a prefix on its
            // elements.
            Assert.Contains(":Success>true<", PostSoap("soapservice.svc", string.Format(invoke, svcNs, "a:", "{\"shipment\":{\"shipNo\":\"S3\"}}"), "http://tempuri.org/SoapService/Invoke").Content.ReadAsStringAsync().Result);
            foreach (var endpoint in new[] { "soapservice.asmx", "soapservice.svc" })
            {
                Assert.Contains("欢迎使用", PostSoap(endpoint, "<Hello xmlns=\"http://tempuri.org/\"/>", "http://tempuri.org/SoapService/Hello").Content.ReadAsStringAsync().Result);
            }

            var kept = KeptBodies(ShipmentApi);
            // The shipments are kept in call order S1, S2, S3, and S1's weight arrives as the
            // number 1.5.
            Assert.Equal(new[] { "S1", "S2", "S3" }, kept.Select(k => (string)k["shipment"]!["shipNo"]).ToArray());
            Assert.Equal(1.5, (double)kept[0]["shipment"]!["weight"]);
            Assert.All(kept, k => Assert.Equal("token-ZT01KEY", (string)k["token"]));
            // The tenant's WSDL lists Shipment as an operation, with typed xsd elements for its
            // fields.
            var wsdl = _fx.App.GetStringAsync("wsdl/ZT01").Result;
            Assert.Contains("<wsdl:operation name='Shipment'>", wsdl);
            Assert.Contains("<xsd:element name='shipNo' type='xsd:string'", wsdl);
        }

        [Fact]
        public void ApiKeyAndMethodAreFoundInTheBody()
        {
            _fx.ClearKept();
            // With no key or method in the url, both are read from the body: for JSON from a head
            // object, for XML from an ApiKey attribute on the root plus a Method element.
            Assert.Contains("\"success\":true", PostText("Inbound/Api", "{\"head\":{\"ApiKey\":\"ZT01KEY\",\"Method\":\"OrderCreate\"},\"order\":{\"no\":\"J1\"}}"));
            Assert.Contains("<Success>true</Success>", PostText("Inbound/Api", "<order ApiKey=\"ZT01KEY\"><head><Method>OrderCreate</Method></head><no>X3</no></order>", "application/xml"));
            Assert.Equal(new[] { "J1", "X3" }, KeptBodies(OrderApi).Select(k => (string)k["order"]!["orderNo"]).ToArray());
        }

        [Fact]
        public void WrongKeyMethodOrMissingFieldGetTheErrorReplyAndSendNothing()
        {
            _fx.ClearKept();
            const string order = "{\"order\":{\"no\":\"E1\"}}";
            // A wrong key in the url fails in the JSON reply and, for an XML body, in an XML reply
            // with ResultCode 99.
            Assert.Contains("没有匹配到配置文件中的ApiKey", JObject.Parse(PostText("Inbound/Api/OrderCreate/WRONG", order))["msg"]!.ToString());
            Assert.Contains("<Success>false</Success><ResultCode>99</ResultCode><Msg>没有匹配到配置文件中的ApiKey", PostText("Inbound/Api/OrderCreate/WRONG", "<order><no>E2</no></order>", "application/xml"));
            // A known key with an unknown method, OrderDelete, is refused.
            Assert.Contains("没有匹配到配置文件中的Api!", PostText("Inbound/Api/OrderDelete/ZT01KEY", order));
            // Leaving out no means the required orderNo is missing, so the reply fails and its msg
            // names the field.
            var missing = JObject.Parse(PostText("Inbound/Api/OrderCreate/ZT01KEY", "{\"order\":{\"cust\":\"C1\"}}"));
            Assert.False((bool)missing["success"]);
            Assert.Contains("orderNo", (string)missing["msg"]);
            // The asmx endpoint replies with Success false for a wrong header key but with 404
            // when no key is sent at all.
            Assert.Contains("<Success>false</Success>", PostSoap("WebService.asmx", "<Shipment><shipment><shipNo>E3</shipNo></shipment></Shipment>", "x", "WRONG").Content.ReadAsStringAsync().Result);
            Assert.Equal(HttpStatusCode.NotFound, PostSoap("WebService.asmx", "<Shipment><shipment><shipNo>E4</shipNo></shipment></Shipment>", "x").StatusCode);
            // An Invoke without RequestData is rejected with the parameter message.
            Assert.Contains("参数不正确", PostSoap("soapservice.asmx", "<Invoke xmlns=\"http://tempuri.org/\"><request><Method>Shipment</Method><ApiKey>ZT01KEY</ApiKey></request></Invoke>",
                "http://tempuri.org/SoapService/Invoke").Content.ReadAsStringAsync().Result);
            // A WSDL request for an unknown tenant returns text containing
            // DirectoryNotFoundException.
            Assert.Contains("DirectoryNotFoundException", _fx.App.GetStringAsync("wsdl/ZT01_NONE").Result);
            // None of the failed requests forwarded anything under /ZT01/.
            Assert.Empty(_fx.Kept("/ZT01/"));
        }

        [Fact]
        public void FieldMappingKeepsUnknownCodesAndFailsOnUnknownCategoryOrProperty()
        {
            // Reads the tables the started program loaded from Config/ZT01/Inbound/Mapping.xml.
            RedisHelper.Initialization(new CSRedisClient("127.0.0.1:6379,defaultDatabase=0"));
            var logger = new LogFactory().GetLoggerEx("Test.FieldMapping");
            // C1 has an entry in the Customer table; ZZ has none.
            var data = new List<object> { JObject.Parse("{\"o\":{\"customer\":\"C1\"}}"), JObject.Parse("{\"o\":{\"customer\":\"ZZ\"}}") };
            InboundFieldMappingMiddlewareDto Dto(string pname, string category) => new() { Mappings = new() { new() { PName = pname, Category = category } } };

            // The unknown code ZZ passes through unchanged, and only C1 is translated.
            var mapped = new FieldMappingMiddleware().Change(Dto("customer", "Customer"), "ZT01", "ZT01KEY", data, logger);
            Assert.True(mapped.Success);
            Assert.Equal(new[] { "CUST-0001", "ZZ" }, mapped.Result.Select(d => (string)((JObject)d)["o"]!["customer"]).ToArray());
            // An unknown category makes the result message name it, and a property missing from
            // the data fails the call.
            Assert.Contains("Nope", new FieldMappingMiddleware().Change(Dto("customer", "Nope"), "ZT01", "ZT01KEY", data, logger).Msg);
            Assert.False(new FieldMappingMiddleware().Change(Dto("missing", "Customer"), "ZT01", "ZT01KEY", data, logger).Success);
        }

        /// <summary>
        /// A second tenant with its own Mapping.xml, loaded in this process: each tenant maps with its own tables.
        /// </summary>
        [Fact]
        public void EachTenantMapsWithItsOwnTables()
        {
            RedisHelper.Initialization(new CSRedisClient("127.0.0.1:6379,defaultDatabase=0"));
            ZalrazoFixture.LoadSettings();
            // Tenant ZT97 maps C1 to ZT97-0001; its folder and its Redis key are removed in
            // finally.
            var dir = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "Config", "ZT97", "Inbound")).FullName;
            File.WriteAllText(Path.Combine(dir, "Mapping.xml"), "<Mapping><Customer><C1>ZT97-0001</C1></Customer></Mapping>");
            var logger = new LogFactory().GetLoggerEx("Test.FieldMapping");
            InboundFieldMappingMiddlewareDto dto = new() { Mappings = new() { new() { PName = "customer", Category = "Customer" } } };
            // Maps one record for the given ttid and returns its customer, or null when Result is
            // null, so the helper can be polled while loading runs.
            string Mapped(string ttid) => (string)((JObject)new FieldMappingMiddleware().Change(dto, ttid, "", new List<object> { JObject.Parse("{\"customer\":\"C1\"}") }, logger).Result?[0])?["customer"];
            try
            {
                // The load is not awaited; WaitFor polls until ZT97's table gives its own value.
                new InboundConfigHelper().LoadConfigAsync(logger);

                Assert.True(ZalrazoFixture.WaitFor(() => Mapped("ZT97") == "ZT97-0001"));
                // ZT01 still maps C1 to CUST-0001, so loading ZT97 left the other tenant's table
                // as it was.
                Assert.Equal("CUST-0001", Mapped("ZT01"));
            }
            finally
            {
                Directory.Delete(Path.GetDirectoryName(dir)!, true);
                RedisHelper.Del("ZALRAZO:Inbound:Mapping:ZT97");
            }
        }

        /// <summary>
        /// StartWorkSoap in this process, the urls pointed at the stand-in: a JSON text payload with the
        /// interface given, and a payload without the interface, which is then found by key and method;
        /// both reach the open API and succeed.
        /// </summary>
        [Fact]
        public void SoapWorkTakesJsonTextAndFindsTheInterfaceWhenNoneIsGiven()
        {
            ZalrazoFixture.LoadSettings();
            var urls = AppSettingUtility.Instance.Urls;
            // Points both TMSUrl and AOMSUrl at the fixture's server so the shipment posts are
            // kept whichever of them the interface uses.
            AppSettingUtility.Instance.Urls = urls with
            {
                TMSUrl = $"http://127.0.0.1:{ZalrazoFixture.StandinPort}/tms",
                AOMSUrl = $"http://127.0.0.1:{ZalrazoFixture.StandinPort}/aoms"
            };
            try
            {
                var inbound = Path.Combine(ZalrazoFixture.AppDir, "Config", "ZT01", "Inbound");
                var impl = new InboundHttpConfigImpl
                {
                    InboundHttpConfig = new InboundHttpConfig
                    {
                        TTID = "ZT01", ApiKey = "ZT01KEY", Method = "Shipment", MethodParamName = "Method",
                        MappingXmlStr = File.ReadAllText(Path.Combine(inbound, "Mapping", "Shipment.xml")),
                        DtoJsonStr = File.ReadAllText(Path.Combine(inbound, "Dto", "Shipment.json"))
                    }
                };
                impl.InitMiddleware();
                // This cache entry is where the second StartWorkSoap call, given a null impl,
                // finds the interface.
                MemoryCacheManager.Cacher.Set("Inbound.Http", new Dictionary<string, InboundHttpConfigImpl> { { impl.InboundHttpConfig.CacheId, impl } });
                _fx.ClearKept();

                // The first call passes JSON text together with the impl.
                Assert.True(InboundHttpWorkflow.StartWorkSoap("{\"ApiKey\":\"ZT01KEY\",\"shipment\":{\"shipNo\":\"S7\"}}", impl, "Shipment", new LogFactory()).Success);
                // The second call passes a parsed JObject and a null impl, so the interface is
                // found from the ApiKey in the payload and the Shipment method.
                Assert.True(InboundHttpWorkflow.StartWorkSoap(JObject.Parse("{\"ApiKey\":\"ZT01KEY\",\"shipment\":{\"shipNo\":\"S8\"}}"), null, "Shipment", new LogFactory()).Success);

                Assert.Equal(new[] { "S7", "S8" }, KeptBodies(ShipmentApi).Select(k => (string)k["shipment"]!["shipNo"]).ToArray());
            }
            finally
            {
                AppSettingUtility.Instance.Urls = urls;
            }
        }

        [Fact]
        public void OpenApiRepliesFailTheReplyWhenAnyIsNotZero()
        {
            // Wraps raw reply strings in a success result and combines them through
            // GetResultByListStr, with "t" as its argument.
            ApiResultDto<List<ApiResultSCM>> Combine(params string[] replies) => ApiResultDto<List<string>>.CreateSuccessResult(replies.ToList()).GetResultByListStr("t");
            var ok = Combine("{\"resultCode\":0,\"msg\":\"ok\"}", "{\"resultCode\":0,\"msg\":\"fine\"}");
            Assert.True(ok.Success);
            // The msg values of all replies are joined with ';'.
            Assert.Equal("ok;fine", ok.Msg);
            // A single non-zero resultCode fails the combined result, and an empty list of replies
            // fails too.
            Assert.False(Combine("{\"resultCode\":0,\"msg\":\"ok\"}", "{\"resultCode\":5,\"msg\":\"rejected\"}").Success);
            Assert.False(Combine().Success);
        }

        [Fact]
        public void WsdlOfASampleWithEmptyAndSameNamedFieldsIsOneValidSchema()
        {
            var dir = Path.Combine(ZalrazoFixture.AppDir, "Config", "ZT01_WSDL");
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "Inbound", "Dto")).FullName, "Nest.json"),
                "{\"a\":{\"item\":{\"x\":1}},\"b\":{\"item\":{\"y\":\"\"}},\"rows\":[{}],\"e\":{},\"l\":[]}");
            try
            {
                var wsdl = XDocument.Parse(_fx.App.GetStringAsync("wsdl/ZT01_WSDL").Result);
                Assert.Contains(wsdl.Descendants(XName.Get("operation", "http://schemas.xmlsoap.org/wsdl/")), o => (string)o.Attribute("name") == "Nest");
                var schemas = new XmlSchemaSet();
                // Every xsd:schema in the WSDL is read into one set, and Compile throws if the
                // types clash or their references do not resolve.
                foreach (var schema in wsdl.Descendants(XName.Get("schema", XmlSchema.Namespace)))
                {
                    schemas.Add(XmlSchema.Read(schema.CreateReader(), null));
                }
                schemas.Compile();
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void XmlRepliesReadBackAsTheSoapResultAndDefaultNamespacesAreStripped()
        {
            var logger = new LogFactory().GetLoggerEx("Test.SoapResult");
            // An XML request makes ResultMiddleware shape its reply for XML.
            var request = new InboundHttpRequest { ContentType = ContentTypeEnum.XmlApplication, StrContentType = "application/xml" };
            // Runs canned open-API replies through ResultMiddleware.ToResult and converts the
            // outcome to the string result form.
            ApiResultDtoStr Reply(params string[] replies) => new ResultMiddleware()
                .ToResult(request, null, null, ApiResultDto<List<string>>.CreateSuccessResult(replies.ToList()), logger).ToApiResultDtoStr();
            var one = Reply("{\"resultCode\":0,\"msg\":\"ok\",\"data\":\"A1\"}");
            Assert.Equal((true, "ok", "A1"), (one.Success, one.Msg, one.Result));
            // The data values of several replies are joined with ';', the same way msg values are.
            Assert.Equal("A1;A2", Reply("{\"resultCode\":0,\"data\":\"A1\"}", "{\"resultCode\":0,\"data\":\"A2\"}").Result);
            Assert.False(Reply("{\"resultCode\":5,\"msg\":\"rejected\"}").Success);

            // RemoveAllNamespaces drops both the prefixed and the default namespaces, leaving a
            // bare <Hello> element.
            Assert.Contains("<Hello>x</Hello>", XmlDocumentExtHelper.RemoveAllNamespaces(
                "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><Hello xmlns=\"http://tempuri.org/\">x</Hello></s:Body></s:Envelope>"));
        }
    }
}
