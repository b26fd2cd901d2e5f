/*
 * Reads values out of XmlNode trees, returning empty strings or null rather than throwing when
 * nodes or attributes are missing. Child reads find a node with SelectSingleNodeEx and take its
 * text with GetNodeValue. GetChildNodeOrAttrValue tries an attribute first and falls back to a
 * child of the same name, and the bool reader builds on it. GetChildNodeValue4DB turns a child's
 * text into an SQL literal: quoted text, a bare number or NULL.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace ZALRAZO.Extensions
{
    public static class XmlNodeExtHelper
    {
        /// <summary>
        /// 获取节点属性(nodeAttr)的值，去空格，如果不存在此属性或者属性为空字符串，那么返回String.Empty
        /// </summary>
        public static string GetAttributValue(this XmlNode node, string attribute, bool isTrim = true)
        {
            // A value that fails IsEmptyTrim counts as absent even when isTrim is false, so an
            // empty string comes back for it.
            if (node == null || node.Attributes == null || node.Attributes[attribute] == null || node.Attributes[attribute].Value.IsEmptyTrim())
            {
                return string.Empty;
            }

            return isTrim ? node.Attributes[attribute].Value.Trim() : node.Attributes[attribute].Value;
        }

        /// <summary>
        /// 获取第一级子节点的值
        /// </summary>
        public static string GetChildNodeValue(this XmlNode node, bool isTrim)
        {
            return node.GetChildNodeValue("", isTrim);
        }

        /// <summary>
        /// 获取子节点的值，如果节点不存在或者没有子节点，那么返回String.Empty
        /// </summary>
        public static string GetChildNodeValue(this XmlNode node, string childNodeName = "", bool isTrim = true)
        {
            // A node with no children yields an empty string even if it has attributes. Otherwise
            // an empty name reads FirstChild, and any other name goes through SelectSingleNodeEx,
            // which returns the node itself when the name equals its own.
            if (node == null || !node.HasChildNodes)
            {
                return string.Empty;
            }

            //如果childNodeName为空，那么直接返回第一级节点的值
            return (childNodeName.IsEmptyTrim() ? node.FirstChild : node.SelectSingleNodeEx(childNodeName))
                .GetNodeValue(isTrim);
        }

        /// <summary>
        /// 优先取属性值，如果属性为空则取节点值
        /// </summary>
        public static string GetChildNodeOrAttrValue(this XmlNode node, string childNodeName = "Value", bool isTrim = true)
        {
            // With the default name, an attribute Value="x" wins over a child <Value>, which is
            // read only when the attribute is missing or blank.
            var value = node.GetAttributValue(childNodeName, isTrim);
            if (value.IsEmpty())
            {
                value = node.GetChildNodeValue(childNodeName, isTrim);
            }
            return value;
        }

        public static bool GetChildNodeOrAttrBoolValue(this XmlNode node, string childNodeName = "Value", bool isTrim = true, bool defaultValue = false)
        {
            var value = node.GetChildNodeOrAttrValue(childNodeName, isTrim);

            if (value.IsEmptyTrim())
            {
                return defaultValue;
            }

            // Matching trims and upper-cases first, so "y" or "True" give true and "n" or "FALSE"
            // give false. Anything else, such as "1", returns defaultValue.
            switch (value.Trim().ToUpper())
            {
                case "Y":
                case "TRUE":
                    return true;

                case "N":
                case "FALSE":
                case "":
                    return false;

                default:
                    return defaultValue;
            }
        }

        public static string GetChildNodeValue4DB(this XmlNode node, string childNodeName)
        {
            return GetChildNodeValue4DB<string>(node, childNodeName);
        }

        /// <summary>
        /// 获取用于拼装SQL串(Where参数)的值
        /// 1.字符串(string/char/DateTime)以单引号包含
        /// 2.数字型(Number)不用引号
        /// 3.如果子节点不存在(所获取的childNodeName的值为空),则以null返回,包括将null作为字符型('null')拼在SQL串中
        /// </summary>
        public static string GetChildNodeValue4DB<T>(this XmlNode node, string childNodeName)
        {
            string value = string.Empty;
            string val;
            try
            {
                // A missing child, blank text or any exception during reading or formatting all
                // end in the unquoted literal NULL.
                value = node.GetChildNodeValue(childNodeName);
                if (value.IsEmptyTrim())
                {
                    val = "NULL";
                }
                else
                {
                    var typeCode = Type.GetTypeCode(typeof(T));

                    // TypeCode SByte through Decimal covers every integral type plus Single,
                    // Double and Decimal. Char, Boolean, DateTime and String take the quoted
                    // branch.
                    if (typeCode >= TypeCode.SByte && typeCode <= TypeCode.Decimal)
                    {
                        val = FormatDbNumber(value, typeCode);
                    }
                    else
                    {
                        // Each single quote is doubled so the text stays inside the literal:
                        // O'Brien becomes 'O''Brien'.
                        val = "'{0}'".FormatStr(value.Replace("'", "''"));
                    }
                }
            }
            catch (Exception)
            {
                val = "NULL";
            }
            return val;
        }

        private static string FormatDbNumber(string value, TypeCode typeCode)
        {
            // Single and Double parse as double and print with "R", so the text round-trips. A
            // parse failure, NaN or infinity gives NULL.
            if (typeCode == TypeCode.Single || typeCode == TypeCode.Double)
            {
                return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && !double.IsNaN(d) && !double.IsInfinity(d)
                    ? d.ToString("R", CultureInfo.InvariantCulture)
                    : "NULL";
            }
            // Other numeric types parse as decimal in the invariant culture, so "1e3" becomes
            // "1000" and "1,5" fails to NULL.
            return decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var m)
                ? m.ToString(CultureInfo.InvariantCulture)
                : "NULL";
        }

        /// <summary>
        /// 优先取CDATA的值,否则取innerXml,如果为空则取innerText
        /// </summary>
        public static string GetNodeValue(this XmlNode node, bool isTrim = false)
        {
            // Blank InnerText returns empty before any other check, so a node holding only an
            // empty CDATA section yields an empty string.
            if (node == null || node.InnerText.IsEmpty())
            {
                return string.Empty;
            }
            string value;
            // A CDATA first child gives its text directly, without the surrounding markup.
            if (node.HasChildNodes && node.FirstChild != null && node.FirstChild.NodeType == XmlNodeType.CDATA)
            {
                value = node.FirstChild.InnerText;
            }
            else if (node.NodeType == XmlNodeType.CDATA)
            {
                value = node.InnerText;
            }
            else
            {
                // InnerXml is preferred and keeps markup and escapes: <a>x &amp; y</a> gives "x
                // &amp; y", not "x & y".
                value = node.InnerXml.IsEmptyTrim() ? node.InnerText : node.InnerXml;
            }
            return isTrim ? value.Trim() : value;
        }

        public static XmlNode SelectSingleNodeEx(this XmlNode node, string xPath, XmlNamespaceManager xnm = null)
        {
            if (node == null || xPath.IsEmpty())
            {
                return null;
            }
            // An xPath equal to the node's own name is replaced by "." so asking node <Item> for
            // "Item" returns <Item> itself rather than a child of that name.
            if (node.Name.Equals(xPath))
            {
                xPath = ".";
            }
            return xnm == null ? node.SelectSingleNode(xPath) : node.SelectSingleNode(xPath, xnm);
        }

        public static List<XmlNode> SelectNodesEx(this XmlNode node, string xPath, XmlNamespaceManager xnm = null)
        {
            // An empty node, an empty path or no match all return null rather than an empty list,
            // so callers must check for null.
            if (node == null || xPath.IsEmpty() || node.InnerXml.IsEmpty())
            {
                return null;
            }
            XmlNodeList nodeList = null;

            nodeList = xnm == null ? node.SelectNodes(xPath) : node.SelectNodes(xPath, xnm);

            if (nodeList == null || nodeList.Count < 1)
            {
                return null;
            }
            List<XmlNode> xnList = new List<XmlNode>();
            foreach (XmlNode xn in nodeList)
            {
                xnList.Add(xn);
            }
            return xnList;
        }
    }
}
