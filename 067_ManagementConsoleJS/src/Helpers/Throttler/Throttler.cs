/*
 * Counts requests per key inside a fixed time window kept in the in-memory cache, and answers
 * whether a key has reached the policy's limit. The first lookup of a key stores a zero count that
 * expires a policy-set number of seconds later. Each increment rewrites that same entry with the
 * same absolute expiry, so a window never grows longer, however many hits it receives. Callers
 * check RequestShouldBeThrottled before the guarded work and call IncrementRequestCount after it.
 */
using System;
using Microsoft.Extensions.Caching.Memory;

namespace ManagementConsoleJS.Helpers.Throttler
{
    public class Throttler<T> where T : IThrottlerPolicy
    {
        private readonly T _policy;
        private IMemoryCache _memoryCache;
        private readonly int _requestLimit;
        private readonly int _timeoutInSeconds;

        public Throttler(T policy, IMemoryCache cache)
        {
            _policy = policy;
            _memoryCache = cache;

            _requestLimit = _policy.MaxRequestCount;
            _timeoutInSeconds = _policy.PerTimeInSeconds;
        }

        public bool RequestShouldBeThrottled(string key)
        {
            var keyCount = GetThrottleInfoFromCache(key);
            // With a limit of 5, counts 0 to 4 pass; once the fifth increment brings the count to
            // 5, every check fails until the entry expires.
            return keyCount.Count >= _requestLimit;
        }

        public void IncrementRequestCount(string key)
        {
            var info = GetThrottleInfoFromCache(key);
            info.Count += 1;

            // Reuses the expiry stored at creation, so a 60 second window that opened at time t
            // still closes at t+60 after any number of increments.
            var cacheEntryOptions = new MemoryCacheEntryOptions()
                .SetAbsoluteExpiration(info!.ExpireDateTime);

            _memoryCache.Set(GetHash(key), info, cacheEntryOptions);
        }

        private ThrottlerInfo GetThrottleInfoFromCache(string key)
        {
            var cacheKey = GetHash(key);

            if (!_memoryCache.TryGetValue(cacheKey,
                out ThrottlerInfo? info))
            {
                var cacheEntryOptions = new MemoryCacheEntryOptions()
                    .SetAbsoluteExpiration(
                        DateTimeOffset.Now.AddSeconds(_timeoutInSeconds));

                info = new ThrottlerInfo
                {
                    ExpireDateTime = cacheEntryOptions.AbsoluteExpiration!.Value,
                    Count = 0
                };

                _memoryCache.Set(cacheKey, info, cacheEntryOptions);
            }

            if (info == null)
            {
                throw new Exception("Unexpected null in memorycache");
            }

            return info;
        }

        /// <summary>
        /// The policy's string form is joined to the key before hashing, so the same key is counted
        /// separately under policies whose string forms differ.
        /// </summary>
        private int GetHash(string key)
        {
            return (_policy + key).GetHashCode();
        }
    }

    public class ThrottlerInfo
    {
        public DateTimeOffset ExpireDateTime { get; set; }
        public int Count { get; set; }
    }
}
