// Stand-in for the configuration object model: a holiday (a day range with start and end times,
// every year when recurrent) of the tenant or of a group.
namespace SOLLAVEX.Configuration;

public class OfficeHoliday : OMObject
{
    public override string EntityName => "HOLIDAY";

    public string Name { get => Get<string>(); set => Set(value); }

    public byte Day { get => Get<byte>(); set => Set(value); }

    public byte Month { get => Get<byte>(); set => Set(value); }

    public ushort Year { get => Get<ushort>(); set => Set(value); }

    public byte DayEnd { get => Get<byte>(); set => Set(value); }

    public byte MonthEnd { get => Get<byte>(); set => Set(value); }

    public ushort YearEnd { get => Get<ushort>(); set => Set(value); }

    public TimeSpan TimeOfStartDate { get => Get<TimeSpan>(); set => Set(value); }

    public TimeSpan TimeOfEndDate { get => Get<TimeSpan>(); set => Set(value); }

    public bool IsRecurrent { get => Get<bool>(); set => Set(value); }

    /// <summary>Prompt played during the holiday.</summary>
    public string HolidayPrompt { get => Get<string>(); set => Set(value); }

    internal bool Covers(DateTime time)
    {
        var start = new DateTime(IsRecurrent ? time.Year : Year, Month, Day) + TimeOfStartDate;
        var end = new DateTime(IsRecurrent ? time.Year : YearEnd, MonthEnd, DayEnd) + TimeOfEndDate;
        return time >= start && time < end;
    }

    /// <summary>The group whose holiday this is; null for a holiday of the tenant.</summary>
    public Group GetOwner() => Root.GetAll<Group>().FirstOrDefault(g => g.OfficeHolidays.Any(h => h.ID == ID));
}
