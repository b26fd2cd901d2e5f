/*
 * Wraps the static RedisHelper client with JSON reads and writes, cache-aside shells, batch get
 * and set, and a distributed lock. The typed getters call the string getters and turn a missing or
 * empty value into default(T). The setters serialize with Json.NET before storing, so anything
 * written with Set reads back through Get<T>. LockDistributed takes a Redis lock scoped by the
 * logger's TTID and retries when another holder has it. It always releases a lock it obtained,
 * whether the supplied delegate returns or throws.
 */
using CSRedis;
using ZALRAZO.Extensions;
using ZALRAZO.Models;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace ZALRAZO.Common
{
    /// <summary>
    /// Redis的静态助手类
    /// </summary>
    public static class RedisCacheHelper
    {

        public static string Get(string key)
        {
            // Checks Exists before reading, so a missing key gives null. This costs two round
            // trips per call.
            if (RedisHelper.Exists(key))
            {
                return RedisHelper.Get(key);
            }
            return null;
        }

        /// <summary>
        /// 异步取值
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static async Task<string> GetAsync(string key)
        {
            if (await RedisHelper.ExistsAsync(key))
            {
                return await RedisHelper.GetAsync(key);
            }
            return null;
        }

        /// <summary>
        /// 取值
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <returns></returns>
        public static T Get<T>(string key)
        {
            // Goes through the string Get, so a missing key and a stored empty string both give
            // default(T). Malformed JSON makes DeserializeObject throw, and the exception reaches
            // the caller.
            var redisContent = Get(key);
            if (!string.IsNullOrEmpty(redisContent))
            {
                return JsonConvert.DeserializeObject<T>(redisContent);
            }
            return default;
        }

        /// <summary>
        /// 异步取值
        /// </summary>
        public static async Task<T> GetAsync<T>(string key)
        {
            // Same rule as Get<T>: null or empty content gives default(T), for example 0 when T is
            // int.
            var redisContent = await GetAsync(key);
            if (!string.IsNullOrEmpty(redisContent))
            {
                return JsonConvert.DeserializeObject<T>(redisContent);
            }
            return default;
        }

        /// <summary>
        /// 存储缓存
        /// </summary>
        /// <param name="key"></param>
        /// <param name="data"></param>
        /// <param name="expiredSeconds"></param>
        public static void Set<T>(string key, T data, int expiredSeconds = -1)
        {
            // The value is stored as its JSON text, so a plain string is saved with quotes.
            // Reading it back with the untyped Get returns those quotes, while Get<T> strips them.
            // expiredSeconds is passed to RedisHelper.Set unchanged.
            RedisHelper.Set(key, JsonConvert.SerializeObject(data), expiredSeconds);
        }

        /// <summary>
        /// 异步设置
        /// </summary>
        public static async Task<bool> SetAsync<T>(string key, T data, int expiredSeconds = -1)
        {
            return await RedisHelper.SetAsync(key, JsonConvert.SerializeObject(data), expiredSeconds);
        }

        /// <summary>
        /// 缓存壳
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key">键</param>
        /// <param name="expiredSeconds">缓存时间，单位为秒，如果小于等于0，则为永久</param>
        /// <param name="funcGetData">获取数据的方式</param>
        /// <returns></returns>
        public static T CacheShell<T>(string key, Func<T> funcGetData, int expiredSeconds = -1)
        {

            // RedisHelper.CacheShell takes the expiry before the delegate, so the arguments are
            // reordered here. funcGetData is only called when the key has no cached value.
            return RedisHelper.CacheShell(key, expiredSeconds, funcGetData);
        }


        /// <summary>
        /// 缓存壳
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key">键</param>
        /// <param name="expiredSeconds">缓存时间，单位为秒，如果小于等于0，则为永久</param>
        /// <param name="funcGetData">获取数据的方式</param>
        /// <returns></returns>
        public static async Task<T> CacheShellAsync<T>(string key, Func<Task<T>> funcGetData, int expiredSeconds = -1)
        {
            // Async form of CacheShell: funcGetData is awaited only when the key is not cached.
            return await RedisHelper.CacheShellAsync(key, expiredSeconds, funcGetData);
        }

        /// <summary>
        /// 批量设置
        /// </summary>
        public static bool Mset<T>(params (string key, T value)[] list)
        {
            // Flattens the tuples into the alternating key, value array that MSet expects. For
            // example ("a",1),("b",2) becomes ["a",1,"b",2]. Unlike Set, this method does not call
            // JsonConvert itself.
            return RedisHelper.MSet(list.SelectMany(kv => new object[] { kv.key, kv.value }).ToArray());
        }
        public static async Task<bool> MsetAsync<T>(params (string key, T value)[] list)
        {
            // Builds the same alternating key, value array as Mset before the async call.
            return await RedisHelper.MSetAsync(list.SelectMany(kv => new object[] { kv.key, kv.value }).ToArray());
        }


        /// <summary>
        /// 多个key读取
        /// </summary>
        /// <param name="keys"></param>
        /// <returns></returns>
        public static string[] MGet(params string[] keys)
        {
            return RedisHelper.MGet(keys);
        }


        /// <summary>
        /// 多个key读取[对json序列化结果返回的结果处理]
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="keys"></param>
        /// <returns></returns>
        public static T[] MGet<T>(params string[] keys)
        {
            // Deserialization is left to RedisHelper.MGet<T>, not to JsonConvert as in Get<T>. The
            // result array follows the order of keys.
            return RedisHelper.MGet<T>(keys);
        }
        /// <summary>
        /// 多个key读取[对json序列化结果返回的结果处理]
        /// </summary>
        /// <param name="keys"></param>
        /// <returns></returns>
        public static async Task<string[]> MGetAsync(params string[] keys)
        {
            return await RedisHelper.MGetAsync(keys);
        }

        /// <summary>
        /// 多个key读取[对json序列化结果返回的结果处理]
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="keys"></param>
        /// <returns></returns>
        public static async Task<T[]> MGetAsync<T>(params string[] keys)
        {
            return await RedisHelper.MGetAsync<T>(keys);
        }



        /// <summary>
        /// 分布式锁
        /// </summary>
        /// <param name="key">要加锁的key</param>
        /// <param name="timeoutSeconds">超时时间单位秒;为了防止一个执行时间非常长的方法一直占有锁,不允许timeout=0,设置一个大一点的值即可</param>
        /// <param name="logger">日志接口</param>
        /// <param name="func">要做的事情的方法委托</param>
        /// <param name="retryCount">重试次数</param>
        /// <param name="autoDelay">默认true自动续租；false不续租，需要配合retryCount设置重试次数确保锁能被释放</param>
        /// <param name="memberName">调用方法名</param>
        /// <returns></returns>
        public static ApiResultDto<T> LockDistributed<T>(string key, int timeoutSeconds, LoggerEx logger, Func<ApiResultDto<T>> func, bool autoDelay = true, int retryCount = 10, [CallerMemberName] string memberName = "")
        {
            // Declared outside the try so the finally block can see whether this call actually
            // obtained the lock.
            CSRedisClientLock lockConn = null;
            try
            {

                // Rejects an empty key or a non-positive timeout before any Redis call. The
                // exception goes to the caller.
                if (key.IsEmptyTrim() || timeoutSeconds <= 0) throw new Exception("分布式锁,参数错误!");

                // The Redis key includes logger.TTID. Calls with the same key but different TTIDs
                // therefore do not block each other.
                lockConn = RedisHelper.Lock($"Lock:ZALRAZO:{logger.TTID}:{key}", timeoutSeconds, autoDelay);

                if (lockConn == null)
                {
                    // retryCount counts total attempts. With the default 10 there are up to 10
                    // tries about 30 ms apart. With 1 or less, the first failed attempt throws.
                    if (retryCount <= 1) throw new Exception($"锁:{key}获取分布式锁失败,可能的原因是:上一个任务正在执行还未结束,请耐心等待,如果连续很多次出现,请联系管理员!");
                    logger.Error($"锁:{key}没有获取到分布式锁,剩余重试次数{retryCount - 1},继续重试!");
                    System.Threading.Thread.Sleep(30);
                    // Retries by recursion. The finally of this frame does nothing because
                    // lockConn is still null, and the nested call releases its own lock.
                    return LockDistributed(key, timeoutSeconds, logger, func, autoDelay, retryCount - 1);
                }

                logger.Info($"锁:{key}获取到了分布式锁,开始执行逻辑!");
                // func runs inside the try, so the lock is released even if func throws. Its
                // exception still reaches the caller.
                return func();
            }
            finally
            {
                if (lockConn != null)
                {
                    lockConn.Unlock();
                    logger.Info($"锁:{key}释放分布式锁!");
                }
            }
        }


    }
}
