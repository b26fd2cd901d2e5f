/*
 * Turns inbound XML, JSON, text-line and EDI payloads into JSON records by filling the template
 * strDtoJson from mapping configuration, and shapes outbound fields and callback replies. Each
 * *ToDto method splits its input into records, parses a fresh template per record and, for each
 * child mapping, passes the template token named by the child to a per-format Get*DtoList that
 * writes values into it in place. When the first result's RootName token is an array, later
 * records are appended into that array rather than returned separately. CheckRelation compares
 * concatenated key values between parent and child. ClearTemp, FieldMapping and SetScmToken
 * post-process records, and GetResultByListStr, GetApiResultSCM and GetOmsResult normalise reply
 * strings.
 */
using ZALRAZO.Common.Edi;
using ZALRAZO.Extensions;
using ZALRAZO.Models;
using ZALRAZO.Models.Enums;
using ZALRAZO.Models.Inbound;
using ZALRAZO.Models.Inbound.File;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using XC.RSAUtil;
using System.IO;
using System.Xml;

namespace ZALRAZO.Common;

public static class InboundHelper
{
    #region Xml
    /// <summary>
    /// Returns one JToken per node matched by mapping.RootPath, boxed as objects. Throws when the
    /// document is empty, DicChild is empty, or the root path matches no node or more than 3000
    /// nodes. The caller's xmlDoc is reloaded in place when BodyRemoveStr is set.
    /// </summary>
    public static List<object> XmlToDto(InboundXmlJsonMapping mapping, XmlDocument? xmlDoc, string strDtoJson)
    {
        if (xmlDoc == null || !xmlDoc.HasChildNodes || xmlDoc.OuterXml.IsEmpty())
        {
            throw new Exception("数据内容不是合法的xml!");
        }
        if (mapping == null ||
            mapping.DicChild.IsEmpty())
        {
            throw new Exception("Mapping配置错误,缺少Dto配置,请检查!");
        }
        // Removal works on the serialized OuterXml text, so each entry must match the markup
        // exactly as serialized; if removing it leaves malformed XML, LoadXml throws before the
        // later check is reached.
        if (!mapping.BodyRemoveStr.IsEmpty())
        {
            string? strXml = xmlDoc.OuterXml;
            foreach (var item in mapping.BodyRemoveStr!)
            {
                strXml = strXml.Replace(item, string.Empty);
            }
            xmlDoc.LoadXml(strXml);
        }
        if (xmlDoc == null || !xmlDoc.HasChildNodes)
        {
            throw new Exception("去除后的数据内容不是合法的xml!");
        }
        XmlNamespaceManager? xmlNameSpace = null;
        // Prefixes registered here are what let prefixed names in RootPath and in item Paths
        // resolve; the same manager is passed to every lookup below, and it stays null when
        // DicTemplateNameSpace is empty.
        if (!mapping.DicTemplateNameSpace.IsEmpty())
        {
            //添加名字空间
            xmlNameSpace = new XmlNamespaceManager(xmlDoc.NameTable);
            foreach (var item in mapping.DicTemplateNameSpace!)
            {
                xmlNameSpace.AddNamespace(item.Key, item.Value);
            }
        }

        var xmlNodeList = GetXmlListNode(xmlDoc, mapping.RootPath, xmlNameSpace);
        if (xmlNodeList.IsEmpty())
        {
            throw new Exception("请求报文中不包含任何Dto的节点" + mapping.RootPath + "!");
        }
        // XML input is capped at 3000 root nodes, while the JSON, text and EDI paths allow up to
        // 10000 records.
        if (xmlNodeList!.Count > 3000)
        {
            throw new Exception("请求报文中的数据太多,超过了3000个" + mapping.RootPath + "!");
        }
        var jts = new List<JToken>();
        foreach (var item in xmlNodeList!)
        {
            // The template is parsed again for every record so each one starts from the template's
            // own values rather than from values written for the previous record.
            var jt = JToken.Parse(strDtoJson);
            bool isAdd = true;
            // From the second record on, when the first result's RootName token is an array and
            // the new template's is a non-empty array, the template's first element is copied and
            // appended to the first result's array; jt then points at that copy and isAdd is
            // false. For example, with a one-element template array, three root nodes yield a
            // single result whose array holds three elements, filled in node order.
            if (jts.IsNotEmpty())
            {
                var jtt = jt.SelectToken(mapping.RootName);
                var jtt1 = jts[0].SelectToken(mapping.RootName);
                if (jtt1 != null && jtt != null)
                {
                    if (jtt1 is JArray arry)
                    {
                        if (jtt is JArray arry1 && arry1.Count > 0)
                        {
                            var arry2 = JToken.Parse(arry1[0].ToString());
                            arry.Add(arry2);
                            jt = arry2;
                            isAdd = false;
                        }
                    }
                }
            }
            // For each child mapping the named template token is located, moved up to its
            // enclosing JObject and filled from the current XML node; a child whose name is absent
            // from the template is skipped without error.
            foreach (var kv in mapping.DicChild)
            {
                var child =  kv.Value;
                var jtt = jt.SelectTokenEx(child.Name);
                if (jtt != null)
                {
                    jtt = jtt.GetParentJObjectEx();
                    GetXmlDtoList(jtt!, item, child, xmlNameSpace, mapping.ListRelationShip);
                }
            }
            if (isAdd)
            {
                jts.Add(jt);
            }
        }
        if (jts.IsEmpty())
        {
            throw new Exception("未解析出任何Dto对象!");
        }
        var ls = new List<object>();
        foreach (var item in jts)
        {
            ls.Add(item);
        }
        return ls;
    }
    /// <summary>
    /// Xml按照父级节点递归到最后获取Json
    /// </summary>
    /// <param name="parentJt"></param>
    /// <param name="nodeParent"></param>
    /// <param name="mapping"></param>
    /// <param name="xmlNameSpace"></param>
    /// <param name="listRelationShip"></param>
    /// <returns></returns>
    private static List<JToken> GetXmlDtoList(JToken parentJt, XmlNode? nodeParent, InboundXmlJsonMappingDto mapping, XmlNamespaceManager? xmlNameSpace
                                  , List<InboundMappingRelation> listRelationShip)
    {
        // Writes values from the XML under nodeParent into parentJt in place. Returns null when
        // there is no node, no name or no mapping items, and throws when mapping.Path matches
        // nothing under nodeParent.
        if (nodeParent == null ||
            mapping.Name.IsEmptyTrim() || mapping.DicMappingItems.IsEmpty())
        {
            return null;
        }
        var listNodeNow = GetXmlListNode(nodeParent, mapping.Path, xmlNameSpace);
        if (listNodeNow.IsEmpty())
        {
            throw new Exception("xml中的格式有问题,未找到{0}节点!".FormatStr(mapping.Path));
        }
        var jt1s = new List<JToken>();
        foreach (var item in listNodeNow!)
        {
            bool isAdd = true;
            // A JValue cannot hold properties, so the lookup moves up to the JProperty that owns
            // it.
            if (parentJt is JValue jv)
            {
                parentJt = jv.GetParentJPropertyEx()!;
            }
            // The first matched node fills parentJt itself. For later nodes, when parentJt is an
            // element of a non-empty JArray, a deep clone is filled instead and appended to that
            // array after the relation check, so two matched line nodes leave the template element
            // with the first node's values and a new element with the second's.
            var parentJtTemp = parentJt;
            if (jt1s.IsNotEmpty() && parentJt.Parent != null)
            {
                if (parentJt.Parent is JArray arryp && arryp.Count > 0)
                {
                    parentJt = parentJt.DeepClone();
                    isAdd = false;
                }
            }
            foreach (var kv in mapping.DicMappingItems!)
            {
                var mappingItem = kv.Value;
                // Each item targets the property named by mappingItem.Name. When it is missing,
                // only IsTemp items get one, appended as an empty string after the last child so
                // the temporary value has a slot; other missing items are skipped, as are all
                // items when parentJt has no children.
                JProperty? jp = parentJt.SelectTokenEx(mappingItem.Name).GetParentJPropertyEx();
                if (jp == null)
                {
                    if (!mappingItem.IsTemp || parentJt.Last == null)
                    {
                        continue;
                    }
                    jp = new JProperty(mappingItem.Name, string.Empty);
                    parentJt.Last!.AddAfterSelf(jp);
                }
                // IsDateNow items take the local current time formatted with TimeFormat and do not
                // read the source.
                if (mappingItem.IsDateNow)
                {
                    jp.Value = DateTime.Now.ToString(mappingItem.TimeFormat);
                    continue;
                }
                // The item path is resolved relative to the matched node first and then relative
                // to its parent, so a value held one level up, such as a header field beside
                // repeated lines, can still be read.
                var nodeEnd = item.SelectSingleNodeEx(mappingItem.Path, xmlNameSpace);
                if(nodeEnd == null && item.ParentNode != null)
                {
                    nodeEnd = item.ParentNode!.SelectSingleNodeEx(mappingItem.Path, xmlNameSpace);
                }

                var strtemp = string.Empty;
                // A missing node fails an IsNotNull item here, before DefaultValue is considered,
                // so a default only rescues a node that exists but is blank.
                if (nodeEnd == null)
                {
                    if (mappingItem.IsNotNull)
                    {
                        throw new Exception("Dto对象" + mapping.Name + "字段" + mappingItem.Name + "配置为不能为空,但是数据源中节点" + mappingItem.Path + "是空,或不存在,请检查报文.");
                    }
                }
                else
                {
                    // IsGetOutStr keeps the node's whole markup; otherwise an empty Attribute
                    // reads the node's value and a set one reads that attribute.
                    if (mappingItem.IsGetOutStr)
                    {
                        strtemp = nodeEnd.OuterXml;
                    }
                    else if (mappingItem.Attribute.IsEmpty())
                    {
                        strtemp = nodeEnd.GetNodeValue();
                    }
                    else
                    {
                        strtemp = nodeEnd.GetAttributValue(mappingItem.Attribute!)!;
                    }

                    // Entities are decoded after extraction, so "&amp;" ends up as "&".
                    strtemp = strtemp?.HtmlDecode();
                }
                // Blank means empty or whitespace-only: a value of spaces is replaced by
                // DefaultValue when one is set, and an IsNotNull item still blank after that
                // throws.
                if (strtemp.IsEmptyTrim() && mappingItem.DefaultValue.IsNotEmptyTrim())
                {
                    strtemp = mappingItem.DefaultValue;
                }
                if (strtemp.IsEmptyTrim() && mappingItem.IsNotNull)
                {
                    throw new Exception("字段{0}配置为不能为空,但是数据源中节点{1}是空,或不存在,请检查报文.".FormatStr(mappingItem.Name, mappingItem.Path));
                }
                jp.SetValue(strtemp, mappingItem.IsConvertYN, mappingItem.TimeFormat);
            }
            // Every relation whose Child equals this mapping's name must hold for the filled
            // object to be added or appended. The parent key property is searched anywhere under
            // the original parentJtTemp with a $.. prefix; a failing check skips only the add
            // step, so values already written into parentJt stay where they are.
            if (listRelationShip.IsNotEmpty())
            {
                var rss = listRelationShip.Where(rs => rs.Child.CompareEx(mapping.Name));
                if (rss.IsNotEmpty())
                {
                    bool ischeckRelation = true;
                    foreach (var rs in rss)
                    {
                        JProperty? jp = parentJtTemp.SelectTokenEx("$.." + rs.Parent).GetParentJPropertyEx();
                        ischeckRelation = ischeckRelation && CheckRelation(jp, parentJt, rs);
                    }
                    if (!ischeckRelation)
                    {
                        continue;
                    }
                }
            }
            // In-place fills are recorded in jt1s, while clones go into the same array that holds
            // the original element.
            if (isAdd)
            {
                jt1s.Add(parentJt);
            }
            else
            {
                if (parentJtTemp.Parent is JArray arryp && arryp.Count > 0)
                {
                    arryp.Add(parentJt);
                }
            }
        }
        return jt1s;
    }
    /// <summary>
    /// 获取Xml的节点
    /// </summary>
    /// <param name="nodeParent"></param>
    /// <param name="xPath"></param>
    /// <param name="xnm"></param>
    /// <returns></returns>
    private static List<XmlNode>? GetXmlListNode(XmlNode nodeParent, string xPath, XmlNamespaceManager? xnm = null)
    {
        // Tries XPath forms in order, each only when the previous lookup returned null: the path
        // as given, rooted at the document, any descendant of nodeParent, nodeParent itself when
        // its name equals the path, any element in the document, and finally any element whose
        // local name equals the path, which ignores namespaces. A blank path becomes the document
        // root. For xPath Order on a record node, a child Order wins over a deeper one, which wins
        // over one elsewhere in the document.
        if (xPath.IsEmptyTrim())
        {
            xPath = "/";
        }
        var xmlNodeList = nodeParent.SelectNodesEx(xPath, xnm);
        xmlNodeList ??= nodeParent.SelectNodesEx("/" + xPath, xnm);
        xmlNodeList ??= nodeParent.SelectNodesEx(".//" + xPath, xnm);
        if (xmlNodeList == null && nodeParent.Name == xPath)
        {
            //如果当前节点就是自己
            xmlNodeList = nodeParent.SelectNodesEx(".", null);
        }
        xmlNodeList ??= nodeParent.SelectNodesEx("//" + xPath, xnm);
        xmlNodeList ??= nodeParent.SelectNodesEx("//*[local-name()='" + xPath + "']", xnm);
        return xmlNodeList!;
    }
    #endregion

    #region Helper

    /// <summary>
    /// Recursively attaches child records from dic, keyed by type name, to the properties of each
    /// parent of type strParentType. A property whose name is a key in dic receives children:
    /// without a relation for that name, the child at the parent's own index, so parent 0 gets
    /// child 0 and parent 1 gets child 1; with a relation, every child whose keys match the parent.
    /// Array-valued properties get all selected children in a new JArray, others get the first, and
    /// the property name then becomes the next parent type.
    /// </summary>
    private static void AssembleDto(Dictionary<string, List<JToken>> dic, string strParentType, List<InboundMappingRelation> listRelationShip)
    {
        if (dic.IsEmpty() || listRelationShip.IsEmpty() || strParentType.IsEmptyTrim())
        {
            return;
        }
        if (!dic.ContainsKey(strParentType))
        {
            return;
        }
        var listParent = dic[strParentType];
        for (int i = 0; i < listParent.Count; i++)
        {
            var jtParent = listParent[i];
            foreach (var pjt in jtParent.Children())
            {
                bool isListChild = false;
                if (pjt is JProperty jp)
                {
                    if (jp.Value is JArray)
                    {
                        isListChild = true;
                    }
                    if (jp is not null)
                    {
                        if (dic.ContainsKey(jp.Name))
                        {
                            List<JToken> listChild = dic[jp.Name];
                            var listTem = new List<JToken>();
                            var rs = listRelationShip.FirstOrDefault(w => w.Child.CompareEx(jp.Name));
                            if (rs == null)
                            {
                                listTem = listChild.Skip(i).Take(1).ToList();
                            }
                            else
                            {
                                listTem = listChild.Where(d => CheckRelation(jtParent, d, rs)).ToList();
                            }
                            if (listTem.IsEmpty())
                            {
                                continue;
                            }
                            if (isListChild)
                            {
                                var arry = new JArray();
                                foreach (var x in listTem)
                                {
                                    arry.Add(x);
                                }
                                jp.Value = arry;
                            }
                            else
                            {
                                jp.Value = listTem.FirstOrDefault();
                            }
                        }
                        AssembleDto(dic, jp.Name, listRelationShip);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Joins the values found at each ChildKey path of child, then at each ParentKey path of
    /// parent, and reports whether the two strings are equal. Each path is tried as given and then
    /// as a $.. descendant search; missing paths and blank values add nothing, so keys giving A1
    /// and 2 form A12 on either side, and two sides that yield nothing compare equal. A JValue side
    /// contributes its own value once per key.
    /// </summary>
    private static bool CheckRelation(JToken? parent, JToken? child, InboundMappingRelation rs)
    {
        //拼接子的Key的值
        string strChildKey = string.Empty;
        foreach (var itemKey in rs.ChildKey)
        {
            string strKey = string.Empty;
            if (child is JValue jv)
            {
                strKey = jv.Value.ToString();
            }
            else
            {
                // Child paths use SelectToken, which throws when a path matches more than one
                // token, whereas parent paths below use SelectTokens and take the first match.
                var jt = child.SelectToken(itemKey);
                jt ??= child.SelectToken("$.." + itemKey);
                if (jt == null)
                {
                    continue;
                }
                var jp = jt.GetParentJPropertyEx();
                if (jp != null)
                {
                    strKey = jp.Value.ToString();
                }
            }
            if (strKey.IsNotEmptyTrim())
            {
                strChildKey += strKey;
            }
        }

        //拼接父的Key的值
        string strParentKey = string.Empty;
        foreach (var itemKey in rs.ParentKey)
        {
            string strKey = string.Empty;
            if (parent is JValue jv)
            {
                strKey = jv.Value.ToString();
            }
            else
            {
                var jts = parent.SelectTokens(itemKey);
                if (jts.IsEmpty())
                {
                    jts = parent.SelectTokens("$.." + itemKey);
                }
                if (jts.IsEmpty())
                {
                    continue;
                }
                var jp = jts.First().GetParentJPropertyEx();
                if (jp != null)
                {
                    strKey = jp.Value.ToString();
                }
            }
            if (strKey.IsNotEmptyTrim())
            {
                strParentKey += strKey;
            }
        }
        return strChildKey == strParentKey;
    }

    #endregion

    #region Json
    /// <summary>
    /// Returns one JToken per token matched by RootPath under jtData, boxed as objects. Throws on
    /// empty data or mapping, when nothing matches and when more than 10000 tokens match.
    /// </summary>
    public static List<object> JsonToDto(InboundXmlJsonMapping mapping, JToken? jtData, string strDtoJson, LoggerEx logger)
    {
        if (jtData == null || !jtData.HasValues || jtData.Children().IsEmpty())
        {
            throw new Exception("数据内容不是合法的Json!");
        }
        if (mapping == null ||
            mapping.DicChild.IsEmpty())
        {
            throw new Exception("Mapping配置错误,缺少Dto配置,请检查!");
        }
        if (!mapping.BodyRemoveStr.IsEmpty())
        {
            // BodyRemoveStr is applied to JToken.ToString(), which is indented JSON, so entries
            // must match that formatting, and the result must still parse or JToken.Parse throws.
            string? strJson = jtData.ToString();
            foreach (var item in mapping.BodyRemoveStr!)
            {
                strJson = strJson.Replace(item, string.Empty);
            }
            jtData = JToken.Parse(strJson);
        }
        if (jtData == null || jtData.Children().IsEmpty())
        {
            throw new Exception("去除后的数据内容不是合法的Json!");
        }
        var jts = jtData.SelectTokensEx(mapping.RootPath).ToList();
        if (jts.IsEmpty())
        {
            throw new Exception("请求报文中不包含任何Dto的节点" + mapping.RootPath + "!");
        }
        // The count is logged before the limit check, so an oversized request still appears in the
        // log.
        logger.Info($"共有{jts.Count}个数据对象需要转换!");
        if (jts.Count > 10000)
        {
            throw new Exception("请求报文中的数据太多,超过了1万个" + mapping.RootPath + "!");
        }
        var ls = new List<JToken>();
        foreach (var item in jts)
        {
            var jt = JToken.Parse(strDtoJson);
            bool isAdd = true;
            if (ls.IsNotEmpty())
            {
                var jtt = jt.SelectToken(mapping.RootName);
                var jtt1 = ls[0].SelectToken(mapping.RootName);
                if (jtt1 != null && jtt != null)
                {
                    if (jtt1 is JArray arry)
                    {
                        if (jtt is JArray arry1 && arry1.Count > 0)
                        {
                            var arry2 = JToken.Parse(arry1[0].ToString());
                            arry.Add(arry2);
                            jt = arry2;
                            isAdd = false;
                        }
                    }
                }
            }
            foreach (var kv in mapping.DicChild)
            {
                var child = kv.Value;
                var jtt = jt.SelectTokenEx(child.Name);
                if (jtt != null)
                {
                    jtt = jtt.GetParentJObjectEx();
                    GetJsonDtoList(jtt!, item, child, mapping.ListRelationShip);
                }
            }
            if (isAdd)
            {
                ls.Add(jt);
            }
        }
        if (ls.IsEmpty())
        {
            throw new Exception("未解析出任何Dto对象!");
        }
        var ls1 = new List<object>();
        foreach (var item in ls)
        {
            ls1.Add(item);
        }
        return ls1;
    }
    private static void GetJsonDtoList(JToken parentJt, JToken jt, InboundXmlJsonMappingDto mapping, List<InboundMappingRelation> listRelationShip)
    {
        if (jt == null || mapping.Name.IsEmptyTrim() || mapping.DicMappingItems.IsEmpty())
        {
            return;
        }
        // Arrays found at mapping.Path are expanded into their elements by GetJsonListNode. When
        // the path matches nothing, one JProperty named by the path is built from the first
        // mapping item, holding the formatted current time for IsDateNow or else its DefaultValue;
        // with neither, the method returns without writing anything.
        List<JToken>? jts = GetJsonListNode(jt!, mapping.Path)!;
        if (jts.IsEmpty())
        {
            jts = new List<JToken>();
            if (!mapping.DicMappingItems.IsEmpty())
            {
                var v0 = mapping.DicMappingItems?.FirstOrDefault();
                if (v0 == null || v0.Value.Value == null)
                {
                    throw new Exception("配置有问题,缺少json的Path!");
                }
                var idt = mapping.DicMappingItems.First().Value;
                if (idt.IsDateNow)
                {
                    jts.Add(new JProperty(mapping.Path, DateTime.Now.ToString(idt.TimeFormat)));
                }
                else if (idt.DefaultValue.IsNotEmptyTrim())
                {
                    jts.Add(new JProperty(mapping.Path, idt.DefaultValue));
                }
            }
        }
        if (jts.IsEmpty())
        {
            return;
        }
        var jt1s = new List<JToken>();
        // Per-element filling, cloning, temporary properties and the relation check follow the
        // same rules as GetXmlDtoList; only the value lookup differs.
        foreach (var item in jts)
        {
            bool isAdd = true;
            if (parentJt is JValue jv)
            {
                parentJt = jv.GetParentJPropertyEx()!;
            }
            var parentJtTemp = parentJt;
            if (jt1s.IsNotEmpty() && parentJt.Parent != null)
            {
                if (parentJt.Parent is JArray arryp && arryp.Count > 0)
                {
                    parentJt = parentJt.DeepClone();
                    isAdd = false;
                }
            }
            foreach (var kv in mapping.DicMappingItems!)
            {
                var mappingItem = kv.Value;
                JProperty? jp = parentJt.SelectTokenEx(mappingItem.Name).GetParentJPropertyEx();
                if (jp == null)
                {
                    if (!mappingItem.IsTemp || parentJt.Last == null)
                    {
                        continue;
                    }
                    jp = new JProperty(mappingItem.Name, string.Empty);
                    parentJt.Last.AddAfterSelf(jp);
                }
                if (mappingItem.IsDateNow)
                {
                    jp.Value = DateTime.Now.ToString(mappingItem.TimeFormat);
                    continue;
                }
                JToken? nodeEnd = null;
                // A scalar record token is itself the value for every mapping item, whatever its
                // Path; otherwise Path is resolved against the item and then against its parent.
                // Tokens that GetJsonListNode reparsed from a string have no parent, so only the
                // first lookup applies to them.
                if (item is JValue jvt)
                {
                    nodeEnd = jvt;
                }
                if (nodeEnd == null)
                {
                    nodeEnd = item.SelectToken(mappingItem.Path);
                }
                if (nodeEnd == null && item.Parent != null)
                {
                    nodeEnd = item.Parent!.SelectTokenEx(mappingItem.Path);
                }
                string? strValue = string.Empty;
                if (nodeEnd == null)
                {
                    if (mappingItem.IsNotNull)
                    {
                        throw new Exception("Dto对象" + mapping.Name + "字段" + mappingItem.Name + "配置为不能为空,但是数据源中节点" + mappingItem.Path + "是空,或不存在,请检查报文.");
                    }
                }
                else
                {
                    // Value<string>() converts only scalar tokens; a Path reaching an object or
                    // array makes it throw InvalidCastException, so item paths must end at a
                    // value.
                    strValue = nodeEnd.Value<string>();
                    strValue = strValue?.HtmlDecode();
                }
                if (strValue.IsEmptyTrim() && mappingItem.DefaultValue.IsNotEmptyTrim())
                {
                    strValue = mappingItem.DefaultValue;
                }
                if (strValue.IsEmptyTrim() && mappingItem.IsNotNull)
                {
                    throw new Exception("字段{0}配置为不能为空,但是数据源中节点{1}是空,或不存在,请检查报文.".FormatStr(mappingItem.Name, mappingItem.Path));
                }
                jp.SetValue(strValue, mappingItem.IsConvertYN, mappingItem.TimeFormat);
            }
            if (listRelationShip.IsNotEmpty())
            {
                var rss = listRelationShip.Where(rs => rs.Child.CompareEx(mapping.Name));
                if (rss.IsNotEmpty())
                {
                    bool ischeckRelation = true;
                    foreach (var rs in rss)
                    {
                        // Here rs.Parent is passed as is, without the $.. prefix the XML branch
                        // adds, so it must be a path SelectTokenEx resolves from parentJtTemp.
                        JProperty? jp = parentJtTemp.SelectTokenEx(rs.Parent).GetParentJPropertyEx();
                        ischeckRelation = ischeckRelation && CheckRelation(jp, parentJt, rs);
                    }
                    if (!ischeckRelation)
                    {
                        continue;
                    }
                }
            }
            if (isAdd)
            {
                jt1s.Add(parentJt);
            }
            else
            {
                if (parentJtTemp.Parent is JArray arryp && arryp.Count > 0)
                {
                    arryp.Add(parentJt);
                }
            }
        }
    }
    /// <summary>
    /// Returns null when jPath matches nothing; array matches are flattened into their elements and
    /// other non-scalar matches added singly, both through JToken2Jobject and dropped when it
    /// returns null. A scalar match is parsed as JSON text, so a string holding {"a":1} becomes an
    /// object and a string 12 becomes a new integer token; text that fails to parse, such as abc,
    /// keeps the original token.
    /// </summary>
    private static List<JToken>? GetJsonListNode(JToken jtParent, string jPath)
    {
        var jps = jtParent.SelectTokensEx(jPath);
        if (jps.IsEmpty())
        {
            return null;
        }
        var jts = new List<JToken>();
        foreach (var item in jps)
        {
            if (item is JArray arry)
            {
                foreach (var jtt in arry)
                {
                    var jo = jtt.JToken2Jobject();
                    if (jo != null)
                    {
                        jts.Add(jo);
                    }
                }
            }
            else if (item is JValue jv)
            {
                try
                {
                    var jt = JToken.Parse(jv.ToString());
                    jts.Add(jt);
                }
                catch
                {
                    jts.Add(item);
                }
            }
            else
            {
                var jo = item.JToken2Jobject();
                if (jo != null)
                {
                    jts.Add(jo);
                }
            }
        }
        return jts;
    }
    #endregion
    #region Txt
    /// <summary>
    /// Splits the content into lines with RowSplitChar and returns one JToken per line, boxed as
    /// objects. Throws on empty content or mapping, when nothing is left after BodyRemoveStr, when
    /// there are no lines and when there are more than 10000.
    /// </summary>
    public static List<object> TxtToDto(InboundTxtMapping mapping, InboundFileContent? fileContent, string strDtoJson, LoggerEx logger)
    {
        if (fileContent == null || fileContent.Content.IsEmptyTrim())
        {
            throw new Exception("数据内容不是合法的!");
        }
        if (mapping == null ||
            mapping.DicChild.IsEmpty())
        {
            throw new Exception("Mapping配置错误,缺少Dto配置,请检查!");
        }
        string? strData = fileContent.Content;
        if (!mapping.BodyRemoveStr.IsEmpty())
        {
            foreach (var item in mapping.BodyRemoveStr!)
            {
                strData = strData.Replace(item, string.Empty);
            }
        }
        if (strData.IsEmptyTrim())
        {
            throw new Exception("去除后的数据内容不是合法的Txt!");
        }
        var lines = strData.SplitEx(fileContent.RowSplitChar);
        if (lines.IsEmpty())
        {
            throw new Exception("请求报文中不包含任何数据!");
        }
        logger.Info($"共有{lines.Count}个数据对象需要转换!");
        if (lines.Count > 10000)
        {
            throw new Exception("请求报文中的数据太多,超过了1万个!");
        }
        var ls = new List<JToken>();
        foreach (var item in lines)
        {
            var jt = JToken.Parse(strDtoJson);
            bool isAdd = true;
            if (ls.IsNotEmpty())
            {
                // The new template is probed with the first DicChild key and the first result with
                // RootName, so merging into the first result's array happens only when both
                // resolve, the first result's to an array and the template's to a non-empty array.
                var jtt = jt.SelectToken(mapping.DicChild.First().Key);
                var jtt1 = ls[0].SelectToken(mapping.RootName);
                if (jtt1 != null && jtt != null)
                {
                    if (jtt1 is JArray arry)
                    {
                        if (jtt is JArray arry1 && arry1.Count > 0)
                        {
                            var arry2 = JToken.Parse(arry1[0].ToString());
                            arry.Add(arry2);
                            jt = arry2;
                            isAdd = false;
                        }
                    }
                }
            }
            foreach (var kv in mapping.DicChild)
            {
                var child = kv.Value;
                var jtt = jt.SelectTokenEx(child.Name);
                if (jtt != null)
                {
                    // An array-valued child is filled through its last element, any other token
                    // through its enclosing object.
                    if (jtt is JArray)
                    {
                        jtt = jtt.Last;
                    }
                    else
                    {
                        jtt = jtt.GetParentJObjectEx();
                    }
                    GetTxtDtoList(jtt!, item, child, mapping.ListRelationShip);
                }
            }
            if (isAdd)
            {
                ls.Add(jt);
            }
        }
        if (ls.IsEmpty())
        {
            throw new Exception("未解析出任何Dto对象!");
        }
        var ls1 = new List<object>();
        foreach (var item in ls)
        {
            ls1.Add(item);
        }
        return ls1;
    }
    /// <summary>
    /// Fills parentJt in place from one text line, one value per mapping item through
    /// GetValueByTextLine with that item's SplitChar; a blank line, blank mapping name or no items
    /// leaves it untouched. Temporary properties and IsDateNow items are handled as in the XML and
    /// JSON branches.
    /// </summary>
    private static void GetTxtDtoList(JToken parentJt, string strLine, InboundTxtMappingDto mapping, List<InboundMappingRelation> listRelationShip)
    {
        if (strLine.IsEmptyTrim() || mapping.Name.IsEmptyTrim() || mapping.DicMappingItems.IsEmpty())
        {
            return;
        }
        var jts = new List<JToken>();
        bool isAdd = true;
        if (parentJt is JValue jv)
        {
            parentJt = jv.GetParentJPropertyEx()!;
        }
        var parentJtTemp = parentJt;
        if (jts.IsNotEmpty() && parentJt.Parent != null)
        {
            if (parentJt.Parent is JArray arryp && arryp.Count > 0)
            {
                parentJt = parentJt.DeepClone();
                isAdd = false;
            }
        }
        foreach (var kv in mapping.DicMappingItems!)
        {
            var mappingItem = kv.Value;
            JProperty? jp = parentJt.SelectTokenEx(mappingItem.Name).GetParentJPropertyEx();
            if (jp == null)
            {
                if (!mappingItem.IsTemp || parentJt.Last == null)
                {
                    continue;
                }
                jp = new JProperty(mappingItem.Name, string.Empty);
                parentJt.Last.AddAfterSelf(jp);
            }
            if (mappingItem.IsDateNow)
            {
                jp.Value = DateTime.Now.ToString(mappingItem.TimeFormat);
                continue;
            }
            var strtemp = GetValueByTextLine(strLine, mappingItem, mappingItem.SplitChar);
            jp.SetValue(strtemp, mappingItem.IsConvertYN, mappingItem.TimeFormat);
        }
        // A failing relation returns early; values already written stay in parentJt.
        if (listRelationShip.IsNotEmpty())
        {
            var rss = listRelationShip.Where(rs => rs.Child.CompareEx(mapping.Name));
            if (rss.IsNotEmpty())
            {
                bool ischeckRelation = true;
                foreach (var rs in rss)
                {
                    JProperty? jp = parentJtTemp.SelectTokenEx(rs.Parent).GetParentJPropertyEx();
                    ischeckRelation = ischeckRelation && CheckRelation(jp, parentJt, rs);
                }
                if (!ischeckRelation)
                {
                    return;
                }
            }
        }
        if (isAdd)
        {
            jts.Add(parentJt);
        }
        else
        {
            if (parentJtTemp.Parent is JArray arryp && arryp.Count > 0)
            {
                arryp.Add(parentJt);
            }
        }
    }
    /// <summary>
    /// Reads one field from a line. With splitChar set, StartIndex is a 1-based field number: a|b|c
    /// with | and StartIndex 2 gives b, while a StartIndex below 1 or beyond the field count throws
    /// IndexOutOfRangeException. Without it and with Length above zero, StartIndex is a 1-based
    /// column and the slice is clamped to the line. With neither, the value stays empty.
    /// </summary>
    private static string GetValueByTextLine(string txtDataLine, InboundTxtMappingDtoItem? mappingItem, string? splitChar)
    {
        if (mappingItem == null)
        {
            return string.Empty;
        }
        string strDateTemp = string.Empty;
        if (txtDataLine.IsEmpty())
        {
            strDateTemp = mappingItem.DefaultValue;
        }
        else if (!splitChar.IsEmpty())
        {
            strDateTemp = txtDataLine.Split(splitChar!)[mappingItem.StartIndex - 1];
        }
        else if (mappingItem.Length > 0)
        {
            // On ABC12345, StartIndex 4 with Length 3 gives 123; StartIndex 7 with Length 5 clamps
            // the length to 2 and gives 45; StartIndex 12 moves the start to 8 and the length to
            // 0, giving an empty string. StartIndex 0 yields a start of -1, which Substring
            // rejects.
            var strStart = mappingItem.StartIndex - 1;
            if (strStart >= txtDataLine.Length)
            {
                strStart = txtDataLine.Length;
            }
            var lentemp = mappingItem.Length;
            if (strStart + lentemp > txtDataLine.Length)
            {
                lentemp = txtDataLine.Length - strStart;
            }
            strDateTemp = txtDataLine.Substring(strStart, lentemp);
        }
        // IsNotNull is checked before DefaultValue applies, so an IsNotNull field with a default
        // still throws when the line yields nothing; only an empty string counts as missing here,
        // so whitespace passes.
        if (mappingItem.IsNotNull && strDateTemp.IsEmpty())
        {
            throw new Exception($"配置文件错误:设置不能为空,但是值为空了,起始{mappingItem.StartIndex},结束{mappingItem.Length}");
        }
        if (strDateTemp.IsEmpty() && !mappingItem.DefaultValue.IsEmpty())
        {
            strDateTemp = mappingItem.DefaultValue;
        }
        // Padding only lengthens: with Length 3 and FillChar 0, 7 becomes 007, or 700 with
        // FillOnAfter; a longer value is returned unchanged, and no FillChar means no padding.
        if (mappingItem.Length > strDateTemp.Length)
        {
            if (mappingItem.FillChar.HasValue)
            {
                var len = mappingItem.Length;
                if (mappingItem.FillOnAfter)
                {
                    strDateTemp = strDateTemp.PadRight(len, mappingItem.FillChar.Value);
                }
                else
                {
                    strDateTemp = strDateTemp.PadLeft(len, mappingItem.FillChar.Value);
                }
            }
        }
        return strDateTemp;
    }
    #endregion

    #region Edi
    /// <summary>
    /// Parses the content with EdifactReader using the mapping's HeadDetailSplitTag and RowSplitTag
    /// and the TDT structure, and returns one JToken per detail that has segments, boxed as
    /// objects. BodyRemoveStr is not applied on this path. Throws on empty content or mapping, when
    /// there are no details and when there are more than 10000.
    /// </summary>
    public static List<object> EdiToDto(InboundEdiMapping mapping, InboundFileContent? fileContent, string strDtoJson, LoggerEx logger)
    {
        if (fileContent == null || fileContent.Content.IsEmptyTrim())
        {
            throw new Exception("数据内容不是合法的!");
        }
        if (mapping == null || mapping.DicChild.IsEmpty())
        {
            throw new Exception("Mapping配置错误,缺少Dto配置,请检查!");
        }
        var ediModel = EdifactReader.GetEDIFileData(fileContent.Content, mapping.HeadDetailSplitTag, mapping.RowSplitTag, EdiMessageStructure.TDT);
        var details = ediModel.Details;
        if (details.IsEmpty())
        {
            throw new Exception("请求报文中不包含任何数据!");
        }
        logger.Info($"共有{details.Count}个数据对象需要转换!");
        if (details.Count > 10000)
        {
            throw new Exception("请求报文中的数据太多,超过了1万个!");
        }
        var ls = new List<JToken>();
        foreach (var item in details)
        {
            // Details without segments are skipped before a template is parsed, so they neither
            // produce a result nor extend a merged array.
            if (item.Items.IsEmpty())
            {
                continue;
            }
            var jt = JToken.Parse(strDtoJson);
            bool isAdd = true;
            if (ls.IsNotEmpty())
            {
                var jtt = jt.SelectToken(mapping.DicChild.First().Key);
                var jtt1 = ls[0].SelectToken(mapping.RootName);
                if (jtt1 != null && jtt != null)
                {
                    if (jtt1 is JArray arry)
                    {
                        if (jtt is JArray arry1 && arry1.Count > 0)
                        {
                            var arry2 = JToken.Parse(arry1[0].ToString());
                            arry.Add(arry2);
                            jt = arry2;
                            isAdd = false;
                        }
                    }
                }
            }
            foreach (var kv in mapping.DicChild)
            {
                var child = kv.Value;
                var jtt = jt.SelectTokenEx(child.Name)!;
                if (jtt != null)
                {
                    if (jtt is JArray arry)
                    {
                        jtt = arry.Last;
                    }
                    else
                    {
                        jtt = jtt.GetParentJObjectEx();
                    }
                    GetEdiDtoList(jtt!, item, child, mapping.ListRelationShip);
                }
            }
            if (isAdd)
            {
                ls.Add(jt);
            }
        }
        if (ls.IsEmpty())
        {
            throw new Exception("未解析出任何Dto对象!");
        }
        var ls1 = new List<object>();
        foreach (var item in ls)
        {
            ls1.Add(item);
        }
        return ls1;
    }
    /// <summary>
    /// Fills parentJt in place from one EDI detail, one value per mapping item through GetEdiValue;
    /// nothing happens for a missing detail, a detail without segments, a blank mapping name or no
    /// items. Temporary properties, IsDateNow and the relation check follow GetTxtDtoList.
    /// </summary>
    private static void GetEdiDtoList(JToken parentJt, EdiSegmentModelItem? dtoItem, InboundEdiMappingDto mapping, List<InboundMappingRelation> listRelationShip)
    {
        if (dtoItem == null || dtoItem.Items.IsEmpty() || mapping.Name.IsEmptyTrim() || mapping.DicMappingItems.IsEmpty())
        {
            return;
        }
        var jts = new List<JToken>();
        bool isAdd = true;
        if (parentJt is JValue jv)
        {
            parentJt = jv.GetParentJPropertyEx()!;
        }
        var parentJtTemp = parentJt;
        if (jts.IsNotEmpty() && parentJt.Parent != null)
        {
            if (parentJt.Parent is JArray arryp && arryp.Count > 0)
            {
                parentJt = parentJt.DeepClone();
                isAdd = false;
            }
        }
        foreach (var kv in mapping.DicMappingItems!)
        {
            var mappingItem = kv.Value;
            JProperty? jp = parentJt.SelectTokenEx(mappingItem.Name).GetParentJPropertyEx();
            if (jp == null)
            {
                if (!mappingItem.IsTemp || parentJt.Last == null)
                {
                    continue;
                }
                jp = new JProperty(mappingItem.Name, string.Empty);
                parentJt.Last.AddAfterSelf(jp);
            }
            if (mappingItem.IsDateNow)
            {
                jp.Value = DateTime.Now.ToString(mappingItem.TimeFormat);
                continue;
            }
            var strtemp = GetEdiValue(dtoItem, mappingItem);
            jp.SetValue(strtemp, mappingItem.IsConvertYN, mappingItem.TimeFormat);
        }
        if (listRelationShip.IsNotEmpty())
        {
            var rss = listRelationShip.Where(rs => rs.Child.CompareEx(mapping.Name));
            if (rss.IsNotEmpty())
            {
                bool ischeckRelation = true;
                foreach (var rs in rss)
                {
                    JProperty? jp = parentJtTemp.SelectTokenEx(rs.Parent).GetParentJPropertyEx();
                    ischeckRelation = ischeckRelation && CheckRelation(jp, parentJt, rs);
                }
                if (!ischeckRelation)
                {
                    return;
                }
            }
        }
        if (isAdd)
        {
            jts.Add(parentJt);
        }
        else
        {
            if (parentJtTemp.Parent is JArray arryp && arryp.Count > 0)
            {
                arryp.Add(parentJt);
            }
        }
    }
    /// <summary>
    /// IsGetAllDetail returns every segment of the detail joined by newlines, and IsGetAllRow
    /// returns the first selected segment's text; both skip defaults, the IsNotNull check and
    /// padding. Otherwise segments whose tag equals SegmentType's name are kept, narrowed by
    /// TypeFilter compared with element [TypIndexX, TypIndexY], and the first one supplies element
    /// [ValueIndexX, ValueIndexY]. SegmentType DEFAULT, or no matching segment, leaves the value
    /// empty.
    /// </summary>
    private static string GetEdiValue(EdiSegmentModelItem dtoItem, InboundEdiMappingDtoItem? mappingItem)
    {
        if (mappingItem == null)
        {
            return string.Empty;
        }
        string strDateTemp = string.Empty;
        if (dtoItem != null && dtoItem.Items.IsNotEmpty())
        {
            if (mappingItem.IsGetAllDetail)
            {
                return string.Join('\n', dtoItem.Items);
            }
            if (mappingItem.SegmentType != SegmentEnum.DEFAULT)
            {
                var segs = dtoItem.Items.Where(w => w.Tag.CompareEx(mappingItem.SegmentType.ToString()));
                if (segs.IsNotEmpty()
                    && mappingItem.TypeFilter.IsNotEmptyTrim())
                {
                    segs = segs.Where(w => w[mappingItem.TypIndexX, mappingItem.TypIndexY].CompareEx(mappingItem.TypeFilter));
                }
                if (segs.IsNotEmpty())
                {
                    var seg = segs.FirstOrDefault();
                    if (seg != null)
                    {
                        if (mappingItem.IsGetAllRow)
                        {
                            return seg.ToString();
                        }
                        if (mappingItem.ValueIndexX >= 0
                        && mappingItem.ValueIndexY >= 0)
                        {
                            strDateTemp = seg[mappingItem.ValueIndexX, mappingItem.ValueIndexY];
                        }
                    }
                }
            }
        }

        // DefaultValue is applied before the IsNotNull check here, so a default satisfies
        // IsNotNull, unlike GetValueByTextLine, and whitespace-only values are replaced by it as
        // well.
        if (strDateTemp.IsEmptyTrim())
        {
            strDateTemp = mappingItem.DefaultValue;
        }
        if (mappingItem.IsNotNull && strDateTemp.IsEmpty())
        {
            throw new Exception("配置文件错误:字段" + mappingItem.Name + "设置不能为空,但是值为空了," + JsonConvert.SerializeObject(mappingItem));
        }
        if (strDateTemp.IsEmpty() && !mappingItem.DefaultValue.IsEmpty())
        {
            strDateTemp = mappingItem.DefaultValue;
        }
        if (mappingItem.Length > strDateTemp.Length)
        {
            if (mappingItem.FillChar.HasValue)
            {
                var len = mappingItem.Length;
                if (mappingItem.FillOnAfter)
                {
                    strDateTemp = strDateTemp.PadRight(len, mappingItem.FillChar.Value);
                }
                else
                {
                    strDateTemp = strDateTemp.PadLeft(len, mappingItem.FillChar.Value);
                }
            }
        }
        return strDateTemp;
    }

    #endregion
    /// <summary>
    /// 清除临时字段
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <typeparam name="T1"></typeparam>
    /// <param name="mapping"></param>
    /// <param name="data"></param>
    /// <returns></returns>
    public static ApiResultDto<List<object>> ClearTemp<T, T1>(InboundFieldMappingBase<T, T1> mapping, List<object> data, LoggerEx logger, params object[] args)
where T : FieldMappingDto<T1>
where T1 : FieldMappingDtoItem
    {
        // Returns a failure only for null or empty data; a null mapping, no children or no IsTemp
        // item returns the data unchanged as success. Otherwise, in each JToken record, every
        // token matching $.. plus a DicChild key has each IsTemp item's key path set to an empty
        // string through SetChildValue; records that are not JTokens pass through untouched.
        if (data == null || data.IsEmpty())
        {
            return ApiResultDto<List<object>>.CreateFailResult("非法请求:参数不能为空!");
        }
        if (mapping == null)
        {
            return ApiResultDto<List<object>>.CreateSuccessResult(data, "");
        }
        if (mapping.DicChild.IsEmpty())
        {
            return ApiResultDto<List<object>>.CreateSuccessResult(data, "");
        }
        if (!mapping.DicChild.Any(kv => kv.Value != null && !kv.Value.DicMappingItems.IsEmpty()
        && kv.Value.DicMappingItems.Any(kv1 => kv1.Value.IsTemp)))
        {
            return ApiResultDto<List<object>>.CreateSuccessResult(data, "");
        }
        foreach (var item in data)
        {
            if (item is JToken jtData)
            {
                foreach (var child in mapping.DicChild)
                {
                    if (child.Value.DicMappingItems.IsEmpty())
                    {
                        continue;
                    }
                    // Lookups here use the DicChild and DicMappingItems keys, while filling
                    // located fields by child.Name and item Name, so the keys must equal those
                    // names for the temporary values written during filling to be reached.
                    string strPathNow = child.Key;
                    var IjtChilds = jtData.SelectTokens("$.." + strPathNow);
                    if (IjtChilds.IsEmpty())
                    {
                        continue;
                    }
                    foreach (var ijtChild in IjtChilds)
                    {
                        foreach (var mapItem in child.Value.DicMappingItems)
                        {
                            string pathChild = mapItem.Key;
                            if (mapItem.Value.IsTemp)
                            {
                                ijtChild.SetChildValue(pathChild, string.Empty, true);
                            }
                        }
                    }
                }
            }
        }
        return ApiResultDto<List<object>>.CreateSuccessResult(data, "");
    }
    /// <summary>
    /// OpenApi回调结果变成返回给插件的格式
    /// </summary>
    /// <param name="result"></param>
    /// <param name="transactionId"></param>
    /// <returns></returns>
    public static ApiResultDto<List<ApiResultSCM>> GetResultByListStr(this ApiResultDto<List<string>?>? result, string? transactionId)
    {
        // Converts each reply string with GetApiResultSCM. Success needs at least one entry and a
        // resultCode of 0 on every entry, so a null or empty list is a failure. Msg joins all
        // entry messages with ; when any is non-blank, otherwise keeps result.Msg, otherwise falls
        // back to a fixed success or failure text; ResultCode is the first entry's code cast to
        // ResultCodeEnum.
        try
        {
            if (result == null)
            {
                return ApiResultDto<List<ApiResultSCM>>.CreateFailResult("OpenApi结果是空!");
            }
            var list = new List<ApiResultSCM>();
            if (result.Result.IsNotEmpty())
            {
                foreach (var item in result.Result!)
                {
                    list.Add(GetApiResultSCM(item, transactionId));
                }
            }
            var rs = ApiResultDto<List<ApiResultSCM>>.CreateSuccessResult(list);
            rs.Success = rs != null && rs.Result.IsNotEmpty() && rs.Result!.All(r => r.resultCode == 0);
            if (rs.Result.IsNotEmpty() && rs.Result!.Any(d => d.msg.IsNotEmptyTrim()))
            {
                rs.Msg = rs.Result!.Select(d => d.msg).Join<string>(";");
            }
            else
            {
                rs.Msg = result.Msg;
            }
            if (rs.Msg.IsEmptyTrim())
            {
                rs.Msg = rs.Success ? "成功" : "失败";
            }
            if (rs.Result?.FirstOrDefault() != null)
            {
                rs.ResultCode = (ResultCodeEnum)rs.Result!.FirstOrDefault()!.resultCode;
            }
            else
            {
                rs.ResultCode = rs.Success ? ResultCodeEnum.Success : ResultCodeEnum.Fail;
            }
            return rs;
        }
        catch (Exception ex)
        {
            // Any exception, such as one reply failing to parse, fails the whole batch: each raw
            // string is returned as data with ResultCodeEnum.Business and the exception message.
            var lsTemp = new List<ApiResultSCM>();
            if (result.Result.IsNotEmpty())
            {
                foreach (var item in result.Result)
                {
                    lsTemp.Add(new ApiResultSCM() { resultCode = ResultCodeEnum.Business.ToInt(), transactionId = transactionId, msg = ex.Message, data = item });
                }
            }
            return ApiResultDto<List<ApiResultSCM>>.CreateFailMsgAndResult(lsTemp, "GetResult时发生错误:" + ex.Message);
        }
    }
    /// <summary>
    /// Null JSON values are turned into empty strings by SetStringEmptyWhenNull and the text is
    /// reserialized before use. JObject.Parse then needs a JSON object, so an array or the literal
    /// null throws, which GetResultByListStr catches. Objects whose rid, v or c string value is
    /// non-empty go to GetOmsResult; any other object is deserialized directly into ApiResultSCM.
    /// </summary>
    public static ApiResultSCM GetApiResultSCM(string strJson, string? transactionId)
    {
        var jtt = JToken.Parse(strJson);
        if (jtt != null && jtt.Type != JTokenType.Null)
        {
            jtt.SetStringEmptyWhenNull();
            strJson = jtt.ToString();
        }
        var jo = JObject.Parse(strJson);
        if (IsOmsResult(jo))
        {
            return GetOmsResult(jo, transactionId);
        }
        return JsonConvert.DeserializeObject<ApiResultSCM>(strJson)!;
    }
    /// <summary>
    /// 是不是OMS的数据格式
    /// </summary>
    /// <param name="jo"></param>
    /// <returns></returns>
    private static bool IsOmsResult(JObject jo)
    {
        //{"msg":"成功","success":true,"v":{"Id":"398f73813f6b4883ac97a03800f40352","Message":null,"Type":true},"c":200,"rid":"cb6e6fca-d5f9-412a-ac7b-9c148c809602"}
        return jo.GetStringValue("rid", true).IsNotEmpty() || jo.GetStringValue("v", true).IsNotEmpty() || jo.GetStringValue("c", true).IsNotEmpty();
    }

    /// <summary>
    /// 获取Oms的结果
    /// </summary>
    /// <param name="jo"></param>
    /// <returns></returns>
    public static ApiResultSCM GetOmsResult(JObject jo, string? transactionId)
    {
        // Builds one ApiResultSCM from the rid, v and c shape: c equal to 200 or a Success flag
        // marks success, msg and rid are copied, and v decides the code. A scalar v is appended to
        // msg. A structured v supplies data from all Id values joined by commas, needs every Type
        // to be true and uses a non-zero Code as resultCode. An exception while reading v is
        // appended to msg and leaves resultCode at its initial value.
        ApiResultSCM result = new();
        //{"msg":"成功","success":true,"v":{"Id":"398f73813f6b4883ac97a03800f40352","Message":null,"Type":true},"c":200,"rid":"cb6e6fca-d5f9-412a-ac7b-9c148c809602"}
        int c = jo.GetintValue("c", 0, true);
        bool success = jo.GetBoolValue("Success", false, true) || c == 200;
        result.msg = jo.GetStringValue("msg", true);
        result.transactionId = transactionId;
        result.RequestId = jo.GetStringValue("rid", true);
        try
        {
            var jt = jo.SelectTokenEx("v");
            if (jt != null)
            {
                if (jt.IsValueTokenEx())
                {
                    result.msg += jt.Value<string>();
                    result.resultCode = success ? ResultCodeEnum.Success.ToInt() : ResultCodeEnum.Fail.ToInt();
                }
                else
                {
                    var contentTemp = jt.ToString();
                    if (contentTemp.IsNotEmptyTrim())
                    {
                        // Example: a v of [{"Id":"A","Type":true},{"Id":"B","Type":false}] with c
                        // 200 gives data A,B and, having no Code, the failure code because one
                        // Type is false.
                        var jtd = JToken.Parse(contentTemp);
                        var jts = jtd.SelectTokens("$..Id");
                        if (jts.IsNotEmpty())
                        {
                            result.data = string.Join(',', jts.Select(idJt => idJt.Value<string>()));
                        }
                        // Message values replace the top-level msg rather than extending it, and a
                        // null Message leaves msg empty because string.Join treats null as empty.
                        var jtms = jtd.SelectTokens("$..Message");
                        if (jtms.IsNotEmpty())
                        {
                            result.msg = string.Join(',', jtms.Select(msgjt => msgjt.Value<string>()));
                        }
                        var jttypes = jtd.SelectTokens("$..Type");
                        if (jttypes.IsNotEmpty())
                        {
                            success = success && jttypes.All(typeJt => typeJt.Value<bool>());
                        }
                        var jtc = jtd.SelectToken("$..Code");
                        if (jtc != null)
                        {
                            int iTemp = jtc.Value<int>();
                            if (iTemp != 0)
                            {
                                result.resultCode = iTemp;
                            }
                            else
                            {
                                result.resultCode = success ? ResultCodeEnum.Success.ToInt() : ResultCodeEnum.Fail.ToInt();
                            }
                        }
                        else
                        {
                            result.resultCode = success ? ResultCodeEnum.Success.ToInt() : ResultCodeEnum.Fail.ToInt();
                        }
                    }
                }
            }
            else
            {
                result.resultCode = success ? ResultCodeEnum.Success.ToInt() : ResultCodeEnum.Fail.ToInt();
            }
        }
        catch (Exception ex)
        {
            result.msg += ex.Message;
        }
        return result;
    }
    /// <summary>
    /// 设置接口统一参数
    /// </summary>
    /// <param name="jt"></param>
    /// <param name="apiResultSCMToken"></param>
    /// <param name="apiKey"></param>
    /// <param name="transactionId"></param>
    public static void SetScmToken(this JToken? jt, ApiResultSCM? apiResultSCMToken, string apiKey, string? transactionId)
    {
        // Ensures token, domain, transactionId, apiKey, tk and lg on jt: a name found anywhere
        // below jt, at any depth, is updated through SetChildValue, otherwise a new property is
        // inserted right after jt's first child. tk repeats the token value and lg is set to zh_cn
        // in both branches. Inserting needs jt to have a first child and apiResultSCMToken to be
        // non-null.
        if (jt.SelectTokenEx("$..token") == null)
        {
            // Each insertion goes directly after the first child, so fields added in one call end
            // up in reverse order: on {"a":1} the result is a, lg, tk, apiKey, transactionId,
            // domain, token.
            jt.First!.AddAfterSelf(new JProperty("token", apiResultSCMToken!.token));
        }
        else
        {
            jt!.SetChildValue("token", apiResultSCMToken!.token, true);
        }
        if (jt.SelectTokenEx("$..domain") == null)
        {
            jt.First!.AddAfterSelf(new JProperty("domain", apiResultSCMToken!.domain));
        }
        else
        {
            jt!.SetChildValue("domain", apiResultSCMToken!.domain, true);
        }
        if (jt.SelectTokenEx("$..transactionId") == null)
        {
            jt.First!.AddAfterSelf(new JProperty("transactionId", transactionId));
        }
        else
        {
            jt!.SetChildValue("transactionId", transactionId, true);
        }
        if (jt.SelectTokenEx("$..apiKey") == null)
        {
            jt.First!.AddAfterSelf(new JProperty("apiKey", apiKey));
        }
        else
        {
            jt!.SetChildValue("apiKey", apiKey, true);
        }
        if (jt.SelectTokenEx("$..tk") == null)
        {
            jt.First!.AddAfterSelf(new JProperty("tk", apiResultSCMToken!.token));
        }
        else
        {
            jt!.SetChildValue("tk", apiResultSCMToken!.token, true);
        }
        if (jt.SelectTokenEx("$..lg") == null)
        {
            jt.First!.AddAfterSelf(new JProperty("lg", "zh_cn"));
        }
        else
        {
            jt!.SetChildValue("lg", "zh_cn", true);
        }
    }

    /// <summary>
    /// 字段名转换
    /// </summary>
    /// <param name="mappingDto"></param>
    /// <param name="data"></param>
    /// <param name="ttid"></param>
    public static ApiResultDto<List<object>> FieldMapping(InboundFieldMappingMiddlewareDtoItem mappingDto, List<object> data, string ttid)
    {
        // Replaces code values in each JToken record through the cached table for
        // mappingDto.Category under tenant ttid. Missing settings, an empty cache entry or a
        // missing category return a failure result, but a name that matches nothing in a record
        // throws instead.
        if (mappingDto == null)
        {
            return ApiResultDto<List<object>>.CreateFailResult("mappingDto不能为空!");
        }
        if (mappingDto.Category.IsEmpty())
        {
            return ApiResultDto<List<object>>.CreateFailResult("映射设置中缺少Category");
        }
        if (mappingDto?.PName == null || mappingDto.PName.IsEmptyTrim())
        {
            return ApiResultDto<List<object>>.CreateFailResult("映射设置中缺少PName");
        }
        // Names are separated by comma, semicolon or dot, so a dotted path such as head.code is
        // handled as two separate names, head and code, each searched on its own.
        var pnames = mappingDto.PName.Split(',', ';', '.').ToArray();
        if (pnames.IsEmpty())
        {
            return ApiResultDto<List<object>>.CreateFailResult("要转换的属性为空,无需转换");
        }
        var category = mappingDto.Category;
        // The cache holds each tenant's tables under one key, as category, then source code, then
        // target code. The call blocks until the cache replies.
        var dicAll = RedisCacheHelper.GetAsync<Dictionary<string, Dictionary<string, string>>>("ZALRAZO:Inbound:Mapping:" + ttid).Result;
        if (dicAll.IsEmpty())
        {
            return ApiResultDto<List<object>>.CreateFailResult("配置文件Mapping.xml未加载,请检查");
        }
        if (!dicAll.ContainsKey(category) || dicAll[category].IsEmpty())
        {
            return ApiResultDto<List<object>>.CreateFailResult("映射中缺少Category为" + category + "的映射");
        }
        var dic = dicAll[category];
        foreach (var item in data)
        {
            if (item is JToken jtData)
            {
                foreach (var pname in pnames)
                {
                    // Each name is tried as a path and then as a descendant search, so it can
                    // match several tokens in one record, and all of them are translated.
                    var tokens = jtData.SelectTokens(pname);
                    if (tokens.IsEmpty())
                    {
                        tokens = jtData.SelectTokens("$.." + pname);
                    }
                    if (tokens.IsEmpty())
                    {
                        throw new Exception("在数据源类型中没有找到属性:" + pname);
                    }

                    foreach (var itemToken in tokens)
                    {
                        if (itemToken is JProperty jp)
                        {
                            string val1 = jp.Value<string>()!;
                            if (dic.ContainsKey(val1))
                            {
                                jp.Value = dic[val1];
                            }
                        }
                        else if (itemToken is JValue jv)
                        {
                            string val1 = jv.ToString();
                            if (dic.ContainsKey(val1))
                            {
                                jv.Value = dic[val1];
                            }
                        }
                    }
                }
            }
        }
        return ApiResultDto<List<object>>.CreateSuccessResult(data);

    }

    /// <summary>
    /// 判断是不是请求物流云
    /// </summary>
    /// <param name="httpRequest"></param>
    /// <returns></returns>
    public static bool IsRequestSoapService(this Microsoft.AspNetCore.Http.HttpRequest httpRequest)
    {
        // Returns true only for a POST to /WebService.asmx carrying both SOAPAction and ApiKey
        // headers and a declared Content-Length of at least 1 with a readable body; a request
        // without Content-Length, such as a chunked one, returns false. Method and path are
        // compared through CompareEx.
        if (!"POST".CompareEx(httpRequest.Method))
        {
            return false;
        }
        if (!httpRequest.Path.HasValue || !"/WebService.asmx".CompareEx(httpRequest.Path.Value))
        {
            return false;
        }
        if (!httpRequest.Headers.ContainsKey("SOAPAction")
            || !httpRequest.Headers.ContainsKey("ApiKey"))
        {
            return false;
        }
        if (httpRequest.ContentLength == null
            || httpRequest.ContentLength < 1
            || httpRequest.Body == null
            || !httpRequest.Body.CanRead)
        {
            return false;
        }
        return true;
    }
}
