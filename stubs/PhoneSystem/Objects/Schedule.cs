// Stand-in for the configuration object model: weekly hours (time windows per day) of a given
// kind. A schedule of kind OfficeHours stands for the tenant's office hours.
using System.Collections;
using System.Text.Json.Nodes;

namespace SOLLAVEX.Configuration;

public class Schedule : IEnumerable<KeyValuePair<DayOfWeek, (TimeSpan begin, TimeSpan end)[]>>
{
    private readonly SortedDictionary<DayOfWeek, List<(TimeSpan begin, TimeSpan end)>> days = new();

    public RuleHoursType Type { get; set; }

    public Schedule(RuleHoursType type) => Type = type;

    /// <summary>A schedule of a fixed kind: AlwaysMatch is open every hour of every day.</summary>
    public Schedule(SetAs kind, int reserved) : this(RuleHoursType.Open)
    {
        if (kind == SetAs.AlwaysMatch)
            foreach (var day in Enum.GetValues<DayOfWeek>())
                Add(day, TimeSpan.Zero, TimeSpan.FromDays(1));
    }

    /// <summary>The kind of the schedule.</summary>
    public RuleHourType HoursType => new(Type);

    public void Add(DayOfWeek day, TimeSpan begin, TimeSpan end)
    {
        if (!days.TryGetValue(day, out var list))
            days[day] = list = new();
        list.Add((begin, end));
    }

    public void Add(DayOfWeek day, PeriodOfDay period) => Add(day, period.begin, period.end);

    /// <summary>True when the time falls in a window; an OfficeHours schedule uses the given office hours.</summary>
    public bool IsActiveTime(DateTime time, Schedule officeHours)
    {
        var schedule = Type == RuleHoursType.OfficeHours && officeHours != null && officeHours != this ? officeHours : this;
        return schedule.days.TryGetValue(time.DayOfWeek, out var list)
            && list.Any(w => time.TimeOfDay >= w.begin && time.TimeOfDay < w.end);
    }

    /// <summary>True when the time falls in a window of this schedule itself.</summary>
    public bool IsActiveTime(DateTime time) => IsActiveTime(time, (Schedule)null);

    /// <summary>An OfficeHours schedule follows <paramref name="officeHours"/>, which may itself follow <paramref name="tenantHours"/>.</summary>
    public bool IsActiveTime(DateTime time, Schedule officeHours, Schedule tenantHours) =>
        IsActiveTime(time, officeHours == null || officeHours.Type == RuleHoursType.OfficeHours ? tenantHours : officeHours);

    /// <summary>
    /// An OfficeHours schedule follows the first of <paramref name="parents"/>, which may follow the next
    /// (an extension's hours after its group's, then the tenant's).
    /// </summary>
    public bool IsActiveTime(DateTime time, Schedule[] parents) =>
        parents.Length == 0 ? IsActiveTime(time) : IsActiveTime(time, parents[0], parents.Length > 1 ? parents[1] : null);

    /// <summary>One time window of a day.</summary>
    public struct PeriodOfDay
    {
        public TimeSpan begin;
        public TimeSpan end;

        public PeriodOfDay(TimeSpan begin, TimeSpan end) => (this.begin, this.end) = (begin, end);

        public static implicit operator PeriodOfDay((TimeSpan begin, TimeSpan end) window) => new() { begin = window.begin, end = window.end };
    }

    /// <summary>The number of days with time windows (0: an empty schedule).</summary>
    public int Count => days.Count;

    /// <summary>Holidays do not change these hours.</summary>
    public bool IgnoreHolidays { get; set; }

    public IEnumerator<KeyValuePair<DayOfWeek, (TimeSpan begin, TimeSpan end)[]>> GetEnumerator() =>
        days.Select(d => KeyValuePair.Create(d.Key, d.Value.ToArray())).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    internal static Schedule FromNode(JsonNode node)
    {
        if (node is not JsonObject o) return null;
        var schedule = new Schedule(Enum.Parse<RuleHoursType>((string)o["Type"]));
        foreach (var (day, windows) in o["Days"]!.AsObject())
            foreach (var w in windows!.AsArray())
                schedule.Add(Enum.Parse<DayOfWeek>(day), TimeSpan.Parse((string)w![0]), TimeSpan.Parse((string)w[1]));
        return schedule;
    }

    internal JsonObject ToNode()
    {
        var daysNode = new JsonObject();
        foreach (var (day, windows) in days)
            daysNode[day.ToString()] = new JsonArray(windows.Select(w => (JsonNode)new JsonArray(w.begin.ToString("c"), w.end.ToString("c"))).ToArray());
        return new JsonObject { ["Type"] = Type.ToString(), ["Days"] = daysNode };
    }
}
