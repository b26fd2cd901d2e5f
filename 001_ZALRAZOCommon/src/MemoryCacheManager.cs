using Microsoft.Extensions.Caching.Memory;
using System;

namespace ZALRAZO.Common
{
    public class MemoryCacheManager
    {
        private static MemoryCache _Cache;
        public static MemoryCache Cacher
        {
            get
            {
                // The null check and assignment are not locked, so concurrent first reads can each
                // build a separate cache, and only the last one is kept.
                if (_Cache != null)
                    return _Cache;
                _Cache = new MemoryCache(new MemoryCacheOptions()
                {
                    ExpirationScanFrequency = TimeSpan.FromHours(10)
                });
                return _Cache;
            }
        }
    }

    
}
