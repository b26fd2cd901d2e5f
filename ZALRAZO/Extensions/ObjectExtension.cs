using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ZALRAZO.Extensions
{
    /// <summary>
    /// Deep-copy helpers plus conversion of any object to an XML string through its JSON form.
    /// </summary>
    public static class ObjectExtension
    {
        /// <summary>
        /// Copies arrays and generic lists and dictionaries by element, ICloneable types through
        /// Clone, and anything else field by field via reflection. A null input gives null. The
        /// type needs a public parameterless constructor, and a cycle between objects never ends.
        /// </summary>
        public static T DeepCopy<T>(this T en) where T : class
        {
            if (en == null)
                return null;
            // 克隆自己
            var type = en.GetType();
            // 1. 如果是值类型，直接返回.
            if (type.IsValueType)
                return en;
            // 2. 如果是数组类型，那么要对于是泛型数组
            if (type.IsArray)
                return DeepCopyGenericType(en);
            // 3. 如果是泛型集合(IList/IDictionary),其他泛型类型按下面的反射复制
            if (type.IsGenericType && (en is IList || en is IDictionary))
                return DeepCopyGenericType(en);
            // 4. 如果实现了ICloneable接口
            if (en is ICloneable)
                return (en as ICloneable).Clone() as T;
            // 最后通过反射的方法
            var newEn = Activator.CreateInstance(type);
            // 复制所有字段
            var bindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            // DeclaredOnly gives the members declared on one type, so the runtime type and each of
            // its base types are read in turn, and inherited (also private) fields are copied too.
            var members = new List<MemberInfo>();
            for (var t = type; t != null; t = t.BaseType)
                members.AddRange(t.GetMembers(bindingFlags).Where(mt => mt.MemberType == MemberTypes.Field || mt.MemberType == MemberTypes.Property));
            foreach (var mi in members)
            {
                if (mi.MemberType == MemberTypes.Field)
                {
                    var fieldInfo = (FieldInfo)mi;
                    var value = fieldInfo.GetValue(en);
                    // Each field value is copied recursively, so nested reference objects are
                    // duplicated instead of shared.
                    fieldInfo.SetValue(newEn, DeepCopy(value));
                }
                else if (mi.MemberType == MemberTypes.Property)
                {
                    var propInfo = (PropertyInfo)mi;
                    // Properties without a public setter are skipped. Their state is still copied
                    // when it lives in a backing field, because fields are handled separately.
                    if (propInfo.GetSetMethod(false) != null)
                    {
                        var value = propInfo.GetValue(en, null);
                        propInfo.SetValue(newEn, DeepCopy(value), null);
                    }
                }
            }
            return newEn as T;
        }

        /// <summary>
        /// 对泛型数据 ，数组和IList ,IDictionary 做深拷贝
        /// </summary>
        /// <param name="srcGeneric"></param>
        /// <returns></returns>
        private static T DeepCopyGenericType<T>(T srcGeneric) where T : class
        {
            // Any failure during the copy, such as a type without a parameterless constructor,
            // gives null instead of an exception.
            try
            {
                // 这里支持所有的数组，集合，字典等对象
                // 检查对象是不是数组
                var srcGenericAsArray = srcGeneric as Array;
                if (srcGenericAsArray != null)
                {
                    // An empty array gives an empty array of the same type.
                    if (srcGenericAsArray.Length <= 0)
                        return srcGenericAsArray.Clone() as T;
                    // 如果是数组
                    var newGenericArray = Array.CreateInstance(srcGenericAsArray.GetType().GetElementType(), srcGenericAsArray.Length);
                    for (int i = 0; i < srcGenericAsArray.Length; i++)
                    {
                        var newItem = DeepCopy(srcGenericAsArray.GetValue(i));
                        newGenericArray.SetValue(newItem, i);
                    }
                    return newGenericArray as T;
                }

                // 如果是List，IList，ICollection
                var srcGenericAsIList = srcGeneric as IList;
                if (srcGenericAsIList != null)
                {
                    // Empty lists give a new empty list of the same type, and the same applies to
                    // dictionaries below.
                    if (srcGenericAsIList.Count <= 0)
                        return Activator.CreateInstance(srcGenericAsIList.GetType()) as T;
                    // The new list is created from the runtime type, so a list type without a
                    // parameterless constructor falls to the catch and gives null.
                    var newGenericInstance = Activator.CreateInstance(srcGenericAsIList.GetType()) as IList;
                    if (newGenericInstance != null)
                    {
                        foreach (var item in srcGenericAsIList)
                            newGenericInstance.Add(DeepCopy(item));
                        return newGenericInstance as T;
                    }
                }

                // 如果是Dictionary
                var srcGenericAsIDictionary = srcGeneric as IDictionary;
                if (srcGenericAsIDictionary != null)
                {
                    if (srcGenericAsIDictionary.Count <= 0)
                        return Activator.CreateInstance(srcGenericAsIDictionary.GetType()) as T;
                    var newGenericInstance = Activator.CreateInstance(srcGenericAsIDictionary.GetType()) as IDictionary;
                    if (newGenericInstance != null)
                    {
                        // Only the container is new. The new dictionary refers to the same key and
                        // value objects as the source.
                        foreach (var key in srcGenericAsIDictionary.Keys)
                            // 键和值都不做深拷贝
                            newGenericInstance[key] = srcGenericAsIDictionary[key];
                        return newGenericInstance as T;
                    }
                }
                // DeepCopy sends only arrays, lists and dictionaries here, so this is not reached
                // from it.
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 转换为xml字符串
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public static string ToXmlStrEx<T>(this T t) where T : class
        {
            // An object whose JSON form is empty or blank gives an empty string instead of XML.
            var str_json = t.SerializeObjectEx();
            if (str_json.IsEmptyTrim())
                return string.Empty;
            return JsonExtension.Json2XML(str_json);
        }
    }
}
