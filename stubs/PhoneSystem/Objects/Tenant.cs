// Stand-in for the configuration object model: the tenant. It creates the DNs and other objects
// of the configuration (returned unsaved, stored at their Save), hands out free numbers and
// keeps the tenant properties (embedded in it) and the global office hours.
namespace SOLLAVEX.Configuration;

public class Tenant : OMObject
{
    public string Name { get => Get<string>(); set => Set(value); }

    /// <summary>The office hours (none set: no hours).</summary>
    public Schedule Hours { get => GetSchedule() ?? new Schedule(RuleHoursType.Custom); set => SetSchedule(value); }

    /// <summary>The break times (none set: no breaks).</summary>
    public Schedule BreakTime { get => GetSchedule() ?? new Schedule(RuleHoursType.Custom); set => SetSchedule(value); }

    /// <summary>Holidays that no group lists as its own.</summary>
    public OfficeHoliday[] GetOfficeHolidays()
    {
        var groupHolidays = Root.GetAll<Group>().SelectMany(g => g.OfficeHolidays).Select(h => h.ID).ToHashSet();
        return Root.GetAll<OfficeHoliday>().Where(h => !groupHolidays.Contains(h.ID)).ToArray();
    }

    /// <summary>The first free number from <paramref name="number"/> on, of the same length.</summary>
    public string GetNextAvDnNo(string number) => GetNextAvailableDN(number, number.Length);

    public OfficeHoliday GetOfficeHolidayFor(DateTime time) => GetOfficeHolidays().FirstOrDefault(h => h.Covers(time));

    /// <summary>The tenant's own holidays (those no group lists).</summary>
    public OfficeHoliday[] OfficeHolidays => GetOfficeHolidays();

    /// <summary>A new holiday of the tenant, stored at its Save (AttachOnSave).</summary>
    public OfficeHoliday CreateOfficeHoliday() => Root.New<OfficeHoliday>();

    public HolidaysHandling HolidaysActivity { get => Get<HolidaysHandling>(); set => Set(value); }

    public RuleHoursType CalendarHoursType { get => Get<RuleHoursType>(); set => Set(value); }

    public string GetPropertyValue(string name) => PropertyValue(name);

    public TenantProperty[] GetProperties() => PropertyObjects<TenantProperty>();

    public TenantProperty[] Properties => GetProperties();

    /// <summary>The DNs of the tenant.</summary>
    public DN[] DN => Root.GetDN();

    /// <summary>Caller numbers whose inbound calls are blocked.</summary>
    public CallerIDBlock[] InboundCallerIDBlock => Root.GetAll<CallerIDBlock>();

    /// <summary>Sets (or adds) a tenant property; stored at the tenant's Save.</summary>
    public TenantProperty SetProperty(string name, string value) => PutProperty<TenantProperty>(name, value, PropertyType.UserSettings, "");

    public TenantProperty SetProperty(string name, string value, PropertyType type, string description) => PutProperty<TenantProperty>(name, value, type, description);

    public TenantProperty CreateOrGetProperty(string name) =>
        GetPropertyObject<TenantProperty>(name) ?? PutProperty<TenantProperty>(name, "", PropertyType.UserSettings, "");

    private T NewDN<T>(string number) where T : DN, new()
    {
        var dn = Root.New<T>();
        dn.Number = number;
        return dn;
    }

    /// <summary>A new extension with the standard forwarding profiles, "Available" being the current one.</summary>
    public Extension CreateExtension(string number)
    {
        var extension = NewDN<Extension>(number);
        extension.FwdProfiles =
        [
            new FwdProfile { Name = "Available", TypeOfRouting = RoutingType.AvailableRouting },
            new FwdProfile { Name = "Away", TypeOfRouting = RoutingType.AwayOutOfOfficeRouting },
            new FwdProfile { Name = "Out of office", TypeOfRouting = RoutingType.AwayOutOfOfficeRouting },
        ];
        extension.CurrentProfile = extension.FwdProfiles[0];
        return extension;
    }

    public FaxExtension CreateFaxExtension(string number) => NewDN<FaxExtension>(number);

    public ParkExtension CreateParkExtension(string number) => NewDN<ParkExtension>(number);

    public Queue CreateQueue(string number) => NewDN<Queue>(number);

    /// <summary>A new route point running the given call-flow script.</summary>
    public RoutePoint CreateRoutePoint(string number, string scriptCode)
    {
        var routePoint = NewDN<RoutePoint>(number);
        routePoint.ScriptCode = scriptCode;
        return routePoint;
    }

    public RingGroup CreateRingGroup(string number) => NewDN<RingGroup>(number);

    public IVR CreateIVR(string number) => NewDN<IVR>(number);

    public ConferencePlaceExtension CreateConferencePlaceExtension(string number) => NewDN<ConferencePlaceExtension>(number);

    public SpecialMenu CreateSpecialMenu(string number) => NewDN<SpecialMenu>(number);

    /// <summary>A new (unsaved) external line through <paramref name="gateway"/>; an unsaved gateway is saved with it.</summary>
    public ExternalLine CreateExternalLine(Gateway gateway, string number)
    {
        var line = NewDN<ExternalLine>(number);
        line.Gateway = gateway;
        return line;
    }

    /// <summary>A new group with the given roles and the next free group number (GRP0001...).</summary>
    public Group CreateGroup(string name, RoleDescription[] roles)
    {
        var used = Root.GetAll<Group>().Select(g => g.Number).ToHashSet();
        var group = NewDN<Group>(Enumerable.Range(1, 9999).Select(i => $"GRP{i:D4}").First(n => !used.Contains(n)));
        group.Name = name;
        group.Roles = roles;
        return group;
    }

    /// <summary>A new rule, not saved, with an empty name.</summary>
    public OutboundRule CreateOutboundRule()
    {
        var rule = Root.New<OutboundRule>();
        rule.Name = "";
        return rule;
    }

    public PhoneBookEntry CreatePhoneBookEntry() => Root.New<PhoneBookEntry>();

    public PhoneBookEntry[] GetPhoneBookEntries() => Root.GetAll<PhoneBookEntry>().Where(e => e.OwnerDN == 0).ToArray();

    /// <summary>
    /// Company phone book contacts with a number matching <paramref name="number"/> (digits only):
    /// the last PHONEBOOK_MIN_MATCH digits equal, or all digits when that is not set; at most
    /// <paramref name="max"/>.
    /// </summary>
    public IEnumerable<PhoneBookEntry> FindContacts(string number, uint max)
    {
        return Match(Root, GetPhoneBookEntries(), number, max);
    }

    /// <summary>The entries with a number matching <paramref name="number"/> as FindContacts matches them.</summary>
    internal static IEnumerable<PhoneBookEntry> Match(PhoneSystem root, IEnumerable<PhoneBookEntry> entries, string number, uint max)
    {
        static string Digits(string text) => new((text ?? "").Where(char.IsAsciiDigit).ToArray());
        int.TryParse(root.GetParameterValue("PHONEBOOK_MIN_MATCH"), out var minMatch);
        string Tail(string digits) => minMatch > 0 && digits.Length > minMatch ? digits[^minMatch..] : digits;
        var wanted = Tail(Digits(number));
        bool Matches(PhoneBookEntry e) => wanted.Length > 0 && new[]
        {
            e.PhoneNumber, e.AddressNumberOrData0, e.AddressNumberOrData1, e.AddressNumberOrData2, e.AddressNumberOrData3,
            e.AddressNumberOrData4, e.AddressNumberOrData6, e.AddressNumberOrData7, e.AddressNumberOrData8, e.AddressNumberOrData9,
        }.Any(n => Tail(Digits(n)) == wanted);
        return entries.Where(Matches).Take((int)Math.Min(max, int.MaxValue)).ToArray();
    }

    /// <summary>
    /// The first number not used by a DN, counting up from <paramref name="startsFrom"/> padded
    /// with zeros to <paramref name="length"/> digits, within that many digits; empty when none is left.
    /// </summary>
    public string GetNextAvailableDN(string startsFrom, int length = 0)
    {
        var candidate = startsFrom.PadRight(Math.Max(length, startsFrom.Length), '0');
        if (candidate.Length == 0 || !candidate.All(char.IsAsciiDigit)) return string.Empty;
        var used = Root.GetAll<DN>().Select(d => d.Number).ToHashSet();
        var width = candidate.Length;
        for (var n = long.Parse(candidate); n.ToString().Length <= width; n++)
        {
            var number = n.ToString("D" + width);
            if (!used.Contains(number)) return number;
        }
        return string.Empty;
    }

    public Group[] Groups => Root.GetAll<Group>();

    /// <summary>A new route point (call flow app or API app) running <paramref name="script"/>.</summary>
    public TenantProperty GetPropertyByName(string name) => GetPropertyObject<TenantProperty>(name);

    public void DeleteProperty(string name)
    {
        if (RemoveProperty(name))
            Save();
    }
}
