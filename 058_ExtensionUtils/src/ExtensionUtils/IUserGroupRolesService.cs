/*
 * Contract returning an extension's owner and role as a tuple, either cached or without the cache.
 */
using SOLLAVEX.Configuration;

namespace ExtensionUtils
{
    public interface IUserGroupRolesService
    {
        (int owner, string role) GetExtensionRoleNoCache(DN extension, bool skipGroupMemberCache = false);

        (int owner, string role) GetExtensionRole(DN extension);
    }
}
