/*
 * Builds a WSDL document by hand for a type id: every JSON sample under Config/{ttid}/Inbound/Dto
 * becomes one SOAP operation named after the file, and the sample's shape is turned into an XSD
 * request type by recursive inference. Wsdl resolves and checks the folder, then GetWsdlXml writes
 * the sections in WSDL order (types, messages, portType, binding, service) by looping over the
 * same file list four times. GetRequestArgXml wraps each sample under a root property, and
 * GetComplexTypeNew walks it, with GetXsdElement writing one element per property. Every operation
 * shares the ApiResultDtoStr response type, and a fixed TestDt operation is always appended.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ZALRAZO.Extensions;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;

namespace ZALRAZO.Controllers.Soap
{
    /// <summary>
    ///  Soap接口
    /// </summary>
    public class SoapController : ControllerBase
    {
        /// <summary>
        /// Every operation in the binding, TestDt included, gets this same soapAction, so the SOAP
        /// action alone does not tell the operations apart.
        /// </summary>
        private const string SoapAction = "http://zalrazo.SoapService/SoapService";

        /// <summary>
        ///  wsdl[0.0.0.0]
        /// </summary>
        /// <param name="ttid">类型id</param>
        [Route("wsdl/{ttid}")]
        [HttpPost]
        [HttpGet]
        public IActionResult Wsdl(string ttid)
        {
            try
            {
                // The Config folder under the application base directory is the root that every
                // type id must stay inside.
                var configPath = Path.GetFullPath(Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory
                    , "Config"));

                // GetFullPath resolves any ".." segments in ttid, so the check below compares the
                // real target folder and not the raw text.
                var ttPath = Path.GetFullPath(Path.Combine(
                    configPath
                    , ttid
                    , "Inbound"
                    , "Dto"));

                // The resolved folder must lie strictly below Config. For example, ttid "../x"
                // resolves to a sibling of Config and is rejected. The comparison is ordinal, so
                // it is case-sensitive.
                if (!ttPath.StartsWith(configPath + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                {
                    throw new Exception($"类型id{ttid}无效!");
                }

                // GetFiles on a folder that does not exist throws DirectoryNotFoundException. The
                // catch below turns that into an XML error reply.
                var dir = new DirectoryInfo(ttPath);

                // Only the top folder is searched. Files come back in file-system order, which is
                // not sorted, and the generated operations follow that order.
                var fis = dir.GetFiles("*.json");
                // A type id with no samples would produce a WSDL with no operations, so it is
                // rejected with a message naming the folder.
                if (fis.IsEmpty())
                {
                    throw new Exception($"文件夹{ttPath}中没有json文件!");
                }
                var listFi = fis.ToList();

                var sb = new StringBuilder();
                // GetWsdlXml appends to sb. Its return value is the same builder, so it is ignored
                // here.
                GetWsdlXml(sb, listFi);

                var xml = sb.ToString();

                return new ContentResult
                {
                    StatusCode = 200,
                    Content = xml,
                    ContentType = "application/xml"
                };
            }
            catch (Exception e)
            {
                // Errors are serialized by ToXmlStrEx and still sent with status 200 and an XML
                // content type, so a caller must read the body to tell a failure from a WSDL.
                var xml = e.ToXmlStrEx();
                return new ContentResult
                {
                    StatusCode = 200,
                    Content = xml,
                    ContentType = "application/xml"
                };
            }
        }

        /// <summary>
        ///  获取wsdl配置信息
        /// </summary>
        /// <param name="sb">远sb</param>
        /// <param name="listFi">相关json</param>
        private StringBuilder GetWsdlXml(StringBuilder sb, List<FileInfo> listFi)
        {
            sb.Append(
                "<?xml version='1.0'?>\r\n" +
                "<wsdl:definitions\r\n" +
                "    xmlns:wsdl='http://schemas.xmlsoap.org/wsdl/' name='SoapService' targetNamespace='http://zalrazo.SoapService'\r\n" +
                "    xmlns:wsam='http://www.w3.org/2007/05/addressing/metadata'\r\n" +
                "    xmlns:wsu='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd'\r\n" +
                "    xmlns:wsp='http://schemas.xmlsoap.org/ws/2004/09/policy'\r\n" +
                "    xmlns:msc='http://schemas.microsoft.com/ws/2005/12/wsdl/contract'\r\n" +
                "    xmlns:http='http://schemas.microsoft.com/ws/06/2004/policy/http'\r\n" +
                "    xmlns:xsd='http://www.w3.org/2001/XMLSchema'\r\n" +
                "    xmlns:tns='http://zalrazo.SoapService'\r\n" +
                "    xmlns:soap='http://schemas.xmlsoap.org/wsdl/soap/'>\r\n" +
                "    <wsdl:types>\r\n" +
                "        <xsd:schema targetNamespace='http://zalrazo.SoapService' elementFormDefault='qualified'>\r\n" +
                "            <xsd:import namespace='http://schemas.microsoft.com/2003/10/Serialization/Arrays'/>\r\n" +
                "            <xsd:import namespace='http://schemas.datacontract.org/2004/07/System'/>          \r\n" +
                "            ");

            // For each sample, this writes the request wrapper element {key}, holding an optional
            // {key}Arg, and the response wrapper {key}Response, holding the shared
            // ApiResultDtoStr.
            foreach (var fi in listFi)
            {
                // The key is the file name with the extension removed, for example "Order.json"
                // gives "Order". The same expression is repeated in every loop below, so message,
                // portType and binding names line up.
                var key = fi.Name.Replace(fi.Extension, string.Empty); //获取key
                sb.Append("\r\n"
                          + $"            <xsd:element name='{key}'>\r\n"
                          + "                <xsd:complexType>\r\n"
                          + "                    <xsd:sequence>\r\n"
                          + $"                        <xsd:element name='{key}Arg' type='tns:{key}Arg' maxOccurs='1' minOccurs='0'/>\r\n"
                          + "                    </xsd:sequence>\r\n"
                          + "                </xsd:complexType>\r\n"
                          + "            </xsd:element>\r\n"
                          + $"            <xsd:element name='{key}Response'>\r\n"
                          + "                <xsd:complexType>\r\n"
                          + "                    <xsd:sequence>\r\n"
                          + "                        <xsd:element name='Response' type='tns:ApiResultDtoStr' maxOccurs='1' minOccurs='0'/>\r\n"
                          + "                    </xsd:sequence>\r\n"
                          + "                </xsd:complexType>\r\n"
                          + "            </xsd:element>");

                // The {key}Arg complex type and its nested types are written right after the
                // wrappers, inside the same schema, so tns references resolve.
                GetRequestArgXml(sb, fi);
            }

            // This is the single response type for all sample operations: a required Success flag
            // plus optional Result and Msg strings.
            sb.Append("\r\n<xsd:complexType name='ApiResultDtoStr'>\r\n"
                        + "<xsd:sequence>\r\n"
                        + "<xsd:element minOccurs='1' maxOccurs='1' name='Success' type='xsd:boolean'/>\r\n"
                        + "<xsd:element minOccurs='0' maxOccurs='1' name='Result' type='xsd:string'/>\r\n"
                        + "<xsd:element minOccurs='0' maxOccurs='1' name='Msg' type='xsd:string'/>\r\n"
                        + "</xsd:sequence>\r\n"
                        + "</xsd:complexType>\r\n");

            // These are the value-array types that GetXsdElement refers to by name when a sample
            // property is an array of numbers, booleans or dates.
            sb.Append("\r\n<xsd:complexType name='ArrayOfInt32'>\r\n"
                          + "    <xsd:sequence>\r\n"
                          + "        <xsd:element minOccurs='0' maxOccurs='unbounded' name='int' type='xsd:int'/>\r\n"
                          + "    </xsd:sequence>\r\n"
                          + "</xsd:complexType>\r\n"
                          + "<xsd:complexType name='ArrayOfDateTime'>\r\n"
                          + "    <xsd:sequence>\r\n"
                          + "        <xsd:element minOccurs='0' maxOccurs='unbounded' name='dateTime' type='xsd:dateTime'/>\r\n"
                          + "    </xsd:sequence>\r\n"
                          + "</xsd:complexType>\r\n"
                          + "<xsd:complexType name='ArrayOfDecimal'>\r\n"
                          + "    <xsd:sequence>\r\n"
                          + "        <xsd:element minOccurs='0' maxOccurs='unbounded' name='decimal' type='xsd:decimal'/>\r\n"
                          + "    </xsd:sequence>\r\n"
                          + "</xsd:complexType>\r\n"
                          + "<xsd:complexType name='ArrayOfDouble'>\r\n"
                          + "    <xsd:sequence>\r\n"
                          + "        <xsd:element minOccurs='0' maxOccurs='unbounded' name='double' type='xsd:double'/>\r\n"
                          + "    </xsd:sequence>\r\n"
                          + "</xsd:complexType>\r\n"
                          + "<xsd:complexType name='ArrayOfBoolean'>\r\n"
                          + "    <xsd:sequence>\r\n"
                          + "        <xsd:element minOccurs='0' maxOccurs='unbounded' name='boolean' type='xsd:boolean'/>\r\n"
                          + "    </xsd:sequence>\r\n"
                          + "</xsd:complexType>\r\n"
                          + "<xsd:complexType name='ArrayOfSingle'>\r\n"
                          + "    <xsd:sequence>\r\n"
                          + "        <xsd:element minOccurs='0' maxOccurs='unbounded' name='float' type='xsd:float'/>\r\n"
                          + "    </xsd:sequence>\r\n"
                          + "</xsd:complexType>");

            // TestDt takes no arguments. Its result allows lax content from the XML Schema and
            // diffgram namespaces, the shape of a serialized DataSet.
            sb.Append("\r\n<xsd:element name='TestDt'>\r\n"
                          + "    <xsd:complexType/>\r\n"
                          + "</xsd:element>\r\n"
                          + "<xsd:element name='TestDtResponse'>\r\n"
                          + "    <xsd:complexType>\r\n"
                          + "        <xsd:sequence>\r\n"
                          + "            <xsd:element minOccurs='0' maxOccurs='1' name='TestDtResult'>\r\n"
                          + "            <xsd:complexType>\r\n"
                          + "                <xsd:sequence>\r\n"
                          + "                    <xsd:any minOccurs='0' maxOccurs='unbounded' namespace='http://www.w3.org/2001/XMLSchema' processContents='lax'/>\r\n"
                          + "                    <xsd:any minOccurs='1' namespace='urn:schemas-microsoft-com:xml-diffgram-v1' processContents='lax'/>\r\n"
                          + "                </xsd:sequence>\r\n"
                          + "            </xsd:complexType>\r\n"
                          + "            </xsd:element>\r\n"
                          + "        </xsd:sequence>\r\n"
                          + "    </xsd:complexType>\r\n"
                          + "</xsd:element>\r\n");

            // The first schema has to be closed here because ArrayOfString must live in its own
            // schema with a different target namespace.
            sb.Append("</xsd:schema>");

            // String arrays in request types point here through a q2 prefix declared on each
            // element, and the element's name matches the type name.
            sb.Append("\r\n<xsd:schema\r\n" +
                      "    xmlns:tns='http://schemas.microsoft.com/2003/10/Serialization/Arrays' elementFormDefault='qualified' targetNamespace='http://schemas.microsoft.com/2003/10/Serialization/Arrays'>\r\n" +
                      "    <xsd:complexType name='ArrayOfString'>\r\n" +
                      "        <xsd:sequence>\r\n" +
                      "            <xsd:element minOccurs='0' maxOccurs='unbounded' nillable='true' name='string' type='xsd:string'/>\r\n" +
                      "        </xsd:sequence>\r\n" +
                      "    </xsd:complexType>\r\n" +
                      "    <xsd:element name='ArrayOfString' nillable='true' type='tns:ArrayOfString'/>\r\n" +
                      "</xsd:schema>\r\n");

            // All types are now declared. The messages that follow refer to them only by element
            // name.
            sb.Append("</wsdl:types>");


            // Each operation gets an input and an output message named
            // SoapService_{key}_InputMessage and SoapService_{key}_OutputMessage. The portType
            // below refers to these exact names.
            foreach (var fi in listFi)
            {
                var key = fi.Name.Replace(fi.Extension, string.Empty); //获取key
                sb.Append(
                    "   \r\n"
                    + $"    <wsdl:message name='SoapService_{key}_InputMessage'>\r\n"
                    + $"        <wsdl:part name='parameters' element='tns:{key}'/>\r\n"
                    + "    </wsdl:message>\r\n"
                    + $"    <wsdl:message name='SoapService_{key}_OutputMessage'>\r\n"
                    + $"        <wsdl:part name='parameters' element='tns:{key}Response'/>\r\n"
                    + "    </wsdl:message>"
                );
            }

            // These are the messages for the fixed TestDt operation, matching the TestDt elements
            // declared in the types section.
            sb.Append("\r\n<wsdl:message name='SoapService_TestDt_InputMessage'>\r\n"
                          + "<wsdl:part name='parameters' element='tns:TestDt'/>\r\n"
                          + "</wsdl:message>\r\n"
                          + "<wsdl:message name='SoapService_TestDt_OutputMessage'>\r\n"
                          + "<wsdl:part name='parameters' element='tns:TestDtResponse'/>\r\n"
                          + "</wsdl:message>\r\n");

            // The abstract operations: one per sample, each pairing its input and output messages,
            // plus TestDt.
            sb.Append("<wsdl:portType name='SoapService'>");
            foreach (var fi in listFi)
            {
                var key = fi.Name.Replace(fi.Extension, string.Empty); //获取key
                sb.Append("\r\n"
                        + $"        <wsdl:operation name='{key}'>\r\n"
                        + $"            <wsdl:input message='tns:SoapService_{key}_InputMessage'/>\r\n"
                        + $"            <wsdl:output message='tns:SoapService_{key}_OutputMessage'/>\r\n"
                        + "        </wsdl:operation>");
            }

            sb.Append("\r\n<wsdl:operation name='TestDt'>\r\n"
                        + $"<wsdl:input message='tns:SoapService_TestDt_InputMessage'/>\r\n"
                        + $"<wsdl:output message='tns:SoapService_TestDt_OutputMessage'/>\r\n"
                        + "</wsdl:operation>\r\n");

            sb.Append("</wsdl:portType>");

            // All operations are bound as document/literal over the SOAP HTTP transport.
            sb.Append("   \r\n"
                        + "    <wsdl:binding name='BasicHttpBinding' type='tns:SoapService'>\r\n"
                        + "        <soap:binding transport='http://schemas.xmlsoap.org/soap/http'/>");
            foreach (var fi in listFi)
            {
                var key = fi.Name.Replace(fi.Extension, string.Empty); //获取key
                sb.Append(
                        "\r\n"
                        + $"        <wsdl:operation name='{key}'>\r\n"
                        + $"            <soap:operation style='document' soapAction='{SoapAction}'/>\r\n"
                        + "            <wsdl:input>\r\n"
                        + "                <soap:body use='literal'/>\r\n"
                        + "            </wsdl:input>\r\n"
                        + "            <wsdl:output>\r\n"
                        + "                <soap:body use='literal'/>\r\n"
                        + "            </wsdl:output>\r\n"
                        + "        </wsdl:operation>"
                );
            }

            sb.Append("\r\n<wsdl:operation name='TestDt'>\r\n"
                        + $"<soap:operation soapAction='{SoapAction}' style='document'/>\r\n"
                        + "<wsdl:input>\r\n"
                        + "<soap:body use='literal'/>\r\n"
                        + "</wsdl:input>\r\n"
                        + "<wsdl:output>\r\n"
                        + "<soap:body use='literal'/>\r\n"
                        + "</wsdl:output>\r\n"
                        + "</wsdl:operation>\r\n");

            sb.Append("</wsdl:binding>");

            // The endpoint address is built from the Host header of the current request with a
            // fixed http scheme and the WebService.asmx path. A client reaching the service
            // through another host or scheme sees those values.
            sb.Append("" +
                      "\r\n" +
                      "    <wsdl:service name='SoapService'>\r\n" +
                      "        <wsdl:port name='BasicHttpBinding' binding='tns:BasicHttpBinding'>\r\n" +
                      $"            <soap:address location='http://{HttpContext.Request.Host}/WebService.asmx'/>\r\n" +
                      "        </wsdl:port>\r\n" +
                      "    </wsdl:service>\r\n" +
                      "</wsdl:definitions>\r\n");
            // This returns the same builder that was passed in, now holding the complete document.
            return sb;
        }

        /// <summary>
        ///  通过json获取请求参数接口  [0.0.0.0]
        /// </summary>
        /// <param name="sb">sb</param>
        /// <param name="fi">fi</param>
        private void GetRequestArgXml(StringBuilder sb, FileInfo fi)
        {
            // The whole sample file is read as text. A read failure propagates to the catch in
            // Wsdl.
            var json = System.IO.File.ReadAllText(fi.FullName);

            // The root type name is the key plus "Arg", for example "Order.json" gives "OrderArg",
            // which matches the {key}Arg reference written in GetWsdlXml.
            var typeName = fi.Name.Replace(fi.Extension, string.Empty) + "Arg";

            // The sample is wrapped as {"OrderArg": <sample>} so the root has a property name and
            // the path "OrderArg" can be used in JSONPath queries. Malformed JSON makes Parse
            // throw, which Wsdl reports as an XML error.
            var jt = JToken.Parse($"{{\"{typeName}\":{json}}}");

            // The walk starts at the root property. Every type it writes is named from its JSON
            // path.
            GetComplexTypeNew(sb, jt, typeName);
        }

        /// <summary>
        ///  通过json获取ComplexTypeNew接口  [0.0.0.0]
        /// </summary>
        /// <param name="sb">sb</param>
        /// <param name="jt">jt</param>
        /// <param name="parentPath">parentPath</param>
        private void GetComplexTypeNew(StringBuilder sb, JToken jt, string parentPath)
        {
            // The last path segment, without "[0]", names the elements: "OrderArg.Lines[0].Item"
            // gives "Item". The whole path joined by "_" names the type, "OrderArg_Lines_Item", so
            // nested objects with the same property name under other parents get types of their own.
            var parentName = parentPath.Replace("[0]", string.Empty).Split('.').Last();
            // This is the type name of this node, for example "OrderArg.Lines[0]" gives
            // "OrderArg_Lines".
            var typeName = TypeName(parentPath);

            // Child paths that need their own complex type are collected here and written only
            // after this type is closed. That keeps every complexType a sibling in the schema
            // instead of nested inside another.
            var list = new List<string>();

            // The query returns the node's direct children. The filter drops blank paths and the
            // node itself, and keeps an indexed path only if it contains "[0]", so only the first
            // element of an array is sampled. For example, "OrderArg.Lines[1]" is dropped and
            // "OrderArg.Lines[0].Qty" is kept.
            var listJtChild = jt.SelectTokens($"$.{parentPath}.*").Where((jtTemp) => jtTemp.Path.IsNotEmptyTrim() && !jtTemp.Path.CompareEx(parentPath)
                                                                                                                   && (!jtTemp.Path.Contains("[") || jtTemp.Path.Contains("[0]"))).ToList();
            // No children of an array: an ArrayOf wrapper is written and the recursion continues
            // with its first element. An empty object (or an empty array's missing first element)
            // gets a type with an empty sequence.
            if (listJtChild.IsEmpty() && jt.SelectToken($"$.{parentPath}") is JArray)
            {
                // Appending "[0]" makes the recursion describe the first element. TypeName strips
                // "[0]", so "OrderArg.Lines[0]" still yields "OrderArg_Lines", the item type named
                // below.
                parentPath = $"{parentPath}[0]";

                listJtChild = jt.SelectTokens($"$.{parentPath}").Where((jtTemp) => jtTemp.Path.IsNotEmptyTrim()
                                                                                            && (!jtTemp.Path.Contains("[") || jtTemp.Path.Contains("[0]"))).ToList();

                // The wrapper is named ArrayOf plus the type name, with repeating items named
                // after the last path segment plus "Item". For example, ArrayOfOrderArg_Lines
                // holds LinesItem elements of type tns:OrderArg_Lines.
                sb.Append("\r\n" +
                             $"<xsd:complexType name='ArrayOf{typeName}'>\r\n" +
                             "    <xsd:sequence>\r\n" +
                             $"        <xsd:element minOccurs='0' maxOccurs='unbounded' nillable='true' name='{parentName}Item' type='tns:{typeName}'/>\r\n" +
                             "    </xsd:sequence>\r\n" +
                             "</xsd:complexType>\r\n");
                // The recursive call writes the item type itself. Returning afterwards keeps a
                // second type for the array path from being written here.
                GetComplexTypeNew(sb, jt, parentPath);
                return;
            }

            // Each kept child becomes one element of this type's sequence, in the order the query
            // returned them.
            sb.Append("\r\n" +
                      $"                <xsd:complexType name='{typeName}'>\r\n" +
                      "                    <xsd:sequence>");
            foreach (var jtChild in listJtChild)
            {
                // GetXsdElement reads the element's name and value type from the JProperty
                // returned for the child.
                var jpChild = jtChild.GetParentJPropertyEx();
                GetXsdElement(sb, jpChild);

                // A child is queued for its own type only when neither it nor its first token is a
                // value. An array of numbers such as [1,2] is covered by a predefined ArrayOf
                // type, while an object or an array of objects recurses. For an empty container
                // First is null, so the check falls back to the token itself.
                if (!jtChild.IsValueTokenEx() && !(jtChild.First ?? jtChild).IsValueTokenEx())
                {
                    list.Add(jtChild.Path);
                }
            }
            sb.Append("\r\n"
                      + "                    </xsd:sequence>\r\n"
                      + "                </xsd:complexType>");

            // The nested types are written after this one is closed, each getting a name from its
            // full path.
            foreach (var tempPath in list)
            {
                GetComplexTypeNew(sb, jt, tempPath);
            }
        }

        /// <summary>
        /// The complex type name of a sample path: without "[0]", its segments joined by "_".
        /// </summary>
        private static string TypeName(string path) => path.Replace("[0]", string.Empty).Replace('.', '_');

        #region  根据json类型，获取子节点的定义
        /// <summary>
        ///  通过json获取GetXsdElement接口  [0.0.0.0]
        /// </summary>
        /// <param name="sb">sb</param>
        /// <param name="jpChild">jpChild</param>
        private void GetXsdElement(StringBuilder sb, JProperty jpChild)
        {
            // The mapping is chosen from the property's JSON token type. Only Integer, Array and
            // Object get special handling, and every other token type, such as booleans, floats,
            // dates and nulls, falls to the default.
            JTokenType type = jpChild.Value.Type;
            switch (type)
            {
                case JTokenType.String:
                // The default case shares the String branch, so any other scalar is declared as an
                // optional xsd:string.
                default:
                    {
                        sb.Append($"<xsd:element name='{jpChild.Name}' type='xsd:string' maxOccurs='1' minOccurs='0'/>");
                    }
                    break;
                // JSON integers become xsd:int, whatever the size of the sample number.
                case JTokenType.Integer:
                    {
                        sb.Append($"<xsd:element name='{jpChild.Name}' type='xsd:int' maxOccurs='1' minOccurs='0'/>");
                    }
                    break;
                case JTokenType.Array:
                    {
                        // An empty array has no First element and is written as an array of objects.
                        var ja = jpChild.Value as JArray;
                        // An array whose first element is a value maps to one of the predefined
                        // ArrayOf types, chosen by that first element's type alone. Later elements
                        // are not looked at.
                        if(ja.First != null && ja.First.IsValueTokenEx())
                        {
                            switch(jpChild.Value.First.Type)
                            {
                                // An integer first element selects ArrayOfInt32, which is declared
                                // in the first schema.
                                case JTokenType.Integer:
                                    {
                                        sb.Append($"<xsd:element minOccurs='0' maxOccurs='1' name='{jpChild.Name}' nillable='true' type='tns:ArrayOfInt32'/>");
                                    }
                                    break;
                                case JTokenType.String:
                                default:
                                    {
                                        // The q2 prefix is declared on the element itself because
                                        // ArrayOfString lives in the second schema's namespace,
                                        // not in tns.
                                        sb.Append($"<xsd:element xmlns:q2='http://schemas.microsoft.com/2003/10/Serialization/Arrays' minOccurs='0' maxOccurs='1' name='{jpChild.Name}' nillable='true' type='q2:ArrayOfString'/>");
                                    }
                                    break;
                                case JTokenType.Boolean:
                                    {
                                        sb.Append($"<xsd:element minOccurs='0' maxOccurs='1' name='{jpChild.Name}' nillable='true' type='tns:ArrayOfBoolean'/>");
                                    }
                                    break;
                                case JTokenType.Date:
                                    {
                                        sb.Append($"<xsd:element minOccurs='0' maxOccurs='1' name='{jpChild.Name}' nillable='true' type='tns:ArrayOfDateTime'/>");
                                    }
                                    break;
                                // A float first element selects ArrayOfDecimal.
                                case JTokenType.Float:
                                    {
                                        sb.Append($"<xsd:element minOccurs='0' maxOccurs='1' name='{jpChild.Name}' nillable='true' type='tns:ArrayOfDecimal'/>");
                                    }
                                    break;
                            }
                        }
                        else
                        {
                            // The name must equal the ArrayOf{type} name that GetComplexTypeNew
                            // writes for the same array. Both come from TypeName applied to the
                            // array's property path, for example "OrderArg.Lines" gives
                            // ArrayOfOrderArg_Lines.
                            var jpTemp = (ja.First ?? ja).GetParentJPropertyEx();
                            var name = TypeName(jpTemp.Path);
                            sb.Append($"<xsd:element name='{jpTemp.Name}' type='tns:ArrayOf{name}' maxOccurs='1' minOccurs='0' nillable='true' />");
                        }
                    }
                    break;
                case JTokenType.Object:
                case JTokenType.Property:
                    {
                        // The referenced type name comes from the property's path, for example
                        // "OrderArg.Customer" gives OrderArg_Customer. This is the same name
                        // GetComplexTypeNew gives that path when it recurses into it.
                        sb.Append($"<xsd:element name='{jpChild.Name}' type='tns:{TypeName(jpChild.Path)}' maxOccurs='1' minOccurs='0' nillable='true' />");
                    }
                    break;
            }
        }
        #endregion
    }
}
