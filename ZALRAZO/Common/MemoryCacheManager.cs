using Microsoft.Extensions.Caching.Memory;
using System;

namespace ZALRAZO.Common
{
    public class MemoryCacheManager
    {
        private static MemoryCache _Cache;
        private static readonly object _LockObj = new object();
        public static MemoryCache Cacher
        {
            get
            {
                // The cache is built under a lock, so concurrent first reads all get the same one.
                if (_Cache != null)
                    return _Cache;
                lock (_LockObj)
                {
                    _Cache ??= new MemoryCache(new MemoryCacheOptions()
                    {
                        ExpirationScanFrequency = TimeSpan.FromHours(10)
                    });
                }
                return _Cache;
            }
        }
    }

    
}
