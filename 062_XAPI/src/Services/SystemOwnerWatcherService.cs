/*
 * Answers whether any visible group contains a member whose cumulative role is "system_owners",
 * caching the answer until a group notification clears it. The lock serialises recomputation
 * against invalidation, while a cached value is returned without locking.
 */
using SOLLAVEX.Configuration;
using ExtensionUtils;

namespace XAPI.Services;

internal class SystemOwnerWatcherService : IDisposable, ISystemOwnerWatcherService
{
    private readonly IPhoneSystem phoneSystem;
    private bool? hasSystemOwner;

    private readonly object sync = new object();

    public SystemOwnerWatcherService(IPhoneSystem phoneSystem)
    {
        this.phoneSystem = phoneSystem;

        // subscribe to model object changes
        phoneSystem.Updated += PhoneSystem_Updated;
        // Deletions use the same handler, so removing a group also clears the cached answer.
        phoneSystem.Deleted += PhoneSystem_Updated;
    }

    public void Dispose()
    {
        phoneSystem.Updated -= PhoneSystem_Updated;
        phoneSystem.Deleted -= PhoneSystem_Updated;
    }

    /// <inheritdoc />
    public bool HasSystemOwner
    {
        get
        {
            // A non-null cached value is returned straight away, and the groups are scanned only
            // after invalidation.
            if (hasSystemOwner is {} hasSo)
                return hasSo;

            lock (sync)
            {
                using var group = phoneSystem.GetAll<Group>().ExtractFirstOrDefault(_ => !_.IsHidden() && _.GroupMembers.Any(m => m.CumulativeRights.rolename == "system_owners"));
                return (hasSystemOwner = group != null).Value;
            }
        }
    }

    private void PhoneSystem_Updated(object sender, NotificationEventArgs e)
    {
        if (e.EntityName == "GRP")
        {
            lock (sync)
            {
                // Any group change clears the cache. The next read of HasSystemOwner scans the
                // groups again.
                hasSystemOwner = null;
            }
        }
    }
}
