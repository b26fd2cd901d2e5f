/*
 * Loads XML into an XmlDocument from a string or a file through an XmlReader that skips comments
 * by default, and strips namespaces by rebuilding an element tree from local names only. The
 * XmlDocument form of RemoveAllNamespaces parses the document's InnerXml into an XElement and
 * rebuilds it recursively. It then reloads the result into a new document through LoadXmlStr and
 * leaves the input document untouched.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace ZALRAZO.Extensions
{
    public static class XmlDocumentExtHelper
    {
        /// <summary>
        /// 加载XML字符串,编码格式默认UTF-8,默认不读取备注节点
        /// </summary>
        /// <param name="xmlDoc">XmlDocument</param>
        /// <param name="xmlString">XmlString</param>
        /// <param name="IsIgnoreComments">是否忽略节点</param>
        /// <param name="code">code</param>
        public static void LoadXmlStr(this XmlDocument xmlDoc, string xmlString, bool IsIgnoreComments = true, string code = "")
        {
            // The string becomes bytes only so XmlReader can read it as a stream. UTF-8 is used
            // unless code passes IsNotEmptyTrim, and Encoding.GetEncoding throws for a name it
            // does not know.
            Encoding e = Encoding.UTF8;
            if (code.IsNotEmptyTrim())
            {
                e = Encoding.GetEncoding(code);
            }
            XmlReaderSettings setting = new XmlReaderSettings();
            setting.IgnoreComments = IsIgnoreComments;

            using var stream = new MemoryStream(e.GetBytes(xmlString));
            using XmlReader xmlReader = XmlReader.Create(stream, setting);
            // Load replaces whatever content the document already held.
            xmlDoc.Load(xmlReader);
        }

        /// <summary>
        /// 从分享的文件中加载Xml,需要判断文件是否存在
        /// </summary>
        /// <param name="xmlDoc">XmlDocument</param>
        /// <param name="xmlFilePath">xmlFilePath</param>
        /// <param name="IsIgnoreComments">IsIgnoreComments</param>
        public static void LoadFromFile(this XmlDocument xmlDoc, string xmlFilePath, bool IsIgnoreComments = true)
        {
            // A path rejected by IsEmpty, or one naming no existing file, throws before any stream
            // is opened.
            if (xmlFilePath.IsEmpty() || !File.Exists(xmlFilePath))
            {
                throw new Exception($"文件{xmlFilePath}不存在!");
            }
            using FileStream fileStream = File.Open(xmlFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // A zero-length file returns quietly and leaves the document as it was, because
            // XmlReader would otherwise fail on input with no root element.
            if (fileStream.Length < 1)
            {
                return;
            }
            XmlReaderSettings setting = new XmlReaderSettings();
            setting.IgnoreComments = IsIgnoreComments;
            using (XmlReader xmlReader = XmlReader.Create(fileStream, setting))
            {
                xmlDoc.Load(xmlReader);
                xmlReader.Close();
                xmlReader.Dispose();
            }
            fileStream.Close();
            fileStream.Dispose();
            if (xmlDoc == null || !xmlDoc.HasChildNodes)
            {
                throw new Exception($"文件{xmlFilePath}不是有效的xml文件!");
            }
        }

        /// <summary>
        /// 移除所有的命名空间和属性
        /// </summary>
        /// <returns></returns>
        public static XmlDocument RemoveAllNamespaces(this XmlDocument xmlDocument)
        {
            // Only the root element and its descendants are carried over, and LoadXmlStr reloads
            // them with its defaults of UTF-8 and no comments.
            var xmlDocumentWithoutNs = RemoveAllNamespaces(XElement.Parse(xmlDocument.InnerXml));
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXmlStr(xmlDocumentWithoutNs.ToString());
            return xmlDoc;
        }

        /// <summary>
        /// Does the same rebuild for raw XML text and returns it through XElement.ToString, which
        /// indents the output.
        /// </summary>
        public static string RemoveAllNamespaces(string xmlDocument)
        {
            return RemoveAllNamespaces(XElement.Parse(xmlDocument)).ToString();
        }

        /// <summary>
        /// 移除所有的命名空间和属性
        /// </summary>
        /// <returns></returns>
        public static XElement RemoveAllNamespaces(this XElement element)
        {
            // A leaf element keeps its text and its attributes as they are, attribute namespaces
            // and prefixed xmlns declarations included; a default xmlns declaration is dropped,
            // since it would clash with the leaf's new namespace-less name.
            if (!element.HasElements)
            {
                XElement xElement = new XElement(element.Name.LocalName);
                xElement.Value = element.Value;
                foreach (XAttribute attribute in element.Attributes().Where(a => a.Name != "xmlns"))
                {
                    xElement.Add(attribute);
                }
                return xElement;
            }
            // An element with children keeps only its local name and its rebuilt child elements.
            // Its attributes and any text between the children are not copied, so <a:r
            // x="1"><a:c>t</a:c></a:r> becomes <r><c>t</c></r>.
            return new XElement(element.Name.LocalName, element.Elements().Select(el => RemoveAllNamespaces(el)));
        }
    }
}
