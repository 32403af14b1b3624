/*
 * Reads and writes the group memberships of a DN through the XUserGroup API model. Reading skips
 * hidden memberships and maps each one through the member reader. Writing validates the whole list
 * first, then rebuilds the memberships. Existing ones are reused with an updated role tag, new
 * ones are created from the tenant's groups, groups left out are dropped, and hidden memberships
 * are always kept. If no kept membership is primary, a primary group is then chosen.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.OData.UriParser;
using XAPI.Models;
using XAPI.Validators;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using SOLLAVEX.Configuration;
using XAPI.Serialization;
using XAPI.Wizards;

namespace XAPI.Services;

public class MembershipService
{
    private readonly IReaderService<GroupMember, XUserGroup> _memberReader;
    private readonly ITenant _tenant;
    private readonly RightsCache _rightsCache;

    public MembershipService(IReaderService<GroupMember, XUserGroup> _memberReader, ITenant _tenant, RightsCache _rightsCache)
    {
        this._memberReader = _memberReader;
        this._tenant = _tenant;
        this._rightsCache = _rightsCache;
    }

    public XUserGroup[] ToXAPI(DN dn, SelectExpandClause selectExpand = null)
    {
        return dn.GroupMembership
            .Where(member => !member.IsHidden())
            .Select(member => _memberReader.ToXAPI(member, selectExpand)).ToArray();
    }

    public XUserGroup[] ToXAPI(DN dn, bool expandRights)
    {
        return dn.GroupMembership
            .Where(member => !member.IsHidden())
            .Select(member => (_memberReader as UserGroupReaderService).ToXAPI(member, expandRights)).ToArray();
    }

    /// <summary>
    /// Gives the role tag to store on a membership. Only extensions, and route points under a
    /// CommonTenant, take explicit rights from the model; these are serialized through the rights
    /// cache, and false is returned when the tenant does not allow the role for this DN. All other
    /// cases, including missing rights, fall back to the default users tag for extensions or the
    /// default system tag otherwise, and return true.
    /// </summary>
    private bool TryGetRoleTag(DN dn, XUserGroup member, [NotNullWhen(true)] out string? roleTag)
    {
        var isExt = dn is Extension;

        if (isExt || (dn is RoutePoint && _tenant is CommonTenant))
        {
            var rights = member.Rights;
            if (rights != null)
            {
                if (!_tenant.IsSetRoleAllowed(dn, rights.RoleName))
                {
                    roleTag = null;
                    return false;
                }

                roleTag = _rightsCache.Serialize(new XRights()
                {
                    RoleName = rights.RoleName,
                    CanBargeIn = rights.CanBargeIn,
                    CanSeeGroupMembers = rights.CanSeeGroupMembers,
                    CanSeeGroupCalls = rights.CanSeeGroupCalls,
                    PerformOperations = rights.PerformOperations,
                    CanIntercom = rights.CanIntercom,
                    AllowParking = rights.AllowParking,
                    AllowIVR = rights.AllowIVR,
                    ShowMyPresence = rights.ShowMyPresence,
                    ShowMyCalls = rights.ShowMyCalls
                });
                
                return true;
            }
        }

        roleTag = isExt ? _rightsCache.DefaultUsersTag : _rightsCache.DefaultSystemTag;
        return true;
    }

    public void ToPhoneSystem(ModelStack stack, DN ext, XUserGroup[] newGroupMembers)
    {
        // An empty list is allowed only when the tenant permits ungrouped members; otherwise
        // nothing changes.
        if (newGroupMembers.Length == 0 && !_tenant.CanCreateUngrouped)
        {
            stack.AddModelError("WARNINGS.XAPI.REQUIRED");
            return;
        }

        // Only the first entry without a GroupId is reported, at its own index, and nothing is
        // written.
        int index = newGroupMembers.IndexOf(x => x.GroupId == null);
        if (index >= 0)
        {
            stack.Next(index).AddModelError(nameof(XUserGroup.GroupId), "WARNINGS.XAPI.REQUIRED");
            return;
        }

        // Two entries with the same GroupId, e.g. ids 5, 7, 5, reject the whole request.
        if ((from x in newGroupMembers group x by x.GroupId into g where g.Count() > 1 select g).Any())
        {
            stack.AddModelError("WARNINGS.XAPI.DUPLICATE");
            return;
        }

        // Visible memberships keyed by group ID; each one reused is removed below, so any left
        // over end up dropped from the DN.
        var existings = ext.GroupMembership
            .Where(member => member.IsHidden() == false)
            .ToDictionary(v => v.Group.ID);

        var newGroupMembership = new List<GroupMember>();

        // position follows the index in newGroupMembers, so each error is tied to its own entry.
        var position = 0;
        foreach (var member in newGroupMembers)
        {
            if (TryGetRoleTag(ext, member, out var roleTag))
            {
                var id = member.GroupId.Value;
                if (existings.Remove(id, out var groupMember))
                {
                    groupMember.RoleTag = roleTag;
                    newGroupMembership.Add(groupMember);
                }
                else
                {
                    var grp = _tenant.GetByID<Group>(id);
                    if (grp != null && !grp.IsHidden())
                    {
                        newGroupMembership.Add(grp.CreateGroupMember(ext, roleTag));
                    }
                    else
                    {
                        // Errors inside the loop do not stop it: later entries are still processed
                        // and the valid memberships are still written.
                        stack.AddModelError(position, "WARNINGS.XAPI.NOT_FOUND");
                    }
                }
            }
            else
            {
                stack.AddModelError(position, "WARNINGS.XAPI.INVALID");
            }

            position++;
        }

        // keep the existing hidden group memberships
        ext.GroupMembership = newGroupMembership.Union(ext.GroupMembership.Where(member => member.IsHidden()))
            .ToArray();

        if (newGroupMembership.Count > 0)
        {
            // When no kept membership is primary, the first primary candidate becomes the primary
            // group; without any candidate the DN is left as it is.
            if (!newGroupMembership.Any(member => member.IsPrimary))
            {
                var val = newGroupMembership.FirstOrDefault(member => member.IsPrimaryCandidate());
                if (val != null)
                {
                    ext.ResetPrimaryGroup(val.Group);
                }
            }
        }
    }
}
