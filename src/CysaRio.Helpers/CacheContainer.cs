/*
 * Stores objects in the process-wide MemoryCache.Default under containerKey plus the caller's key,
 * each with an absolute expiry.
 */
using System;
using System.Runtime.Caching;

namespace CysaRio.Helpers
{
    public class CacheContainer
    {
        private readonly string containerKey;
        private readonly int defaultMinutes;

        public CacheContainer(string containerKey, int defaultMinutes)
        {
            this.containerKey = containerKey;
            this.defaultMinutes = defaultMinutes;
        }

        public T FromCache<T>(string key) where T : class
        {
            // A missing or expired entry, or one of another type, gives null through the as cast.
            return MemoryCache.Default.Get(containerKey + key) as T;
        }

        public void ToCache(string key, object value, int minutes)
        {
            // With minutes of 0 or less, defaultMinutes is used: with defaultMinutes 10,
            // ToCache(k, v, 0) expires in 10 minutes.
            var expires = DateTimeOffset.Now.AddMinutes(minutes > 0 ? minutes : defaultMinutes);
            MemoryCache.Default.Set(containerKey + key, value, expires);
        }

        public void ClearCache(string key)
        {
            MemoryCache.Default.Remove(containerKey + key);
        }
    }
}
