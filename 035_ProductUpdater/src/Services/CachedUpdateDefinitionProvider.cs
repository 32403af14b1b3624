/*
 * Wraps DefaultUpdateDefinitionProvider in a ten-minute memory cache keyed by the combined request
 * address. Unlike the template cache, download exceptions are not caught here and reach the caller
 * unchanged.
 */
using Microsoft.Extensions.Caching.Memory;
using System;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace ProductUpdater.Services;

public class CachedUpdateDefinitionProvider : IUpdateDefinitionProvider
{
    public CachedUpdateDefinitionProvider(DefaultUpdateDefinitionProvider provider, IMemoryCache memoryCache)
    {
        _internal = provider;
        _cache = memoryCache;

        // The per-instance GUID prefix keeps these keys apart from other entries in a shared
        // IMemoryCache.
        MyDomain = Guid.NewGuid().ToString();
    }

    public async Task<string> Download(Uri baseAddress, string relativeName, MediaTypeWithQualityHeaderValue acceptHeader, CancellationToken cancellationToken)
    {

        var requestUri = DefaultUpdateDefinitionProvider.CombineUri(baseAddress, relativeName);
        // GetOrCreateAsync takes no lock, so concurrent misses for the same key may each start a
        // download.
        string result = await _cache.GetOrCreateAsync(MyDomain + requestUri?.ToString(), async entry => {
            entry.AbsoluteExpirationRelativeToNow = CacheTimeout;
            return await _internal.Download(baseAddress, relativeName, acceptHeader, cancellationToken);
        }) ?? throw new Exception("Unexpected null in memory cache");

        return result;
    }

    private readonly string MyDomain;
    private DefaultUpdateDefinitionProvider _internal;
    private IMemoryCache _cache;
    private static readonly TimeSpan CacheTimeout = TimeSpan.FromMinutes(10);
}
