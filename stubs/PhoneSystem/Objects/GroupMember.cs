// Stand-in for the configuration object model: membership of a DN in a group with a role tag
// (<role name="..."/>, see CommonRightsCache), embedded in the member DN.
namespace SOLLAVEX.Configuration;

public class GroupMember : OMObject
{
    public Group Group { get => GetRef<Group>(); set => SetRef(value); }

    internal bool OfDeletedGroup => Get<int>(nameof(Group)) != 0 && Group == null;

    /// <summary>The member.</summary>
    public DN DN => Owner as DN;

    public string RoleTag { get => Get<string>(); set => Set(value); }

    public bool IsPrimary { get => Get<bool>(); set => Set(value); }

    /// <summary>Rights of the member's role in the group with the member's own overrides.</summary>
    public CommonRightsCache.RightsDescriptor CumulativeRights => Root.GetRights(this);

    public DN DNRef => DN;

    /// <summary>The rights the member's own settings override in the group.</summary>
    public CommonRightsCache.RightsDescriptor Overrides { get => Get<CommonRightsCache.RightsDescriptor>() ?? new(); set => Set(value); }
}
