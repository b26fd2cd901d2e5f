/*
 * Provides platform checks and reflection helpers for loading types from assemblies by name and
 * creating instances of them. GetType resolves an assembly by name or file path and then finds the
 * class, returning null on any failure. CreateInstance builds an object from that type and returns
 * default when the type is missing or not assignable to T.
 */
using ZALRAZO.Extensions;
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Policy;

namespace ZALRAZO.Common
{

    /// <summary>
    /// .net core的平台相关类
    /// </summary>
    public class RuntimeHelper
    {
        /// <summary>
        /// 判断当前是否为Windows平台
        /// </summary>
        public static bool IsWindowRunTime()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        }
        public static bool IsLinuxRunTime()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
        }


        public static T CreateInstance<T>(string dllName, string strNameSpaceAndClassName)
        {
            Type type = GetType(dllName, strNameSpaceAndClassName);
            if (type == null) return default;
            // nonPublic is false, so the type needs a public parameterless constructor. If it has
            // none, Activator throws, and CreateInstance does not catch it.
            object obj = Activator.CreateInstance(type, false);
            // Returns default, not an exception, when the created object cannot be cast to T.
            if (obj is T instance)
            {
                return instance;
            }
            return default;
        }

        public static T CreateInstance<T>(Type type)
        {
            if (type == null) return default;
            object obj = Activator.CreateInstance(type, false);
            if (obj is T instance)
            {
                return instance;
            }
            return default;
        }


        /// <summary>
        /// 动态加载dll类型
        /// 如果传递的dllName不带.dll结尾自动加.dll
        /// 如果传递的dllName文件没找到,并且不明确指定到某个目录,则查询当前程序目录
        /// </summary>
        /// <param name="dllName"></param>
        /// <param name="strNameSpaceAndClassName"></param>
        /// <returns></returns>
        public static Type GetType(string dllName, string strNameSpaceAndClassName)
        {
            try
            {
                if (string.IsNullOrEmpty(dllName) || string.IsNullOrEmpty(strNameSpaceAndClassName)) return null;

                Assembly assembly = null;
                try
                {
                    // First tries to load by assembly name. A load failure is swallowed so the
                    // file-path fallback can run.
                    assembly = Assembly.Load(new AssemblyName(dllName));
                }
                catch
                {
                    assembly = null;
                }

                if (assembly == null)
                {
                    // For example "Jobs" becomes "Jobs.dll". It is checked relative to the current
                    // directory first, then under the application base directory.
                    if (!dllName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                        dllName += ".dll";
                    if (!System.IO.File.Exists(dllName))
                        dllName = FileHelper.CombineRuntimePath(AppDomain.CurrentDomain.BaseDirectory, dllName);
                    if (!System.IO.File.Exists(dllName))
                        return null;
                    assembly = Assembly.LoadFrom(dllName);
                }
                if (assembly == null)
                    return null;
                // The first lookup ignores case (the third argument is true).
                Type tType = assembly.GetType(strNameSpaceAndClassName, false, true);
                if (tType == null)
                {
                    // Falls back to prefixing the module name without ".dll". For example
                    // "Foo.Bar.dll" and "Jobs.X" give "Foo.Bar.Jobs.X". This second lookup is
                    // case-sensitive.
                    strNameSpaceAndClassName = assembly.ManifestModule.Name.Replace(".dll", "", StringComparison.OrdinalIgnoreCase) + "." + strNameSpaceAndClassName;
                    tType = assembly.GetType(strNameSpaceAndClassName);
                }
                return tType;
            }
            catch
            {
                // Any exception during loading or lookup becomes null, so callers only ever see
                // null for a failure.
                return null;
            }
        }

        /// <summary>
        ///判断对象是否存在 指定的属性,此方法将会为data创建运行时
        /// </summary>
        /// <param name="data"></param>
        /// <param name="propertyname"></param>
        /// <returns></returns>
        public static bool IsPropertyExist(object data, string propertyname)
        {
            // An ExpandoObject's members are its dictionary keys, so they are looked up there
            // rather than by reflection.
            if (data is System.Dynamic.ExpandoObject)
                return ((System.Collections.Generic.IDictionary<String, object>)data).ContainsKey(propertyname);

            // Only public instance properties are found, with case-sensitive names. A null data
            // throws NullReferenceException here.
            return data.GetType().GetProperty(propertyname) != null;
        }
    }
}
