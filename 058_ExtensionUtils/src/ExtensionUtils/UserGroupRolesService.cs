/*
 * Works out an extension's effective role as the highest-ranked role among its visible group
 * memberships, and caches the answer per extension ID. The cache fills lazily in GetExtensionRole.
 * An entry is dropped when the phone system reports an update or deletion of that DN, so the next
 * call recomputes it. Disposing unsubscribes from those events.
 */
using System.Collections.Concurrent;
using SOLLAVEX.Configuration;
namespace ExtensionUtils;

/// <summary>
/// Singleton service to prefetch group roles once and provide fast performance.
/// </summary>
internal class UserGroupRolesService : IDisposable, IUserGroupRolesService
{
    private readonly IPhoneSystem _phoneSystem;

    /// <summary>
    /// Keyed by extension ID; an entry stays until a DN notification for that ID removes it.
    /// </summary>
    private readonly ConcurrentDictionary<int, (int Index, string Role)> _users = new();
    public UserGroupRolesService(IPhoneSystem phoneSystem)
    {
        _phoneSystem = phoneSystem;
        _phoneSystem.Updated += _phoneSystem_Updated;
        _phoneSystem.Deleted += _phoneSystem_Updated;
    }

    /// <summary>
    /// Retrieves <see cref="DN"/> role from object or cache.
    /// </summary>
    /// <param name="extension"><see cref="DN"/> model from the backend.</param>
    /// <returns>Role index and string value.</returns>
    public (int owner, string role) GetExtensionRole(DN extension)
    {
        // cannot cache new extensions in progress
        if (extension.ID == 0) return GetExtensionRoleNoCache(extension);

        // Under concurrent calls for the same ID the factory may run more than once, but only one
        // result is stored.
        return _users.GetOrAdd(extension.ID, _ => GetExtensionRoleNoCache(extension));
    }

    /// <summary>
    /// Retrieves <see cref="DN"/> role from object.
    /// </summary>
    /// <param name="extension"><see cref="DN"/> model from the backend.</param>
    /// <returns>Role index and string value.</returns>
    public (int owner, string role) GetExtensionRoleNoCache(DN extension, bool skipGroupMemberCache = false)
    {
        // Starts at the users role, so an extension with no visible memberships gets it.
        var result = (Index: GroupHelper.UsersIndex, Role: "users");

        foreach (var member in extension.GroupMembership.Where(member => !member.IsHidden()))
        {
            // With skipGroupMemberCache the role name is parsed straight from the member's
            // RoleTag; otherwise it comes from the phone system's GetRights.
            var group = skipGroupMemberCache ? CommonRightsCache.RightsDescriptor.Parse(member.RoleTag).rolename : _phoneSystem.GetRights(member).rolename;
            var idx = GroupHelper.RoleIndex(group);

            // The strict greater-than keeps the first group found when two roles share an index.
            if (idx > result.Index)
                result = (Index: idx, Role: group);
        }
        return result;
    }

    private void _phoneSystem_Updated(object? sender, NotificationEventArgs e)
    {
        // Updates and deletions both only evict the entry; other entity names are ignored.
        if (e.EntityName == "DN" && e.ConfObject is DN extemsion)
            _users.TryRemove(extemsion.ID, out _);
    }

    public void Dispose()
    {
        // Only the handlers are removed; the cached entries stay.
        _phoneSystem.Updated -= _phoneSystem_Updated;
        _phoneSystem.Deleted -= _phoneSystem_Updated;
    }
}
