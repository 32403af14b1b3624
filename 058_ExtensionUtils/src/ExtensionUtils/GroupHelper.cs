/*
 * Supplies the default role set for new departments, plus a factory that creates a department with
 * that set and with hours open all week. DefaultRights is the single source: its order fixes the
 * indices returned by RoleIndex and held in the index fields. Its entries are also turned into the
 * RoleDescription records that CreateGroup passes to the tenant.
 */
using System;
using System.Linq;
using SOLLAVEX.Configuration;

namespace ExtensionUtils;

public static class GroupHelper
{
    public static readonly string[] EditableRoles = ["observers"];

    public static readonly int[][] RoleMatrix =
    [
        [],
        [],
        [],
        [],
        [0, 1, 2, 3],
        [0, 1, 2, 3, 4],
        [0, 1, 2, 3, 4, 5, 6],
        [0, 1, 2, 3, 4],
        [0, 1, 2, 3, 4, 5, 6, 7, 8]
    ];

    /// <summary>
    /// Static readonly fields initialise in textual order, so this array must stay above the index
    /// fields and DefaultGroupRoles. If it were moved below them, RoleIndex would receive a null
    /// array and type initialisation would fail. Reordering the entries shifts every index.
    /// </summary>
    private static readonly CommonRightsCache.RightsDescriptor[] DefaultRights =
    [
        new("system", false),
        new("observers", false),
        new("users", false)
        {
            canSeeGroupCalls = false,
            canSeeGroupMembers = true,
            showMyPresence = true,
            showMyCalls = true,
            allowParking = true
        },
        new("receptionists", false)
        {
            assignClearOperations = true,
            allowToManageCompanyBook = true,
            canSeeGroupCalls = true,
            canSeeGroupMembers = true,
            showMyPresence = true,
            showMyCalls = true,
            performOperations = true,
            allowIVR = true,
            allowParking = true,
            canIntercom = true
        },
        new("group_admins", false)
        {
            assignClearOperations = true,
            canSeeGroupCalls = true,
            canSeeGroupMembers = true,
            showMyPresence = true,
            showMyCalls = true,
            performOperations = true,
            allowParking = true
        },
        new("managers", false)
        {
            allowToManageCompanyBook = true,
            assignClearOperations = true,
            canSeeGroupCalls = true,
            canSeeGroupMembers = true,
            showMyPresence = true,
            showMyCalls = true,
            performOperations = true,
            canBargeIn = true,
            canIntercom = true,
            allowParking = true,
            allowIVR = true,
            canSeeGroupRecordings = true
        },
        new("group_owners", false)
        {
            assignClearOperations = true,
            canSeeGroupCalls = true,
            canSeeGroupMembers = true,
            showMyPresence = true,
            showMyCalls = true,
            performOperations = true,
            allowParking = true,
            allowIVR = true,
            canIntercom = true,
            canBargeIn = true,
            canSeeGroupRecordings = true
        },
        new("system_admins", false)
        {
            assignClearOperations = true,
            canSeeGroupCalls = true,
            canSeeGroupMembers = true,
            showMyPresence = true,
            showMyCalls = true,
            performOperations = true,
            allowParking = true,
            allowToManageCompanyBook = true
        },
        new("system_owners", false)
        {
            assignClearOperations = true,
            canSeeGroupCalls = true,
            canSeeGroupMembers = true,
            showMyPresence = true,
            showMyCalls = true,
            performOperations = true,
            allowParking = true,
            allowIVR = true,
            canBargeIn = true,
            canIntercom = true,
            canSeeGroupRecordings = true,
            allowToManageCompanyBook = true
        }
    ];

    /// <summary>
    /// Indices follow the DefaultRights order: users is 2, group_owners 6, system_admins 7 and
    /// system_owners 8. A name missing from the array gives -1.
    /// </summary>
    public static readonly int UsersIndex = RoleIndex("users");
    public static readonly int SysOwnersIndex = RoleIndex("system_owners");
    public static readonly int SysAdminsIndex = RoleIndex("system_admins");
    public static readonly int GroupOwnersIndex = RoleIndex("group_owners");

    /// <summary>
    /// Each descriptor's ToString output is stored as the role's RightsData.
    /// </summary>
    public static readonly RoleDescription[] DefaultGroupRoles = DefaultRights
        .Select(right => new RoleDescription { Name = right.rolename, RightsData = right.ToString() }).ToArray();

    public static int RoleIndex(string role) =>
        Array.FindIndex(DefaultRights, right => right.rolename == role);

    /// <summary>
    /// Builds a fresh array with the same content as DefaultGroupRoles on every call, so callers
    /// can change it without touching the shared one.
    /// </summary>
    public static RoleDescription[] AddMissingRoles() => DefaultRights
        .Select(right => new RoleDescription { Name = right.rolename, RightsData = right.ToString() }).ToArray();

    public static Group CreateGroup(IPhoneSystem phoneSystem, string name = "New Department")
    {
        // The tenant handle is needed only to create the group and is disposed when the block
        // ends; the returned group is configured directly.
        using (var _tenant = phoneSystem.GetTenant())
        {
            var result = _tenant.CreateGroup(name, DefaultGroupRoles);
            _ = result.SetProperty("ALLOW_LAN_ONLY", "1");
            const RuleHoursType rht = RuleHoursType.Custom;
            var hours = new Schedule(rht);
            // Every day of the week gets one interval from midnight to a full day, so a new
            // department counts as open around the clock.
            foreach (var day in Enum.GetValues<DayOfWeek>())
            {
                hours.Add(day, TimeSpan.Zero,
                    TimeSpan.FromDays(1));
            }

            result.Hours = hours;
            // Break time starts as an empty schedule of the same Custom type.
            result.BreakTime = new(rht);
            result.AllowCallService = true;
            // New departments use their own holiday list instead of the tenant's.
            result.OverridesHolidays = true;

            // Each new group gets a randomly generated click-to-talk name.
            result.SetProperty(FriendlyNameGenerator.Click2TalkPropertyName, FriendlyNameGenerator.RandomDefault());
            return result;
        }
    }
}
