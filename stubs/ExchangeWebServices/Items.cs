/*
 * Stand-in for the Exchange web services client: ids, folders and items (contacts, appointments)
 * read from EWS answers. A property the request asked for is loaded (null when the server left it
 * out); reading one that was neither asked for nor returned throws ServiceObjectPropertyException.
 */
using System.Globalization;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data;

public abstract class ServiceId
{
    protected ServiceId(string uniqueId, string changeKey = null)
    {
        UniqueId = uniqueId;
        ChangeKey = changeKey;
    }

    public string UniqueId { get; }

    public string ChangeKey { get; }

    public override string ToString() => UniqueId;
}

public sealed class ItemId : ServiceId
{
    public ItemId(string uniqueId) : base(uniqueId)
    {
    }

    internal ItemId(string uniqueId, string changeKey) : base(uniqueId, changeKey)
    {
    }

    internal static ItemId FromXml(XElement e) =>
        e == null ? null : new ItemId((string)e.Attribute("Id"), (string)e.Attribute("ChangeKey"));

    /// <summary>
    /// Only the Id attribute is written here, so a ChangeKey read from an answer is not sent back;
    /// the real ItemId also writes its ChangeKey attribute when it has one.
    /// </summary>
    internal XElement ToXml() => new(Soap.T + "ItemId", new XAttribute("Id", UniqueId));
}

public sealed class FolderId : ServiceId
{
    public FolderId(string uniqueId) : base(uniqueId)
    {
    }

    public FolderId(WellKnownFolderName folderName) : base(null)
    {
        FolderName = folderName;
    }

    public WellKnownFolderName? FolderName { get; }

    public static implicit operator FolderId(WellKnownFolderName folderName) => new(folderName);

    internal XElement ToXml() => FolderName is { } name
        ? new XElement(Soap.T + "DistinguishedFolderId", new XAttribute("Id", name.ToString().ToLowerInvariant()))
        : new XElement(Soap.T + "FolderId", new XAttribute("Id", UniqueId));

    public override string ToString() => FolderName?.ToString() ?? UniqueId;
}

public class Folder
{
    public FolderId Id { get; internal set; }

    public string DisplayName { get; internal set; }

    internal static Folder FromXml(XElement e) => new()
    {
        Id = new FolderId((string)e.Element(Soap.T + "FolderId")?.Attribute("Id")),
        DisplayName = (string)e.Element(Soap.T + "DisplayName")
    };
}

public class Item
{
    private readonly Dictionary<string, object> values = new();

    public ItemId Id => Get<ItemId>("ItemId");

    public string Subject => Get<string>("Subject");

    public string WebClientEditFormQueryString => Get<string>("WebClientEditFormQueryString");

    public string WebClientReadFormQueryString => Get<string>("WebClientReadFormQueryString");

    protected T Get<T>(string name)
    {
        if (values.TryGetValue(name, out var value))
        {
            return (T)value;
        }
        throw new ServiceObjectPropertyException(name);
    }

    internal void Set(string name, object value) => values[name] = value;

    /// <summary>Reads an item element of an answer: the asked-for properties, then what the element holds.</summary>
    internal static Item FromXml(XElement e, PropertySet requested)
    {
        Item item = e.Name.LocalName switch
        {
            "Contact" => new Contact(),
            "CalendarItem" => new Appointment(),
            _ => new Item()
        };
        foreach (var property in requested?.Simple ?? Enumerable.Empty<PropertyDefinition>())
        {
            item.Set(property.Name, null);
        }
        item.Set("ItemId", ItemId.FromXml(e.Element(Soap.T + "ItemId")));
        item.Read(e);
        return item;
    }

    internal virtual void Read(XElement e)
    {
        foreach (var name in new[] { "Subject", "WebClientEditFormQueryString", "WebClientReadFormQueryString" })
        {
            if (e.Element(Soap.T + name) is { } value)
            {
                Set(name, value.Value);
            }
        }
    }
}

public sealed class EmailAddress
{
    public EmailAddress(string name, string address)
    {
        Name = name;
        Address = address;
    }

    public string Name { get; }

    public string Address { get; }
}

public sealed class PhoneNumberDictionary
{
    private readonly Dictionary<PhoneNumberKey, string> entries = new();

    public bool TryGetValue(PhoneNumberKey key, out string phoneNumber) => entries.TryGetValue(key, out phoneNumber);

    internal void Read(XElement e)
    {
        foreach (var entry in e?.Elements(Soap.T + "Entry") ?? [])
        {
            if (Enum.TryParse<PhoneNumberKey>((string)entry.Attribute("Key"), out var key))
            {
                entries[key] = entry.Value;
            }
        }
    }
}

public sealed class EmailAddressDictionary
{
    private readonly Dictionary<EmailAddressKey, EmailAddress> entries = new();

    public bool TryGetValue(EmailAddressKey key, out EmailAddress emailAddress) => entries.TryGetValue(key, out emailAddress);

    internal void Read(XElement e)
    {
        foreach (var entry in e?.Elements(Soap.T + "Entry") ?? [])
        {
            if (Enum.TryParse<EmailAddressKey>((string)entry.Attribute("Key"), out var key))
            {
                entries[key] = new EmailAddress((string)entry.Attribute("Name"), entry.Value);
            }
        }
    }
}

public sealed class Contact : Item
{
    public string GivenName => Get<string>("GivenName");

    public string Surname => Get<string>("Surname");

    public string CompanyName => Get<string>("CompanyName");

    /// <summary>
    /// PhoneNumbers and EmailAddresses can always be read here, and stay empty when the answer held
    /// none; the real Contact throws ServiceObjectPropertyException for them when they were not
    /// loaded.
    /// </summary>
    public PhoneNumberDictionary PhoneNumbers { get; } = new();

    public EmailAddressDictionary EmailAddresses { get; } = new();

    internal override void Read(XElement e)
    {
        base.Read(e);
        foreach (var name in new[] { "GivenName", "Surname", "CompanyName" })
        {
            if (e.Element(Soap.T + name) is { } value)
            {
                Set(name, value.Value);
            }
        }
        PhoneNumbers.Read(e.Element(Soap.T + "PhoneNumbers"));
        EmailAddresses.Read(e.Element(Soap.T + "EmailAddresses"));
    }

    /// <summary>A contact of a name resolution: every contact property is loaded.</summary>
    internal static Contact FromResolution(XElement contact, ItemId id)
    {
        var result = new Contact();
        foreach (var name in new[] { "Subject", "WebClientEditFormQueryString", "WebClientReadFormQueryString", "GivenName", "Surname", "CompanyName" })
        {
            result.Set(name, null);
        }
        result.Set("ItemId", id);
        result.Read(contact);
        return result;
    }
}

public sealed class OccurrenceInfo
{
    public ItemId ItemId { get; internal set; }

    public DateTime Start { get; internal set; }

    public DateTime End { get; internal set; }

    public DateTime OriginalStart { get; internal set; }
}

public sealed class OccurrenceInfoCollection : List<OccurrenceInfo>
{
}

public sealed class DeletedOccurrenceInfo
{
    public DateTime OriginalStart { get; internal set; }
}

public sealed class DeletedOccurrenceInfoCollection : List<DeletedOccurrenceInfo>
{
}

public sealed class Appointment : Item
{
    public DateTime Start => Get<DateTime>("Start");

    public DateTime End => Get<DateTime>("End");

    public LegacyFreeBusyStatus LegacyFreeBusyStatus => Get<LegacyFreeBusyStatus>("LegacyFreeBusyStatus");

    public AppointmentType AppointmentType => Get<AppointmentType>("CalendarItemType");

    public Recurrence Recurrence => Get<Recurrence>("Recurrence");

    public OccurrenceInfoCollection ModifiedOccurrences => Get<OccurrenceInfoCollection>("ModifiedOccurrences");

    public DeletedOccurrenceInfoCollection DeletedOccurrences => Get<DeletedOccurrenceInfoCollection>("DeletedOccurrences");

    /// <summary>Loads the appointment with the given properties (EWS GetItem).</summary>
    public static async Task<Appointment> Bind(ExchangeService service, ItemId id, PropertySet propertySet)
    {
        var message = await service.Send(
            new XElement(Soap.M + "GetItem",
                propertySet.ToXml(Soap.M + "ItemShape"),
                new XElement(Soap.M + "ItemIds", id.ToXml()))).ConfigureAwait(false);
        var element = message.Element(Soap.M + "Items")?.Elements().FirstOrDefault()
                      ?? throw new ServiceResponseException("The item was not returned.", "ErrorItemNotFound");
        return Item.FromXml(element, propertySet) as Appointment
               ?? throw new ServiceResponseException("The item is not an appointment.", "ErrorInvalidIdNotAnItemAttachmentId");
    }

    internal override void Read(XElement e)
    {
        base.Read(e);
        if (e.Element(Soap.T + "Start") is { } start) Set("Start", Soap.Date(start.Value));
        if (e.Element(Soap.T + "End") is { } end) Set("End", Soap.Date(end.Value));
        if (e.Element(Soap.T + "LegacyFreeBusyStatus") is { } status) Set("LegacyFreeBusyStatus", Enum.Parse<LegacyFreeBusyStatus>(status.Value));
        if (e.Element(Soap.T + "CalendarItemType") is { } type) Set("CalendarItemType", Enum.Parse<AppointmentType>(type.Value));
        if (e.Element(Soap.T + "Recurrence") is { } recurrence) Set("Recurrence", Recurrence.FromXml(recurrence));
        if (e.Element(Soap.T + "ModifiedOccurrences") is { } modified)
        {
            var list = new OccurrenceInfoCollection();
            list.AddRange(modified.Elements(Soap.T + "Occurrence").Select(o => new OccurrenceInfo
            {
                ItemId = ItemId.FromXml(o.Element(Soap.T + "ItemId")),
                Start = Soap.Date((string)o.Element(Soap.T + "Start")),
                End = Soap.Date((string)o.Element(Soap.T + "End")),
                OriginalStart = Soap.Date((string)o.Element(Soap.T + "OriginalStart"))
            }));
            Set("ModifiedOccurrences", list);
        }
        if (e.Element(Soap.T + "DeletedOccurrences") is { } deleted)
        {
            var list = new DeletedOccurrenceInfoCollection();
            list.AddRange(deleted.Elements(Soap.T + "DeletedOccurrence").Select(o => new DeletedOccurrenceInfo
            {
                OriginalStart = Soap.Date((string)o.Element(Soap.T + "Start"))
            }));
            Set("DeletedOccurrences", list);
        }
    }
}

/// <summary>A recurrence pattern of a recurring master, read from its EWS Recurrence element.</summary>
public abstract class Recurrence
{
    public DateTime StartDate { get; private set; }

    public DateTime? EndDate { get; private set; }

    public abstract class IntervalPattern : Recurrence
    {
        public int Interval { get; internal set; }
    }

    public sealed class DailyPattern : IntervalPattern
    {
    }

    public sealed class WeeklyPattern : IntervalPattern
    {
        public IList<DayOfTheWeek> DaysOfTheWeek { get; } = new List<DayOfTheWeek>();
    }

    public sealed class MonthlyPattern : IntervalPattern
    {
        public int DayOfMonth { get; internal set; }
    }

    public sealed class RelativeMonthlyPattern : IntervalPattern
    {
        public DayOfTheWeek DayOfTheWeek { get; internal set; }

        public DayOfTheWeekIndex DayOfTheWeekIndex { get; internal set; }
    }

    public sealed class YearlyPattern : Recurrence
    {
        public Month Month { get; internal set; }

        public int DayOfMonth { get; internal set; }
    }

    public sealed class RelativeYearlyPattern : Recurrence
    {
        public Month Month { get; internal set; }

        public DayOfTheWeek DayOfTheWeek { get; internal set; }

        public DayOfTheWeekIndex DayOfTheWeekIndex { get; internal set; }
    }

    internal static Recurrence FromXml(XElement e)
    {
        var pattern = e.Elements().FirstOrDefault(x => x.Name.LocalName.EndsWith("Recurrence", StringComparison.Ordinal)
                                                        && x.Name.LocalName is not ("EndDateRecurrence" or "NoEndRecurrence" or "NumberedRecurrence"));
        int Int(string name) => int.Parse((string)pattern.Element(Soap.T + name) ?? "1", CultureInfo.InvariantCulture);
        DayOfTheWeek Day() => Enum.Parse<DayOfTheWeek>(((string)pattern.Element(Soap.T + "DaysOfWeek")).Split(' ', StringSplitOptions.RemoveEmptyEntries)[0]);
        DayOfTheWeekIndex Index() => Enum.Parse<DayOfTheWeekIndex>((string)pattern.Element(Soap.T + "DayOfWeekIndex"));
        Month TheMonth() => Enum.Parse<Month>((string)pattern.Element(Soap.T + "Month"));

        // Regeneration patterns such as DailyRegeneration do not end in "Recurrence", so they
        // leave pattern null and reach the throw here; the real library reads them into its
        // regeneration pattern classes.
        Recurrence result = pattern?.Name.LocalName switch
        {
            "DailyRecurrence" => new DailyPattern { Interval = Int("Interval") },
            "WeeklyRecurrence" => new WeeklyPattern { Interval = Int("Interval") },
            "AbsoluteMonthlyRecurrence" => new MonthlyPattern { Interval = Int("Interval"), DayOfMonth = Int("DayOfMonth") },
            "RelativeMonthlyRecurrence" => new RelativeMonthlyPattern { Interval = Int("Interval"), DayOfTheWeek = Day(), DayOfTheWeekIndex = Index() },
            "AbsoluteYearlyRecurrence" => new YearlyPattern { Month = TheMonth(), DayOfMonth = Int("DayOfMonth") },
            "RelativeYearlyRecurrence" => new RelativeYearlyPattern { Month = TheMonth(), DayOfTheWeek = Day(), DayOfTheWeekIndex = Index() },
            _ => throw new ServiceResponseException("Unsupported recurrence pattern.", "ErrorInvalidRecurrence")
        };
        if (result is WeeklyPattern weekly)
        {
            foreach (var day in ((string)pattern.Element(Soap.T + "DaysOfWeek") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                weekly.DaysOfTheWeek.Add(Enum.Parse<DayOfTheWeek>(day));
            }
        }
        var range = e.Elements().FirstOrDefault(x => x.Name.LocalName is "EndDateRecurrence" or "NoEndRecurrence" or "NumberedRecurrence");
        if ((string)range?.Element(Soap.T + "StartDate") is { } startDate)
        {
            result.StartDate = Soap.Date(startDate);
        }
        // A NumberedRecurrence keeps only its start date here, and EndDate stays null. The count
        // of occurrences is dropped, while the real Recurrence exposes it as NumberOfOccurrences.
        if (range?.Name.LocalName == "EndDateRecurrence")
        {
            result.EndDate = Soap.Date((string)range.Element(Soap.T + "EndDate"));
        }
        return result;
    }
}

public sealed class NameResolution
{
    public EmailAddress Mailbox { get; internal set; }

    public Contact Contact { get; internal set; }
}

public sealed class NameResolutionCollection : IEnumerable<NameResolution>
{
    private readonly List<NameResolution> items = new();

    internal NameResolutionCollection(IEnumerable<NameResolution> items) => this.items.AddRange(items);

    public int Count => items.Count;

    public IEnumerator<NameResolution> GetEnumerator() => items.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
