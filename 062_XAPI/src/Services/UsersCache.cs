/*
 * Caches user models by DN ID and drops an entry whenever that DN is updated or deleted. Callers
 * pass a factory for misses, and ID 0 always skips the cache.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.ObjectPool;
using SOLLAVEX.Configuration;
using GenericUtilsNet;
using ExtensionUtils;
using XAPI.Models;
using Microsoft.Extensions.Options;
using ProductUpdater.Items;

namespace XAPI.Services;

public sealed class UsersCache : IDisposable
{
    public const int NoCacheId = 0;

    private readonly IPhoneSystem _phoneSystem;
    private readonly ConcurrentDictionary<int, XUser> _users = new ConcurrentDictionary<int, XUser>();

    public UsersCache(IPhoneSystem phoneSystem)
    {
        _phoneSystem = phoneSystem;
        _phoneSystem.Updated += _phoneSystem_Updated;
        _phoneSystem.Deleted += _phoneSystem_Updated;
    }

    public XUser GetOrAdd(int key, Func<int, XUser> valueFactory)
    {
        if (key == NoCacheId)
        {
            // Key 0 calls the factory on every request and stores nothing, so results for it are
            // never shared.
            return valueFactory(key);
        }
        // Under contention, ConcurrentDictionary may run the factory more than once for the same
        // key, but only one result is kept.
        return _users.GetOrAdd(key, valueFactory);
    }

    public void RemoveFromCache(IEnumerable<int> ids)
    {
        foreach (var key in ids)
        {
            // IDs that are not cached are ignored.
            _users.TryRemove(key, out var _);
        }
    }

    void _phoneSystem_Updated(object sender, NotificationEventArgs e)
    {
        // Only DN notifications that carry a DN object invalidate an entry. Other entity types
        // leave the cache untouched.
        if (e.EntityName == "DN" && e.ConfObject is DN dn)
        {
            _users.TryRemove(dn.ID, out var _);
        }
    }

    public void Dispose()
    {
        _phoneSystem.Updated -= _phoneSystem_Updated;
        _phoneSystem.Deleted -= _phoneSystem_Updated;
    }

}
