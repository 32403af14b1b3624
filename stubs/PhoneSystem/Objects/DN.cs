// Stand-in for the configuration object model: a directory number (extension, queue, group...);
// the DN kinds derive from it. Its properties and group memberships are embedded in it.
namespace SOLLAVEX.Configuration;

public class DN : OMObject
{
    public override string EntityName => "DN";

    public string Number { get => Get<string>(); set => Set(value); }

    /// <summary>A DN the phone system keeps for itself (hidden from lists).</summary>
    public bool SystemDN { get => Get<bool>(); set => Set(value); }

    public string ContactImage { get => Get<string>(); set => Set(value); }

    /// <summary>Counters of the DN's voicemail box: a live field, written to the store at once for a stored DN.</summary>
    public VMBInformation VoiceMailBox
    {
        get => Get<VMBInformation>();
        set
        {
            Set(value);
            if (Root.GetByID<DN>(ID) is { } stored) { stored.Set(value, nameof(VoiceMailBox)); stored.Save(); }
        }
    }

    /// <summary>Memberships of groups that were deleted since are not listed.</summary>
    public GroupMember[] GroupMembership { get => GetChildren<GroupMember>().Where(m => !m.OfDeletedGroup).ToArray(); set => SetChildren(value); }

    /// <summary>Groups of the memberships; setting it keeps the memberships of the groups given and adds users memberships for new ones.</summary>
    public Group[] Groups
    {
        get => GroupMembership.Select(m => m.Group).Where(g => g != null).ToArray();
        set => GroupMembership = (value ?? []).Select(g =>
            GroupMembership.FirstOrDefault(m => m.Group?.ID == g.ID) ?? g.CreateGroupMember(this, "<role name=\"users\"/>")).ToArray();
    }

    /// <summary>Makes the membership of <paramref name="group"/> the primary one.</summary>
    public void ResetPrimaryGroup(Group group)
    {
        foreach (var m in GroupMembership)
            m.IsPrimary = group != null && m.Group?.ID == group.ID;
    }

    /// <summary>Call legs in progress on this DN.</summary>
    public ActiveConnection[] GetActiveConnections() => ID == 0 ? [] : Root.GetAll<ActiveConnection>().Where(c => c.InternalParty?.ID == ID).ToArray();

    public string GetPropertyValue(string name) => PropertyValue(name);

    public DNProperty SetProperty(string name, string value, PropertyType type = PropertyType.UserSettings, string description = "") =>
        PutProperty<DNProperty>(name, value, type, description);

    /// <summary>False when the DN had no such property.</summary>
    public bool DeleteProperty(string name) => RemoveProperty(name);

    /// <summary>The property object (null when the DN has none of that name).</summary>
    public DNProperty GetPropertyByName(string name) => GetPropertyObject<DNProperty>(name);

    public DNProperty[] GetProperties() => PropertyObjects<DNProperty>();

    public Tenant GetTenant() => Root.GetTenant();

    /// <summary>A device of the DN is registered.</summary>
    public bool IsRegistered => GetRegistrarContactsEx().Length > 0;

    /// <summary>Whether office holidays change the DN's hours.</summary>
    public HolidaysHandling HolidaysActivity { get => Get<HolidaysHandling>(); set => Set(value); }

    /// <summary>Kind of the DN's hours.</summary>
    public RuleHoursType CalendarHoursType { get => Get<RuleHoursType>(); set => Set(value); }

    // Where calls go by the time of day; an unset route is None (calls proceed as usual).
    public DestinationStruct OfficeHoursRoute { get => Route(); set => SetDestination(value); }

    public DestinationStruct OutOfOfficeHoursRoute { get => Route(); set => SetDestination(value); }

    public DestinationStruct BreakTimeRoute { get => Route(); set => SetDestination(value); }

    public DestinationStruct HolidaysRoute { get => Route(); set => SetDestination(value); }

    // Prompts played before a call is routed by the time of day, each with its switch.
    public string OfficeHoursRoutePrompt { get => Get<string>(); set => Set(value); }

    public bool OfficeHoursRoutePromptEnabled { get => Get<bool>(); set => Set(value); }

    public string OutOfOfficeHoursRoutePrompt { get => Get<string>(); set => Set(value); }

    public bool OutOfOfficeHoursRoutePromptEnabled { get => Get<bool>(); set => Set(value); }

    public string BreakTimeRoutePrompt { get => Get<string>(); set => Set(value); }

    public bool BreakTimeRoutePromptEnabled { get => Get<bool>(); set => Set(value); }

    public string HolidaysRoutePrompt { get => Get<string>(); set => Set(value); }

    public bool HolidaysRoutePromptEnabled { get => Get<bool>(); set => Set(value); }

    private DestinationStruct Route([System.Runtime.CompilerServices.CallerMemberName] string name = null) =>
        Data[name] == null ? new DestinationStruct(DestinationType.None, this) : GetDestination(name);

    /// <summary>The registrations of the DN's devices.</summary>
    public RegistrarRecord[] GetRegistrarContactsEx() => ID == 0 ? [] : Root.GetAll<RegistrarRecord>().Where(r => r.DN?.ID == ID).ToArray();

    internal override void Validate(ConfigurationStore.View store)
    {
        if (string.IsNullOrEmpty(Number))
            throw new Exceptions.PhoneSystemException($"{GetType().Name} without number");
        if (store.All<DN>().Any(d => d.Number == Number && d.ID != ID))
            throw new Exceptions.PhoneSystemException($"Number {Number} is already in use");
    }

    /// <summary>A new (unsaved) contact of the DN's personal phone book.</summary>
    public PhoneBookEntry CreatePhoneBookEntry()
    {
        var entry = Root.New<PhoneBookEntry>();
        entry.OwnerDN = ID;
        return entry;
    }

    /// <summary>Contacts of the DN's personal phone book.</summary>
    public PhoneBookEntry[] GetPhoneBookEntries() => ID == 0 ? [] : Root.GetAll<PhoneBookEntry>().Where(e => e.OwnerDN == ID).ToArray();

    // Contact data of the DN (as on a phone book entry).
    public string AddressNumberOrData0 { get => Get<string>(); set => Set(value); }
    public string AddressNumberOrData1 { get => Get<string>(); set => Set(value); }
    public string AddressNumberOrData2 { get => Get<string>(); set => Set(value); }
    public string AddressNumberOrData3 { get => Get<string>(); set => Set(value); }
    public string AddressNumberOrData4 { get => Get<string>(); set => Set(value); }
    public string AddressNumberOrData5 { get => Get<string>(); set => Set(value); }
    public string AddressNumberOrData6 { get => Get<string>(); set => Set(value); }
    public string AddressNumberOrData7 { get => Get<string>(); set => Set(value); }
    public string AddressNumberOrData8 { get => Get<string>(); set => Set(value); }
    public string AddressNumberOrData9 { get => Get<string>(); set => Set(value); }

    /// <summary>A placeholder DN (not a configured one).</summary>
    public bool IsPseudoDN { get => Get<bool>(); set => Set(value); }

    public bool IsPseudo => IsPseudoDN;

    /// <summary>The groups in which the DN holds a manager role.</summary>
    public List<Group> AdminGroups => GroupMembership.Where(m => m.RoleTag != null && m.RoleTag.StartsWith("manager", StringComparison.OrdinalIgnoreCase)).Select(m => m.Group).Where(g => g != null).ToList();

    /// <summary>Inbound rules of the lines that route to the DN in office hours.</summary>
    public ExternalLineRule[] InOfficeInboundReferences => ID == 0 ? [] : Root.GetAll<ExternalLineRule>().Where(r => r.ForwardDestinations.OfficeHoursDestination.Internal?.ID == ID).ToArray();

    /// <summary>Inbound rules of the lines that route to the DN out of office hours.</summary>
    public ExternalLineRule[] OutOfOfficeInboundReferences => ID == 0 ? [] : Root.GetAll<ExternalLineRule>().Where(r => r.ForwardDestinations.OutOfOfficeHoursDestination.Internal?.ID == ID).ToArray();

    /// <summary>Inbound rules of the lines that route to the DN on holidays (their out-of-office target).</summary>
    public ExternalLineRule[] HolidayInboundReferences => OutOfOfficeInboundReferences;
}
