// Stand-in for the configuration object model: a group (department) of DNs. It defines the
// roles its members hold, its office hours and the routes for each hours state.
namespace SOLLAVEX.Configuration;

public class Group : DN
{
    public override string EntityName => "GRP";

    public string Name { get => Get<string>(); set => Set(value); }

    /// <summary>The prompt played while the custom redirect is active.</summary>
    public string CustomPrompt { get => Get<string>(); set => Set(value); }

    public bool DisableCustomPrompt { get => Get<bool>(); set => Set(value); }

    public RoleDescription[] Roles { get => Get<RoleDescription[]>() ?? []; set => Set(value); }

    /// <summary>The hours (none set: the office hours).</summary>
    public Schedule Hours { get => GetSchedule() ?? new Schedule(RuleHoursType.OfficeHours); set => SetSchedule(value); }

    /// <summary>The break times (none set: those of the office).</summary>
    public Schedule BreakTime { get => GetSchedule() ?? new Schedule(RuleHoursType.OfficeHours); set => SetSchedule(value); }

    public bool AllowCallService { get => Get<bool>(); set => Set(value); }

    /// <summary>The group's own holidays apply instead of the tenant's.</summary>
    public bool OverridesHolidays { get => Get<bool>(); set => Set(value); }

    public GroupHoursMode CurrentGroupHours { get => Get<GroupHoursMode>(); set => Set(value); }

    public DateTime OverrideExpiresAt { get => Get<DateTime>(); set => Set(value); }

    public DestinationStruct OpenedHoursOperator { get => GetDestination(); set => SetDestination(value); }

    public DestinationStruct ClosedHoursOperator { get => GetDestination(); set => SetDestination(value); }

    public DestinationStruct BreakTimeOperator { get => GetDestination(); set => SetDestination(value); }

    public DestinationStruct HolidayHoursOperator { get => GetDestination(); set => SetDestination(value); }

    public DestinationStruct CustomOperator { get => GetDestination(); set => SetDestination(value); }

    public OfficeHoliday[] OfficeHolidays { get => GetRefs<OfficeHoliday>(); set => SetRefs(value); }

    /// <summary>Memberships of all DNs in this group; edits of them are saved with the group.</summary>
    public GroupMember[] GroupMembers
    {
        get => ID == 0 ? [] : Root.GetAll<DN>().Where(d => d.GroupMembership.Any(m => m.Group?.ID == ID)).Select(d => Track(d))
            .SelectMany(d => d.GroupMembership).Where(m => m.Group?.ID == ID).ToArray();
        set => AttachOnSave((value ?? []).Select(m => m.DN).Where(d => d != null && !HandedOut.ContainsKey(d.ID)).Distinct());
    }

    /// <summary>A new holiday of the group (saved with the group).</summary>
    public OfficeHoliday CreateOfficeHoliday(string name, int day, int month, int year, TimeSpan timeOfStartDate,
        int dayEnd, int monthEnd, int yearEnd, TimeSpan timeOfEndDate)
    {
        var holiday = Root.New<OfficeHoliday>();
        (holiday.Name, holiday.Day, holiday.Month, holiday.Year, holiday.TimeOfStartDate) = (name, (byte)day, (byte)month, (ushort)year, timeOfStartDate);
        (holiday.DayEnd, holiday.MonthEnd, holiday.YearEnd, holiday.TimeOfEndDate) = ((byte)dayEnd, (byte)monthEnd, (ushort)yearEnd, timeOfEndDate);
        OfficeHolidays = OfficeHolidays.Append(holiday).ToArray();
        return holiday;
    }

    public GroupMember CreateGroupMember(DN dn, string roleTag = null)
    {
        var member = new GroupMember { Owner = dn, RoleTag = roleTag };
        member.Group = this;
        return member;
    }

    /// <summary>The manual hours mode in force at <paramref name="now"/> (Auto once the override expired).</summary>
    public GroupHoursMode GetCurrentHoursModeOverride(DateTime now) =>
        OverrideExpiresAt == default || OverrideExpiresAt > now ? CurrentGroupHours : GroupHoursMode.Auto;

    public OfficeHoliday GetOfficeHolidayFor(DateTime time) => OfficeHolidays.FirstOrDefault(h => h.Covers(time));

    public string OpenedHoursPrompt { get => Get<string>(); set => Set(value); }
    public string ClosedHoursPrompt { get => Get<string>(); set => Set(value); }
    public string BreakTimePrompt { get => Get<string>(); set => Set(value); }
    public bool DisableOpenedHoursPrompt { get => Get<bool>(); set => Set(value); }
    public bool DisableClosedHoursPrompt { get => Get<bool>(); set => Set(value); }
    public bool DisableBreakTimePrompt { get => Get<bool>(); set => Set(value); }

    /// <summary>The member DNs.</summary>
    public DN[] Members => GroupMembers.Select(m => m.DN).Where(d => d != null).ToArray();

    /// <summary>Adds a membership with the given role for each DN that is not yet a member (saved with the DNs).</summary>
    public void UpsertMembers(IDictionary<DN, string> members)
    {
        foreach (var (dn, role) in members)
        {
            if (!dn.GroupMembership.Any(m => m.Group?.ID == ID))
                dn.GroupMembership = dn.GroupMembership.Append(CreateGroupMember(dn, role)).ToArray();
            AttachOnSave([dn]);
        }
    }

    /// <summary>Seconds before the group's calls are answered.</summary>
    public int AnswerAfter { get => Get<int>(); set => Set(value); }

    public CallHandlingFlags CallHandlingMode { get => Get<CallHandlingFlags>(); set => Set(value); }

    public OfficeHoliday[] GetOfficeHolidays() => OfficeHolidays;

    /// <summary>A new holiday of the group: listed in it and saved with it.</summary>
    public OfficeHoliday CreateOfficeHoliday()
    {
        var holiday = Root.New<OfficeHoliday>();
        AttachOnSave([holiday]);
        OfficeHolidays = [.. OfficeHolidays, holiday];
        return holiday;
    }

    /// <summary>The group without the provider that provisioned it (its PROVIDER property), so it can be deleted.</summary>
    public Group WithResetProvider()
    {
        DeleteProperty("PROVIDER");
        return this;
    }
}
