/*
 * Converts groups and memberships into API peer groups and decides on membership changes.
 * PeerGroupFactory copies a group's id, name and number, and adds the member's role name when it
 * is built from a membership. TryGetUpdatedDNWithPrimary moves the primary flag away from a
 * membership that is about to go. CanDelete decides whether a membership may be removed and uses
 * IsGroupRemovalCausingRoleDowngrade when the member is the signed-in extension.
 */
using System.Diagnostics.CodeAnalysis;
using XAPI.Models;
using XAPI.Services;
using SOLLAVEX.Configuration;
using ExtensionUtils;

namespace XAPI.Extensions
{
    public static class GroupExtensions
    {
        public static XPeerGroup PeerGroupFactory(this Group grp)
        {
            return new XPeerGroup()
            {
                GroupID = grp.ID,
                Name = grp.Name,
                Number = grp.Number
            };
        }

        // Anyone outside of the class should be responsible for not exposing hidden members.
        public static XPeerGroup PeerGroupFactory(this GroupMember member, IPhoneSystem phoneSystem)
        {
            // The role name comes from the rights the phone system reports for this membership.
            var rights = phoneSystem.GetRights(member);
            var group = member.Group;
            return new XPeerGroup()
            {
                GroupID = group.ID,
                Name = group.Name,
                Number = group.Number,
                RoleName = rights.rolename
            };
        }


        public static bool HasNonObserverMembers(this Group grp, RightsCache rightsCache)
        {
            // An empty group returns false.
            return grp.GroupMembers.Any(member => !member.IsObserver());
        }

        public static bool TryGetUpdatedDNWithPrimary(this GroupMember groupMember, RightsCache rightsCache, [NotNullWhen(true)] out DN? dn)
        {
            // Only a primary membership needs a replacement, so other memberships return false
            // with a null DN.
            if (!groupMember.IsPrimary)
            {
                dn = default;
                return false;
            }

            dn = groupMember.DN;
            var groupId = groupMember.Group.ID;
            var restMemberships = dn.GroupMembership.Where(member => member.ID != groupMember.ID).ToArray();

            // The first remaining membership that is a primary candidate becomes primary, so list
            // order settles ties.
            var assumedPrimary = restMemberships.FirstOrDefault(member => member.IsPrimaryCandidate());
            if (assumedPrimary != default)
            {
                // The DN is changed only on success: its membership list drops this membership and
                // gets the new primary group, and the caller receives the changed DN.
                dn.GroupMembership = restMemberships;
                dn.ResetPrimaryGroup(assumedPrimary.Group);
                return true;
            }

            dn = default;
            return false;
        }

        /// <summary>
        /// Determines whether this member can be successfully removed from its <see cref="Group"/>
        /// </summary>
        /// <param name="deleted">This member.</param>
        /// <param name="userGroupRolesService">This service is needed for checking the role of the extension this member corresponds to if it corresponds to one.</param>
        /// <param name="allowedRoles">The allowed roles of the 'Me' personality.
        /// Only relevant if the extension object of this member is only relevant if an extension object that isn't 'Me'.</param>
        /// <param name="myself">The extension while logged in in 'Me' personality. <see langword="null"/> if none.</param>
        /// <param name="rightsCache">This service is only relevant if the extension of this member is 'Me'.</param>
        /// <returns>Whether or not the member can be removed from its group.</returns>
        public static bool CanDelete(this GroupMember deleted, IUserGroupRolesService userGroupRolesService, int[] allowedRoles, DN? myself, RightsCache rightsCache)
        {
            var dn = deleted.DN;

            if (dn is Extension extension)
            {
                // A null myself never matches, so in that case the extension is checked against
                // allowedRoles.
                if (extension.ID == myself?.ID)
                {
                    // Removing yourself is refused when it would lower your own highest role.
                    if (extension.IsGroupRemovalCausingRoleDowngrade(deleted.Group.ID, rightsCache))
                        return false;
                }
                else
                {
                    if (!allowedRoles.Contains(userGroupRolesService.GetExtensionRole(extension).Item1))
                        return false;
                }
            }
            else if (dn is (Queue or RingGroup or IVR or RoutePoint))
            {
                // These types must keep at least one membership, and the count includes hidden
                // memberships. Any other DN type can always be removed.
                if (dn.GroupMembership.Length <= 1)
                    return false;
            }

            return true;
        }
    }
}
