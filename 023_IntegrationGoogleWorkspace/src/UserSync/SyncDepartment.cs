/*
 * Keeps an extension's group membership in step with the user's directory department. The last
 * applied department is stored in the GW_DEPARTMENT property, so the next run knows which group to
 * leave. Groups are matched by name ignoring case and are created when missing.
 */
using ExtensionUtils;
using SOLLAVEX.Configuration;

namespace Integration.Google.Workspace.UserSync;

internal static class SyncDepartment
{
    private const string WorkspaceDepartment = "GW_DEPARTMENT";

    public static bool Sync(Extension extension, GoogleUser user, IPhoneSystem ps)
    {
        var updated = false;
        // Missing values become empty strings, so null and empty compare equal. The comparison
        // below is ordinal and case-sensitive.
        var oldDepartment = extension.GetPropertyValue(WorkspaceDepartment) ?? string.Empty;
        var userDepartment = user.Department ?? string.Empty;

        if (string.Equals(userDepartment, oldDepartment))
        {
            return false;
        }

        // Examples: with nothing stored and user department Sales, the extension joins Sales. With
        // Sales stored and a blank user department, it leaves Sales. With Sales stored and user
        // department Support, it leaves Sales, then joins Support unless it is already a member.
        if (string.IsNullOrEmpty(oldDepartment))
        {
            if (!HasMembership(extension, userDepartment))
            {
                AddMembership(extension, GetOrCreate(ps, userDepartment));
                updated = true;
            }
        }
        else if (string.IsNullOrWhiteSpace(userDepartment))
        {
            updated = RemoveMembership(extension, oldDepartment);
        }
        else
        {
            updated = RemoveMembership(extension, oldDepartment);
            if (!HasMembership(extension, userDepartment))
            {
                AddMembership(extension, GetOrCreate(ps, userDepartment));
                updated = true;
            }
        }

        // The stored department is rewritten whenever it differs, but the return value reports
        // only membership changes.
        extension.SetProperty(WorkspaceDepartment, userDepartment);

        return updated;
    }

    private static Group GetOrCreate(IPhoneSystem ps, string groupName)
    {
        var group = ps.GetGroupByName(groupName);
        if (group == null)
        {
            group = GroupHelper.CreateGroup(ps, groupName);
            // A new group is saved at once, so it exists before the extension's membership refers
            // to it.
            group.Save();
        }

        return group;
    }

    private static bool HasMembership(Extension extension, string groupName)
    {
        return extension.GroupMembership.Any(x => x.Group.Name.Equals(groupName, StringComparison.OrdinalIgnoreCase));
    }

    private static void AddMembership(Extension extension, Group group)
    {
        var member = group.CreateGroupMember(extension, "<role name=\"users\"/>");
        // The membership collection is replaced by a new one with the member appended, not edited
        // in place.
        extension.GroupMembership = [.. extension.GroupMembership, member];
    }

    private static bool RemoveMembership(Extension extension, string groupName)
    {
        // SingleOrDefault throws if two memberships match the name ignoring case.
        GroupMember? member = extension.GroupMembership.SingleOrDefault(x => x.Group.Name.Equals(groupName, StringComparison.OrdinalIgnoreCase));

        if (member == null) return false;

        extension.GroupMembership = [.. extension.GroupMembership.Where(x => x.ID != member.ID)];

        return true;
    }
}
