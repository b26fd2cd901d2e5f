/*
 * General helpers for sequences, collections and dictionaries. They treat a null sequence the same
 * as an empty one, and several of them build on IsEmpty. They cover chained adding and visiting of
 * elements, joining elements into text (including a quoted SQL IN list), dictionary lookups that
 * fall back to a default value, and cutting a sequence into fixed-size chunks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZALRAZO.Extensions
{
    /// <summary>
    /// CollectionExtension
    /// </summary>
    public static class CollectionExtension
    {
        /// <summary>
        /// IEnumerable 为空
        /// </summary>
        public static bool IsEmpty<T>(this IEnumerable<T> list)
        {
            // Any() stops after the first element, so a lazy sequence is only partly enumerated
            // here.
            return list == null || !list.Any();
        }

        /// <summary>
        /// IEnumerable 不为空
        /// </summary>
        public static bool IsNotEmpty<T>(this IEnumerable<T> list)
        {
            return !IsEmpty(list);
        }

        /// <summary>
        /// AddRange
        /// </summary>
        public static ICollection<T> AddRange<T>(this ICollection<T> list, IEnumerable<T> items)
        {
            // The target collection itself is returned, so calls can be chained.
            foreach (var t in items)
                list.Add(t);
            return list;
        }

        /// <summary>Processes each element in a sequence and invoke the action.</summary>
        /// <remarks>Enumerates the <paramref name="source" />.</remarks>
        public static IEnumerable<T> Each<T>(this IEnumerable<T> source, Action<T> action)
        {
            // A null source does nothing and is returned as null. Otherwise the action runs
            // eagerly, once per element.
            if (source != null)
            {
                foreach (var obj in source)
                    action(obj);
            }

            return source;
        }

        /// <summary>
        /// sql条件格式【'a','b','c'】
        /// </summary>
        public static string ToSqlStrIn(this IEnumerable<string> list)
        {
            // Single quotes are doubled and each item is wrapped. For example, a and b'c give
            // 'a','b''c'. A null or empty list gives '' and a null item gives an empty pair of
            // quotes, because Join returns an empty string for them.
            return $"'{list?.Select(s => s?.Replace("'", "''")).Join("','")}'";
        }

        /// <summary>
        /// 数据转换
        /// </summary>
        public static string Join<T>(this IEnumerable<T> source, string separator)
        {
            if (IsEmpty(source))
            {
                return string.Empty;
            }

            // string.Join calls ToString on each element and writes null elements as nothing.
            return string.Join(separator, source);
        }

        /// <summary>
        /// GetValue
        /// </summary>
        /// <param name="dictionary"></param>
        /// <param name="key"></param>
        /// <param name="t"></param>
        /// <returns></returns>
        public static TValue GetValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue t = default(TValue))
        {
            TValue result = default(TValue);
            // A null dictionary or null key returns the fallback t rather than throwing. A missing
            // key also returns t.
            if (dictionary == null || key == null)
            {
                return t;
            }

            if (!dictionary.TryGetValue(key, out result))
            {
                result = t;
            }

            return result;
        }

        /// <summary>
        /// GetFirstOrDefaultValue
        /// </summary>
        /// <param name="dictionary"></param>
        /// <param name="key"></param>
        /// <param name="t"></param>
        /// <returns></returns>
        public static TValue GetFirstOrDefaultValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key,
            TValue t = default(TValue))
        {
            // An empty dictionary also returns t here, before any lookup happens.
            if (IsEmpty(dictionary) || key == null || !dictionary.ContainsKey(key))
            {
                return t;
            }

            if (dictionary.TryGetValue(key, out var result))
            {
                return result;
            }

            return t;
        }

        /// <summary>
        /// 字典转字符串
        /// </summary>
        /// <param name="dic"></param>
        /// <returns></returns>
        public static string ToStringEx(this IDictionary<string, string> dic)
        {
            if (IsEmpty(dic))
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            // Each pair is written as key:value followed by a space. For example, a=1 and b=2 give
            // "a:1 b:2 " with a trailing space.
            dic.Each(kv => { sb.Append(kv.Key + ":" + kv.Value + " "); });
            return sb.ToString();
        }

        /// <summary>
        /// list拆分成多个list
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="list"></param>
        /// <param name="perCount"></param>
        /// <returns></returns>
        public static IEnumerable<IEnumerable<T>> Split<T>(this IEnumerable<T> list, int perCount = 1000)
        {
            if (list.IsEmpty())
            {
                // An empty or null input comes back as one chunk holding that same input.
                return new List<IEnumerable<T>> { list };
            }

            var count = list.Count();
            if (count < perCount)
            {
                return new List<IEnumerable<T>> { list };
            }

            // For 2500 items and perCount 1000, the integer division gives 2 and the remainder of
            // 500 bumps it to 3 chunks of 1000, 1000 and 500. With exactly 1000 items there is a
            // single chunk.
            var sumNum = Convert.ToInt32(count / perCount);
            if (count % perCount != 0)
            {
                sumNum++;
            }

            var result = new List<IEnumerable<T>>();
            for (int i = 0; i < sumNum; i++)
            {
                // Each chunk is a lazy Skip/Take over the source. It re-reads the source every
                // time it is enumerated, so it sees any later changes to the source.
                var temp = list.Skip(i * perCount).Take(perCount);
                result.Add(temp);
            }

            return result;
        }
    }
}
