/*
 * Maps one group membership to an XUserGroup record, taking the group, number, names, peer type
 * and transcription mode from the member's group and DN. The member's own rights come from its
 * role tag, read through the shared rights cache. The role's rights are added only on request.
 * Whether the membership may be deleted is decided per member from role settings fixed in the
 * constructor.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.OData.Query;
using ConfigurationManagementModel.Extensions;
using SOLLAVEX.Configuration;
using XAPI.Extensions;
using XAPI.Models;
using XAPI.Services;
using ExtensionUtils;
using ExtensionUtils.Tenants;

namespace XAPI.Wizards;

internal class UserGroupReaderService : IReaderService<GroupMember, XUserGroup>
{
    public static readonly XUserTag[] ServicePrincipalTags = [XUserTag.Principal];

    private readonly RightsCache _rightsCache;
    private readonly IPhoneSystem _phoneSystem;
    private readonly IUserGroupRolesService userGroupRolesService;
    private readonly int[] allowedRoles;
    private readonly DN mySelf;

    public UserGroupReaderService(RightsCache rightsCache, IPhoneSystem phoneSystem, ITenant tenant, IUserGroupRolesService userGroupRolesService)
    {
        _rightsCache = rightsCache;
        _phoneSystem = phoneSystem;
        this.userGroupRolesService = userGroupRolesService;

        // The tenant level selects which roles are allowed, and the tenant's own DN is kept; both
        // serve only the CanDelete check.
        allowedRoles = GroupHelper.RoleMatrix[tenant.TenantLevel];
        mySelf = tenant.GetSelf();
    }

    public XUserGroup ToXAPI(GroupMember member, Microsoft.OData.UriParser.SelectExpandClause selectExpand = null)
        => ToXAPI(member, selectExpand?.IsNavigationPropExpanded(nameof(XUserGroup.GroupRights)) == true);

    public XUserGroup ToXAPI(GroupMember member, bool expandRights)
    {
        Group group = member.Group;
        DN dn = member.DN;

        // Only Extension members get role rights; for other peers GroupRights stays null even when
        // expansion is requested.
        bool expandGroupRights = dn is Extension && expandRights;

        var rights = _rightsCache.Deserialize(member.RoleTag);
        XRights groupRights = null;
        if (expandGroupRights)
        {
            // A null Invalid counts as valid. The role is then matched by name, and if no role
            // matches or it has no RightsData, GroupRights stays null.
            if (rights.Invalid != true)
            {
                var role = group.Roles.FirstOrDefault(role => role.Name == rights.RoleName);
                if (role?.RightsData != null)
                    groupRights = _rightsCache.Deserialize(role.RightsData);
            }
        }

        // Members that are not service principals get an empty tag array.
        var tags = dn.IsServicePrincipal() ? ServicePrincipalTags : [];

        return new XUserGroup
        {
            Id = member.ID,
            GroupId = group.ID,
            Number = dn.Number,
            Name = group.GetDisplayName(_phoneSystem),
            MemberName = dn.ToName(),
            Type = dn.TypeOfPeer(),
            Rights = rights,
            GroupRights = groupRights,
            CanDelete = member.CanDelete(userGroupRolesService, allowedRoles, mySelf, _rightsCache),
            Tags = tags,
            TranscriptionMode = (XTranscriptionType)group.GetRuntimeTranscriptionMode()
        };
    }

    public IEnumerable<XUserGroup> Get(ODataQueryOptions<XUserGroup> queryOptions)
    {
        throw new System.NotImplementedException();
    }
}
