/*
 * Tells whether leaving one group would lower an extension's highest role index among its visible
 * memberships.
 */
using ExtensionUtils;
using GenericUtilsNet;
using XAPI.Services;
using SOLLAVEX.Configuration;

namespace XAPI.Extensions
{
    public static class ExtensionExtensions
    {
        public static bool IsGroupRemovalCausingRoleDowngrade(this DN extension, int groupId, RightsCache rightsCache)
        {
            var allMemberships = extension.GroupMembership
                .Where(member => !member.IsHidden())
                .Select(member => (RoleIndex: GroupHelper.RoleIndex(rightsCache.Deserialize(member.RoleTag).RoleName), GroupId: member.Group.ID))
                .ToArray();

            // With no memberships the user index is the floor. Example: role 3 in group 5 and role
            // 1 in group 7; dropping group 5 leaves a maximum of 1, which is below 3, so the
            // result is true.
            var previousRole = allMemberships.Select(g => g.RoleIndex).DefaultIfEmpty(GroupHelper.UsersIndex).Max();
            return allMemberships.Where(g => g.GroupId != groupId).Select(g => g.RoleIndex).DefaultIfEmpty(GroupHelper.UsersIndex).Max() < previousRole;
        }
    }
}
