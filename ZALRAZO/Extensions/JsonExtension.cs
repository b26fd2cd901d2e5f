/*
 * Provides Newtonsoft.Json extension helpers that read property values as typed values with
 * fallbacks, search tokens by JSONPath with a deep-scan fallback, overwrite or blank values in
 * place, convert between XML and JSON, and serialise objects with sorted keys. The typed readers
 * (GetintValue, GetDecimalValue, GetDateTimeValue, GetBoolValue) all go through GetStringValue,
 * which can climb to an ancestor object when the name starts with "../". SetChildValue and
 * ClearChildValue change the tree they are given and hand leaf writes to SetValue or
 * SetDefaultValue, which choose the new value from the token's current type. Json2XML wraps the
 * JSON under a Response root and then strips a fixed node list through ClearXmlNode.
 * GetSortStrJson serialises, parses and rebuilds the object through KeySort so that keys come out
 * ordered.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace ZALRAZO.Extensions
{
    /// <summary>
    /// Holds no state; each method works only on its arguments and the tokens reachable from them.
    /// </summary>
    public static class JsonExtension
    {
        /// <summary>
        /// JToken扩展,判断是否真成员
        /// </summary>
        /// <param name="jt"></param>
        /// <returns></returns>
        public static bool IsValueTokenEx(this JToken jt)
        {
            // Only containers and properties count as non-values, so Null, Undefined, String,
            // numbers, dates and other scalar kinds all return true.
            switch (jt.Type)
            {
                case JTokenType.Array:
                case JTokenType.Object:
                case JTokenType.Property:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// JToken扩展,转JObject
        /// </summary>
        /// <param name="jt"></param>
        /// <returns></returns>
        public static JObject JToken2Jobject(this JToken jt)
        {
            switch (jt.Type)
            {
                // A JProperty's First child is its value; the cast yields that value only when it
                // is an object, so a property such as "a": 1 gives null.
                case JTokenType.Property:
                    return jt.First as JObject;

                case JTokenType.Object:
                    return jt as JObject;

                case JTokenType.Array:
                    // Arrays are wrapped under the key "jarry" and re-parsed, so [1,2] becomes
                    // {"jarry":[1,2]} as a new tree detached from the original.
                    return JObject.Parse("{ \"jarry\":" + jt + "}");

                default:
                    // A scalar is rebuilt from its parent's text; for the value 5 under property
                    // "a" the parent prints as "a": 5, giving {"a": 5}. A parentless scalar
                    // concatenates null, giving "{}" and an empty object.
                    return JObject.Parse("{" + jt.Parent + "}");
            }
        }

        /// <summary>
        /// JObject扩展,获取属性值
        /// </summary>
        /// <param name="jo"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string GetStringValue(this JObject jo, string name, bool isIgnoreCase = true)
        {
            // A null or property-less object, or a name that IsEmpty rejects, returns an empty
            // string, which every typed reader below treats as "missing".
            if (jo == null || !jo.HasValues || name.IsEmpty()) { return string.Empty; }
            JToken jt;
            StringComparison comparison = isIgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // Matches one direct property under the chosen comparison; the result is trimmed, and
            // an object or array value comes back as its indented JSON text.
            if (jo.TryGetValue(name, comparison, out jt))
            {
                return jt.ToString().Trim();
            }
            // A "../" prefix climbs one object level per prefix. With {"a":1,"b":{"c":2}} and jo
            // as b's object, jo.Parent is property b and its parent is the root, so "../a" returns
            // "1".
            if (name.StartsWith("../"))
            {
                if (jo.Parent != null && jo.Parent.Parent != null)
                {
                    // The grandparent is usually an object, but when jo sits in an array it is the
                    // property holding that array, which JToken2Jobject turns into the property's
                    // value or null.
                    JObject jo2 = jo.Parent.Parent.JToken2Jobject();
                    if (jo2 != null)
                    {
                        // Only the first match is removed, and since the name starts with "../"
                        // that match is the leading prefix, so "../../x" recurses with "../x".
                        string name2 = new Regex("../").Replace(name, string.Empty, 1);
                        // The recursive call keeps the caller's isIgnoreCase.
                        return jo2.GetStringValue(name2, isIgnoreCase);
                    }
                }
            }
            // Names with no direct match and no usable ancestor fall through to the empty result.
            return string.Empty;
        }

        /// <summary>
        /// JObject扩展,获取子孙指定属性的值,单个值形式返回,多值以逗号拼接
        /// </summary>
        /// <param name="jt"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string GetDeepStringValue(this JToken jt, string name)
        {
            // An empty result here covers null, childless tokens and names that IsEmpty rejects.
            if (jt == null || !jt.HasValues || name.IsEmpty()) { return string.Empty; }
            // The name is first evaluated as a JSONPath relative to jt, so paths such as
            // "items[0].code" work directly.
            IEnumerable<JToken> JTokens = jt.SelectTokens(name);
            List<string> lsStr = new List<string>();
            if (JTokens.IsEmpty())
            {
                // With no direct hit, "$.." scans every descendant of jt, so a plain "code" finds
                // that property at any depth.
                JTokens = jt.SelectTokens("$.." + name);
            }
            foreach (JToken chiJT in JTokens)
            {
                string value;
                // A JValue is rendered as text, while a container gives its compact JSON text;
                // values that are blank after trimming are dropped.
                if (chiJT is JValue)
                {
                    value = chiJT.ToString();
                } else
                {
                    value = chiJT.ToString(Newtonsoft.Json.Formatting.None);
                }
                if (value.IsNotEmptyTrim())
                {
                    lsStr.Add(value);
                }
            }
            // Several matches are joined with commas, so values "a" and "b" give "a,b"; no match
            // gives an empty string.
            if (lsStr.IsNotEmpty())
            {
                return lsStr.Join(",");
            }
            return string.Empty;
        }

        /// <summary>
        /// JObject扩展,获取子孙指定属性的值,多值以集合form返回
        /// </summary>
        /// <param name="jt"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static List<string> GetDeepListStringValue(this JToken jt, string name)
        {
            // Uses the same two-step lookup as GetDeepStringValue but keeps the matches apart and
            // always returns a list, empty when nothing matches.
            List<string> lsStr = new List<string>();
            if (jt == null || !jt.HasValues || name.IsEmpty()) { return lsStr; }
            IEnumerable<JToken> JTokens = jt.SelectTokens(name);
            if (JTokens.IsEmpty())
            {
                JTokens = jt.SelectTokens("$.." + name);
            }
            foreach (JToken chiJT in JTokens)
            {
                string value;
                if (chiJT is JValue)
                {
                    value = chiJT.ToString();
                } else
                {
                    value = chiJT.ToString(Newtonsoft.Json.Formatting.None);
                }
                if (value.IsNotEmptyTrim())
                {
                    lsStr.Add(value);
                }
            }
            return lsStr;
        }

        /// <summary>
        /// JObject扩展,获取属性值
        /// </summary>
        /// <param name="jo"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static int GetintValue(this JObject jo, string name, int defaultValue = default, bool isIgnoreCase = true)
        {
            // The lookup text is already trimmed, so " 42 " reaches the parse step as "42".
            string valStr = jo.GetStringValue(name, isIgnoreCase);
            if (valStr.IsEmpty()) { return defaultValue; }
            // Text that IsInt rejects returns the default unchanged; otherwise int.TryParse writes
            // its result into defaultValue, which is then returned.
            if (!valStr.IsInt())
            {
                return defaultValue;
            }
            int.TryParse(valStr, out defaultValue);
            return defaultValue;
        }

        /// <summary>
        /// JObject扩展,获取属性值
        /// </summary>
        /// <param name="jo"></param>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public static decimal GetDecimalValue(this JObject jo, string columnName, decimal defaultValue = default, bool isIgnoreCase = true)
        {
            // decimal.TryParse uses the current culture, so the accepted decimal separator depends
            // on the running thread.
            string valStr = jo.GetStringValue(columnName, isIgnoreCase);
            if (valStr.IsEmpty()) { return defaultValue; }
            // Text that does not parse returns the caller's default.
            return decimal.TryParse(valStr, out decimal value) ? value : defaultValue;
        }
        /// <summary>
        /// JObject扩展,获取属性值
        /// </summary>
        /// <param name="jo"></param>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public static DateTime? GetDateTimeValue(this JObject jo, string columnName, DateTime? defaultValue = default, bool isIgnoreCase = true)
        {
            // A missing, empty or unparsable value returns defaultValue, which is null unless the
            // caller passes one.
            string valStr = jo.GetStringValue(columnName, isIgnoreCase);
            if (valStr.IsEmpty())
            {
                return defaultValue;
            }
            // The DateTime.Now start value is always overwritten by TryParse; parsing follows the
            // current culture.
            DateTime dtTmp = DateTime.Now;
            if (!DateTime.TryParse(valStr, out dtTmp))
            {
                return defaultValue;
            }
            return dtTmp;
        }

        /// <summary>
        /// JObject扩展,获取属性值
        /// </summary>
        /// <param name="jo"></param>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public static bool GetBoolValue(this JObject jo, string columnName, bool defaultValue = false, bool isIgnoreCase = true)
        {
            // An empty lookup result returns the default before any mapping is tried.
            string valStr = jo.GetStringValue(columnName, isIgnoreCase);
            if (valStr.IsEmpty()) { return defaultValue; }
            // The mappings 0/1 and y/Y/n/N are exact and case-sensitive; any other text is left
            // for bool.TryParse, and failed parsing returns the default.
            valStr = valStr == "0" ? "false" : valStr;
            // Example: "Y" becomes "true" and gives true, while "yes" stays as it is, fails
            // bool.TryParse and gives the default.
            valStr = valStr == "1" ? "true" : valStr;
            valStr = valStr == "y" ? "true" : valStr;
            valStr = valStr == "Y" ? "true" : valStr;
            valStr = valStr == "N" ? "false" : valStr;
            valStr = valStr == "n" ? "false" : valStr;
            valStr = valStr.IsEmptyTrim() ? "false" : valStr;
            // bool.TryParse ignores case and surrounding spaces, so "TRUE" and " false " are
            // accepted.
            return bool.TryParse(valStr, out bool value) ? value : defaultValue;
        }

        /// <summary>
        /// JProperty扩展,设置Value值
        /// </summary>
        /// <param name="jp"></param>
        /// <param name="value"></param>
        /// <param name="isConvertYN">是否将Y|N|y|n转换为 true|false</param>
        /// <param name="dataFormat">时间格式转换,格式为 ~/yyyyMMddHHmmss</param>
        public static void SetValue(this JProperty jp, string value, bool isConvertYN = false, string dataFormat = "")
        {
            if (jp == null) { return; }
            // The property's current token type acts as a template: the incoming text is converted
            // to that type by ConvertValueEx, and the property keeps its kind.
            switch (jp.Value.Type)
            {
                case JTokenType.Null:
                    // A Null property has no type to follow, so it takes the raw string and
                    // becomes a String token.
                    jp.Value = value;
                    break;
                case JTokenType.String:
                    jp.Value = new JValue(value.ConvertValueEx(typeof(string), isConvertYN, dataFormat));
                    break;
                case JTokenType.Boolean:
                    // Blank input gives each type's zero: false, 0L, 0f, default DateTime or
                    // default TimeSpan.
                    if (value.IsEmptyTrim())
                    {
                        jp.Value = new JValue(false);
                    }
                    else
                    {
                        jp.Value = new JValue(value.ConvertValueEx(typeof(bool), isConvertYN, dataFormat));
                    }
                    break;
                case JTokenType.Integer:
                    if (value.IsEmptyTrim())
                    {
                        jp.Value = new JValue(0L);
                    }
                    else
                    {
                        jp.Value = new JValue(value.ConvertValueEx(typeof(int), isConvertYN, dataFormat));
                    }
                    break;
                case JTokenType.Float:
                    if (value.IsEmptyTrim())
                    {
                        jp.Value = new JValue(0f);
                    }
                    else
                    {
                        jp.Value = new JValue(value.ConvertValueEx(typeof(float), isConvertYN, dataFormat));
                    }
                    break;
                case JTokenType.Date:
                    if (value.IsEmptyTrim())
                    {
                        jp.Value = new JValue(default(DateTime));
                    }
                    else
                    {
                        jp.Value = new JValue(value.ConvertValueEx(typeof(DateTime), isConvertYN, dataFormat));
                    }
                    break;
                case JTokenType.TimeSpan:
                    if (value.IsEmptyTrim())
                    {
                        jp.Value = new JValue(default(TimeSpan));
                    }
                    else
                    {
                        jp.Value = new JValue(value.ConvertValueEx(typeof(TimeSpan), isConvertYN, dataFormat));
                    }
                    break;
                case JTokenType.Guid:
                    if (value.IsEmptyTrim())
                    {
                        // Blank input for Guid and Uri stores an empty string, so the property's
                        // token type becomes String.
                        jp.Value = new JValue("");
                    }
                    else
                    {
                        jp.Value = new JValue(value.ConvertValueEx(typeof(Guid), isConvertYN, dataFormat));
                    }
                    break;
                case JTokenType.Uri:
                    if (value.IsEmptyTrim())
                    {
                        jp.Value = new JValue("");
                    }
                    else
                    {
                        jp.Value = new JValue(value.ConvertValueEx(typeof(Uri), isConvertYN, dataFormat));
                    }
                    break;
                case JTokenType.Array:
                    // For arrays the value is appended, then blank entries are removed (object
                    // entries are kept); the loop walks backwards so that removing one does not
                    // skip the next.
                    JArray jArray = jp.Value as JArray;
                    // The new entry is converted as a string whatever the existing element types
                    // are.
                    jArray.Add(new JValue(value.ConvertValueEx(typeof(string), isConvertYN, dataFormat)));
                    for (int i = jArray.Count - 1; i >= 0; i--)
                    {
                        JToken jtOther = jArray[i];
                        if (jtOther.ToString().IsEmptyTrim())
                        {
                            jArray.Remove(jtOther);
                        }
                    }
                    break;
                default:
                    // Any other kind, such as an Object value, is replaced wholesale by the raw
                    // string, so its nested content is lost.
                    jp.Value = value;
                    break;
            }
        }

        /// <summary>
        /// JProperty扩展,清理value值
        /// </summary>
        /// <param name="jt"></param>
        public static JToken ClearChildValue(this JToken jt)
        {
            // Walks the tree in place and resets leaf values; a null token is returned unchanged.
            if (jt == null) { return jt; }
            foreach (JToken jToken in jt.Children())
            {
                switch (jToken.Type)
                {
                    // Nested objects are recursed into, so their properties reach the Property
                    // case below.
                    case JTokenType.Object:
                        ClearChildValue(jToken);
                        break;
                    case JTokenType.Array:
                        // Each array element is recursed into; an element that is itself a scalar
                        // has no children, so that call leaves it untouched.
                        foreach (JToken jToken2 in jToken as JArray)
                        {
                            ClearChildValue(jToken2);
                        }
                        break;
                    case JTokenType.Property:
                        JProperty jProperty = jToken as JProperty;
                        if (jProperty.Value.Type == JTokenType.Object || jProperty.Value.Type == JTokenType.Array)
                        {
                            ClearChildValue(jProperty.Value);
                        }
                        else
                        {
                            jProperty.SetDefaultValue();
                        }
                        break;
                    default:
                        // Bare scalars reached here, such as elements of an array passed in
                        // directly, are blanked in place, which also turns their type into String.
                        JValue jv = jToken as JValue;
                        if (jv != null)
                        {
                            jv.Value = string.Empty;
                        }
                        else
                        {
                            jToken.Replace(new JValue(string.Empty));
                        }
                        break;
                }
            }
            // Returns the same instance it modified, so calls can be chained.
            return jt;
        }

        /// <summary>
        ///指定层级深名字的子节点设置   JProperty扩展,设置Value值
        /// </summary>
        /// <param name="jt"></param>
        /// <param name="childName"></param>
        /// <param name="value"></param>
        public static void SetChildValue(this JToken jt, string childName, string value, bool isAllChild = true)
        {
            // With isAllChild the name is deep-scanned from jt; otherwise it is evaluated as a
            // JSONPath relative to jt.
            if (jt == null) { return; }
            // Example: {"a":{"qty":5}} with "qty" and "7" matches the value 5, which takes the
            // branch below that assigns the string directly.
            IEnumerable<JToken> JTokens = jt.SelectTokens(isAllChild ? "$.." + childName : childName);
            if (JTokens.IsEmpty()) { return; }
            foreach (JToken jToken in JTokens)
            {
                // JSONPath results are normally values or containers, so this JProperty branch
                // runs only when a property itself is matched; SetValue then gets default
                // conversion options.
                if (jToken is JProperty jProperty)
                {
                    if (jProperty.Value != null)
                    {
                        jProperty.SetValue(value);
                    }
                }
                else if (jToken is JValue jvTmp)
                {
                    // A matched scalar takes the raw string with no type conversion, so the number
                    // 5 becomes the string "7".
                    jvTmp.Value = value;
                }
                else if (jToken is JArray jaTmp)
                {
                    // A matched array gets the string appended rather than replaced.
                    jaTmp.Add(value);
                }
                else if (jToken.Parent is JProperty parJP)
                {
                    // An object match is handed to its owning property, whose SetValue replaces
                    // the whole object with the string.
                    parJP.SetValue(value);
                }
            }
        }

        /// <summary>
        ///所有属性节点值为null的设置为string.empty
        /// </summary>
        /// <param name="jt"></param>
        public static void SetStringEmptyWhenNull(this JToken jt)
        {
            // Recurses through all children; only property values are rewritten, so null array
            // elements stay null.
            if (jt == null) { return; }
            foreach (JToken jToken in jt.Children())
            {
                // A null-valued property becomes an empty string; any other property is descended
                // through its value.
                if (jToken is JProperty jProperty)
                {
                    if (jProperty != null && jProperty.Value.Type == JTokenType.Null)
                    {
                        jProperty.Value = string.Empty;
                    }
                    else
                    {
                        SetStringEmptyWhenNull(jProperty.Value);
                    }
                }
                else
                {
                    // Non-property children, such as array elements or objects inside arrays, are
                    // walked for their nested properties.
                    SetStringEmptyWhenNull(jToken);
                }
            }
        }

        /// <summary>
        /// JProperty扩展,根据数据类型设置Json的默认值格式,得到基础数据格式
        /// </summary>
        /// <param name="jp"></param>
        public static void SetDefaultValue(this JProperty jp)
        {
            // Typed scalar values are reset to their type's zero and the method returns at once.
            JTokenType jr = jp.Value == null ? jp.Type : jp.Value.Type;
            switch (jr)
            {
                case JTokenType.Boolean:
                    jp.Value = false;
                    return;
                case JTokenType.Integer:
                    jp.Value = 0;
                    return;
                case JTokenType.Float:
                    jp.Value = 0f;
                    return;
                case JTokenType.Date:
                    jp.Value = default(DateTime);
                    return;
                case JTokenType.TimeSpan:
                    jp.Value = default(TimeSpan);
                    return;
            }
            // For strings and other kinds the current text decides the default: placeholder
            // markers first, then the fixed names, then numeric and date parsing.
            string val = jp.Value.ToString();
            // Sample placeholder texts, such as a value containing "sample string", are blanked;
            // the date and quantity markers apply only when the property name also contains "date"
            // or "qty", ignoring case.
            if (val.Contains("字符串类型") || val.Contains("sample string"))
            {
                jp.Value = string.Empty;
            }
            else if (val.Contains("浮点类型"))
            {
                jp.Value = decimal.Zero;
            }
            else if (val.Contains("日期") && jp.Name.Contains("date", StringComparison.OrdinalIgnoreCase))
            {
                jp.Value = default(DateTime);
            }
            else if (val.Contains("数量") && jp.Name.Contains("qty", StringComparison.OrdinalIgnoreCase))
            {
                jp.Value = default(decimal);
            }
            else if (jp.Name.CompareEx("token", true) || jp.Name.CompareEx("transactionId", true) ||
                         jp.Name.CompareEx("lg", true) || jp.Name.CompareEx("tk", true) || jp.Name.CompareEx("ct", true))
            {
                // Properties whose names CompareEx matches against token, transactionId, lg, tk or
                // ct are blanked before any parse test.
                jp.Value = string.Empty;
            }
            else if (int.TryParse(val, out _))
            {
                // Integer parsing comes before decimal, so "12" gives 0 and "3.5" gives decimal
                // zero.
                jp.Value = 0;
            }
            else if (decimal.TryParse(val, out _))
            {
                jp.Value = decimal.Zero;
            }
            else if (DateTime.TryParse(val, out _))
            {
                jp.Value = default(DateTime);
            }
            else if (jp.Value.ToString().IsEmptyTrim())
            {
                // Blank text is left as it is; anything still unmatched becomes an empty string.
                return;
            }
            else
            {
                jp.Value = string.Empty;
            }
        }

        /// <summary>
        /// JToken扩展,获取父节点JO
        /// </summary>
        /// <param name="jt"></param>
        /// <returns></returns>
        public static JToken GetParentJObjectEx(this JToken jt)
        {
            // Returns the nearest container-like token: an array yields its first element, a
            // property or object yields itself.
            if (jt == null) { return null; }
            if (jt is JArray jr)
            {
                return jr[0];
            }
            else if (jt is JProperty jp)
            {
                return jp;
            }
            else if (jt is JObject jo)
            {
                return jo;
            }
            // A scalar climbs to its parent, so the value 1 in {"a":1} returns property "a" rather
            // than the object.
            if (jt.Parent != null)
            {
                return jt.Parent.GetParentJObjectEx();
            }
            // Reached only for a parentless scalar, whose Root is the scalar itself.
            return jt.Root;
        }

        /// <summary>
        /// JToken扩展,获取父节点JProperty
        /// </summary>
        /// <param name="jt"></param>
        /// <returns></returns>
        public static JProperty GetParentJPropertyEx(this JToken jt)
        {
            // Climbs from any token until a JProperty is found; a chain with no property up to the
            // root returns null.
            if (jt == null) { return null; }
            if (jt is JProperty jp)
            {
                return jp;
            }
            if (jt.Parent != null)
            {
                return jt.Parent.GetParentJPropertyEx();
            }
            return null;
        }

        /// <summary>
        /// JToken扩展,增强JToken.SelectToken,允许，当前对象匹配上,父节点匹配上
        /// </summary>
        /// <param name="jt"></param>
        /// <param name="childName"></param>
        /// <returns></returns>
        public static JToken SelectTokenEx(this JToken jt, string childName)
        {
            // A blank name returns jt itself.
            if (jt == null) { return null; }
            if (childName.IsEmptyTrim())
            {
                return jt;
            }
            // SelectToken raises a JsonException when a path matches more than one token, both
            // here and in the final deep scan.
            JToken jtTmp = jt.SelectToken(childName);
            if (jtTmp != null) { return jtTmp; }
            // A token with no children cannot hold the name, so the search stops with null.
            if (!jt.HasValues) { return null; }
            // Otherwise the search climbs. Example: {"a":1,"b":{"c":2}} from b's object with "a"
            // misses, climbs to property b, then to the root, where "a" gives 1.
            if (jt is JProperty jp)
            {
                switch (jp.Value.Type)
                {
                    case JTokenType.Object:
                    case JTokenType.Array:
                        if (jtTmp != null)
                        {
                            return jtTmp.SelectTokenEx(childName);
                        }
                        // A container-valued property climbs to its owning object; with no parent
                        // it breaks to the deep scan below.
                        if (jp.Parent != null)
                        {
                            return jp.Parent.SelectTokenEx(childName);
                        }

                        break;
                    default:
                        // A scalar-valued property also climbs to its owning object.
                        return jp.Parent.SelectTokenEx(childName);
                }
            }
            else if (jt is JArray ja && ja.Parent != null)
            {
                return ja.Parent.SelectTokenEx(childName);
            }
            else if (jt is JObject jo && jo.Parent != null)
            {
                return jo.Parent.SelectTokenEx(childName);
            }
            // At the top of the climb, "$.." scans all descendants of the token reached.
            return jt.SelectToken("$.." + childName);
        }

        /// <summary>
        /// JToken扩展,增强JToken.SelectToken,允许，当前对象匹配上,父节点匹配上
        /// </summary>
        /// <param name="jt"></param>
        /// <param name="childName"></param>
        /// <returns></returns>
        public static IEnumerable<JToken> SelectTokensEx(this JToken jt, string childName)
        {
            // A null token returns null rather than an empty sequence.
            if (jt == null) { return null; }
            if (childName.IsEmptyTrim())
            {
                // A JToken enumerates as its children, so a blank name yields the children of jt
                // rather than jt itself.
                return jt;
            }
            // The relative path is tried first at each level of the climb.
            IEnumerable<JToken> lsToken = jt.SelectTokens(childName);
            if (lsToken.IsNotEmpty()) { return lsToken; }
            // Only the root is deep-scanned, so a name under a sibling branch is found only after
            // the climb reaches the top.
            if (jt == jt.Root)
            {
                return jt.SelectTokens("$.." + childName);
            }
            if (jt.Parent != null)
            {
                return jt.Parent.SelectTokensEx(childName);
            }
            return null;
        }

        /// <summary>
        /// XML转json
        /// String类型的扩展方法
        /// </summary>
        /// <param name="str"></param>
        /// <param name="nodename">指定某个节点下，转出的Json，再调用SelectToken，用于去除XML模板，方便参数匹配</param>
        /// <returns></returns>

        public static string XML2Json(this string str, string nodename = "")
        {
            // LoadXml throws for malformed XML.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(str);
            // A non-blank nodename is an XPath evaluated against the document, and only that node
            // is serialised, so its own element name becomes the root JSON key.
            return JsonConvert.SerializeXmlNode(nodename.IsEmptyTrim() ? doc : doc.SelectSingleNode(nodename));
        }

        /// <summary>
        /// json转XML
        /// String类型的扩展方法
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string Json2XML(this string str)
        {
            // The JSON is wrapped in a Response root element so that several top-level properties
            // still form one XML document.
            XmlDocument doc = JsonConvert.DeserializeXmlNode(str, "Response");
            if (doc == null) { return string.Empty; }
            // Example: {"Status":1,"Result":{"token":"x","data":2}} ends as
            // <Response><Result><data>2</data></Result></Response> once these nodes are removed.
            string[] xpats = new string[]
            {
                "Response/Status",
                "Response/Result/token",
                "Response/Result/domain",
                "Response/Result/transactionId",
                "Response/Result/RequestId",
                "Response/Result/resultCode",
                "Response/Result/ttid","Response/Result/Id", "Response/Result/msg"
            };
            ClearXmlNode(doc, xpats);
            return doc.OuterXml;
        }
        /// <summary>
        /// Removes every node that each XPath selects, from its parent or, when parentless, from
        /// the document.
        /// </summary>
        private static void ClearXmlNode(XmlDocument xmlDoc, params string[] xpaths)
        {
            foreach (string xpath in xpaths)
            {
                // XPaths that select nothing are skipped.
                List<XmlNode> ls = xmlDoc.SelectNodesEx(xpath);
                if (ls.IsEmpty()) { continue; }
                foreach (XmlNode xn in ls)
                {
                    if (xn != null)
                    {
                        if (xn.ParentNode != null)
                        {
                            xn.ParentNode.RemoveChild(xn);
                        }
                        else
                        {
                            xmlDoc.RemoveChild(xn);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 对象序列化 JsonConvert.SerializeObject
        /// </summary>
        /// <param name="t">对象</param>
        /// <returns></returns>
        public static string SerializeObjectEx<T>(this T t) where T : class
        {
            // Dates are converted to local time and written as "yyyy-MM-dd HH:mm:ss" with no
            // offset or fractions, reference loops are skipped instead of throwing, and null
            // members are left out.
            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                DateTimeZoneHandling = DateTimeZoneHandling.Local,
                DateFormatString = "yyyy-MM-dd HH:mm:ss",
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                NullValueHandling = NullValueHandling.Ignore
            };
            return JsonConvert.SerializeObject(t, settings);
        }

        /// <summary>
        /// 按参数名码排序对象，得到有序Json字符串
        /// </summary>
        /// <param name="obj">对象</param>
        /// <returns></returns>
        public static string GetSortStrJson(object obj)
        {
            // Null members are dropped in the first serialisation, so they never reach the sort.
            JsonSerializerSettings settings = new JsonSerializerSettings();
            settings.NullValueHandling = NullValueHandling.Ignore;
            // The first serialisation must yield a JSON object, since JObject.Parse throws on an
            // array or scalar. Example: {b:1,a:{d:2,c:3}} comes back compact as
            // {"a":{"c":3,"d":2},"b":1}.
            return JsonConvert.SerializeObject(KeySort(JObject.Parse(JsonConvert.SerializeObject(obj, Newtonsoft.Json.Formatting.None, settings))));
        }

        /// <summary>
        /// 递归排序
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        private static SortedDictionary<string, object> KeySort(JObject obj)
        {
            //需要有序排列
            SortedDictionary<string, object> dict = new SortedDictionary<string, object>();
            // Keys are ordered by SortedDictionary's default string comparer, applied at every
            // nested object level.
            foreach (KeyValuePair<string, JToken> item in obj)
            {
                // Scalars are stored as tokens and serialise back as their plain values.
                if (item.Value is JValue)
                {
                    dict.Add(item.Key, item.Value);
                }
                else if (item.Value is JObject)
                {
                    // Nested objects are sorted recursively.
                    dict.Add(item.Key, KeySort(item.Value as JObject));
                }
                else if (item.Value is JArray)
                {
                    // Arrays keep their element order; arrays nested inside arrays are kept as
                    // they are.
                    object[] v = new object[item.Value.Count()];
                    for (int i = 0; i < item.Value.Count(); i++)
                    {
                        // Object elements are sorted; other elements, such as numbers or strings,
                        // are kept as they are.
                        v[i] = item.Value[i] is JObject jo ? KeySort(jo) : item.Value[i];
                    }
                    // Other token kinds match none of the three branches and are left out of the
                    // result.
                    dict.Add(item.Key, v);
                }
            }
            return dict;
        }
    }
}
