/*
 * Provides one process-wide memory cache for one-time logins, created on first use through Lazy,
 * which is thread-safe by default.
 */
using System;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;

namespace MyPhoneServer.Common
{
    public static class OneTimeLoginCache
    {
        private static readonly Lazy<IMemoryCache> lazy = new(() => new MemoryCache(new MemoryCacheOptions()));

        public static IMemoryCache Instance => lazy.Value;
    }

}
