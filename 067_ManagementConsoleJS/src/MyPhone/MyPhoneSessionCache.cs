/*
 * Stores clients in the shared memory cache by session id with a one-minute sliding expiry, so an
 * entry lives as long as it keeps being read. Removing does not evict. It overwrites the key with
 * one shared TimedWaitClient for five absolute minutes, so a lookup of that id returns that object
 * rather than null.
 */
using Microsoft.Extensions.Caching.Memory;
using MyPhoneServer.Common;
using System.Collections.Concurrent;
using System;

namespace ManagementConsoleJS.MyPhone;

public class MyPhoneSessionCache : IMyPhoneSessionCache
{
    private readonly static MemoryCacheEntryOptions _options = new()
    {
        SlidingExpiration = TimeSpan.FromMinutes(1),
    };

    #region Dependency injection
    private readonly IMemoryCache _sessionCache;
    #endregion

    public MyPhoneSessionCache(IMemoryCache cache)
    {
        _sessionCache = cache;
        _timedWaitClient = new TimedWaitClient();
    }

    public void Remove(string key)
    {
        _sessionCache.Set(key, _timedWaitClient, DateTimeOffset.Now.AddMinutes(5));
        return;
    }

    public void Set(string key, IClient client)
    {
        _sessionCache.Set(key, client, _options);
    }

    private readonly IClient _timedWaitClient;

    public IClient TryGet(string id)
    {
        _sessionCache.TryGetValue(id, out IClient val);
        return val;
    }
}
