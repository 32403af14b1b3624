/*
 * Represents one daily time window and converts between arrays of such windows and the phone
 * system's weekly Schedule. Windows are ordered by day first and then by their midpoint.
 */
using System;
using System.Linq;
using SOLLAVEX.Configuration;

namespace ExtensionUtils;

public readonly struct TimeRange : IComparable
{
    public DayOfWeek Day { get; init; }
    public TimeSpan From { get; init; }
    public TimeSpan To { get; init; }

    /// <summary>
    /// Middle value for comparison.
    /// </summary>
    private TimeSpan Middle => From + TimeSpan.FromSeconds((To - From).TotalSeconds / 2);

    /// <summary>
    /// Compares day and middle value
    /// </summary>
    public int CompareTo(object? obj)
    {
        if (obj == null) return 1;
        // Any argument that is not a TimeRange throws InvalidCastException. Days order by enum
        // value, Sunday first. Windows of 08:00–12:00 and 09:00–11:00 on the same day compare as
        // equal, because only their midpoints are compared.
        var range = (TimeRange)obj;
        var result = Day.CompareTo(range.Day);
        return result == 0 ? Middle.CompareTo(range.Middle) : result;
    }

    /// <summary>
    /// Convert to <see cref="TimeRange" />[], but not the same as TimeRange::Restrictions.
    /// </summary>
    /// <param name="schedule">Schedule object.</param>
    /// <returns><see cref="TimeRange" />[].</returns>
    public static TimeRange[] FromSchedule(Schedule schedule)
    {
        var list = new List<TimeRange>();

        foreach (var kv in schedule)
        {
            var day = kv.Key;
            // Each day's list becomes one entry per window, in the schedule's order.
            var ranges = kv.Value.Select(x => new TimeRange { Day = day, From = x.begin, To = x.end }).ToList();
            list.AddRange(ranges);
        }

        return [.. list];
    }

    public static Schedule ToSchedule(TimeRange[] ranges, RuleHoursType shedulehourstype)
    {
        // The hours type comes from the root configuration. The ranges are added as given, without
        // sorting or merging.
        var schedule = new Schedule(PhoneSystem.Root.GetRuleHourTypeByType(shedulehourstype));

        foreach (var key in ranges)
            schedule.Add(key.Day, key.From, key.To);

        return schedule;
    }
}
