/*
 * Computes, for report filtering, two comma-separated lists of extension numbers: the ones a
 * tenant user may see and the ones to leave out. A common tenant gets two empty lists. A group
 * tenant gets lists built from the user's own group memberships and roles. Any other tenant gets
 * null. Group members tagged as observers go to the exclude list, while other group members, queue
 * agents and ring group members go to the include list, each source only when its flag is set.
 * Lists are merged with Union, so a number appears at most once per list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLLAVEX.Configuration;

namespace ExtensionUtils.Tenants
{
    public static class TenantExtensions
    {
        /// <summary>
        /// A tenant with no MyGroup counts as global, and only global tenants take the system-owner
        /// and group-owner branches below.
        /// </summary>
        public static bool IsGlobal(this ITenant tenant) => tenant.MyGroup is null;

        /// <summary>
        /// Get Participant DNs For Reports
        /// </summary>
        /// <returns>Tuple of two list of comma separated DNs: first for MDS scope, second for Exclude from MDS scope</returns>
        public static (string MDSScope, string ExcludeScope)? GetParticipantDNsForReports(this ITenant tenant, bool includeGroupsMembers, bool includeQueuesMembers, bool includeRingGroupsMembers)
        {
            // Both lists start empty, so a CommonTenant returns two empty strings rather than
            // null.
            string[] includeScope = Array.Empty<string>();
            string[] excludeScope = Array.Empty<string>();

            if (tenant is not CommonTenant)
            {
                IEnumerable<(string number, string roleName)>? groupsRoles;
                if (tenant is GroupTenant)
                {
                    // GetSelf may return null; then groupsRoles stays null and the method returns
                    // null.
                    var tenantExtension = tenant.GetSelf();

                    // Favourites groups and hidden memberships are skipped, and each remaining
                    // membership becomes its group number paired with the user's cumulative role
                    // name. The query is lazy and runs again on every Any below.
                    groupsRoles = tenantExtension?.GroupMembership
                        .Where(m => !m.Group.Name.StartsWith("___FAVORITES___", StringComparison.Ordinal) && !m.IsHidden())
                        .Select(m => (m.Group.Number, m.CumulativeRights.rolename));

                    if (groupsRoles != null)
                    {
                        // A global system owner gets both lists empty, because no scope is
                        // collected in this branch.
                        if (tenant.IsGlobal() && groupsRoles.Any(gr => gr.roleName == "system_owners"))
                        {

                        }
                        else if (tenant.IsGlobal() && groupsRoles.Any(gr => gr.roleName == "group_owners"))
                        {
                            if (includeGroupsMembers)
                            {
                                // Only groups where the user holds group_owners or managers are
                                // searched. Example: the user manages group 10, whose members are
                                // 201 and 202, with 202 tagged observers; include gets 201 and
                                // exclude gets 202.
                                includeScope = includeScope.Union(tenant.GetAll<Group>().Where(g => groupsRoles.Any(gr => (gr.roleName == "group_owners" || gr.roleName == "managers") && gr.number == g.Number))
                                    .SelectMany(g => g.GroupMembers)
                                    .Where(m => !m.RoleTag.Contains("observers", StringComparison.OrdinalIgnoreCase))
                                    .Select(m => m.DN.Number)
                                    ).ToArray();

                                excludeScope = excludeScope.Union(tenant.GetAll<Group>().Where(g => groupsRoles.Any(gr => (gr.roleName == "group_owners" || gr.roleName == "managers") && gr.number == g.Number))
                                    .SelectMany(g => g.GroupMembers)
                                    .Where(m => m.RoleTag.Contains("observers", StringComparison.OrdinalIgnoreCase))
                                    .Select(m => m.DN.Number)
                                    ).ToArray();
                            }

                            // Queues and ring groups are not narrowed by the user's roles here, so
                            // every one the tenant returns contributes.
                            if (includeQueuesMembers)
                            {
                                includeScope = includeScope.Union(tenant.GetAll<Queue>()
                                    .SelectMany(q => q.QueueAgents)
                                    .Select(m => m.DN.Number)
                                    ).ToArray();
                            }

                            if (includeRingGroupsMembers)
                            {
                                includeScope = includeScope.Union(tenant.GetAll<RingGroup>()
                                    .SelectMany(rg => rg.Members)
                                    .Select(m => m.Number)
                                    ).ToArray();
                            }
                        }
                        else
                        {
                            if (includeGroupsMembers)
                            {
                                // Outside the group-owner case every group the tenant returns is
                                // used, not only the user's. A number that is an observer in one
                                // group and a plain member in another lands in both lists.
                                includeScope = includeScope.Union(tenant.GetAll<Group>()
                                    .SelectMany(g => g.GroupMembers)
                                    .Where(m => !m.RoleTag.Contains("observers", StringComparison.OrdinalIgnoreCase))
                                    .Select(m => m.DN.Number)
                                    ).ToArray();

                                excludeScope = excludeScope.Union(tenant.GetAll<Group>()
                                    .SelectMany(g => g.GroupMembers)
                                    .Where(m => m.RoleTag.Contains("observers", StringComparison.OrdinalIgnoreCase))
                                    .Select(m => m.DN.Number)
                                    ).ToArray();
                            }

                            if (includeQueuesMembers)
                            {
                                includeScope = includeScope.Union(tenant.GetAll<Queue>()
                                    .SelectMany(q => q.QueueAgents)
                                    .Select(m => m.DN.Number)
                                    ).ToArray();
                            }

                            if (includeRingGroupsMembers)
                            {
                                includeScope = includeScope.Union(tenant.GetAll<RingGroup>()
                                    .SelectMany(rg => rg.Members)
                                    .Select(m => m.Number)
                                    ).ToArray();
                            }
                        }

                        // Numbers are joined without spaces, for example "201,203", and an empty
                        // list yields an empty string.
                        return (string.Join(",", includeScope), string.Join(",", excludeScope));
                    }
                }

                // Reached for tenants that are neither common nor group tenants, or when the
                // user's own extension is missing.
                return null;
            }

            return (string.Join(",", includeScope), string.Join(",", excludeScope));
        }
    }
}
