/*
 * Holds one category's schedule, either an interval or weekdays with a time of day, plus an
 * enabled flag, and compares schedules by value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProductUpdater.Schedule;

public class ScheduleOptions
{
    public ScheduleType ScheduleType { get; set; }
    /// <summary>
    /// Set only by the interval constructor; it is zero otherwise.
    /// </summary>
    public TimeSpan Interval { get; }
    public List<DayOfWeek> Days { get; }
    public Time Time { get; set; }
    public bool Enabled { get; set; }

    public ScheduleOptions()
    {
        ScheduleType = ScheduleType.None;
        Days = new List<DayOfWeek>();
        Time = new Time();
    }

    public ScheduleOptions(TimeSpan interval)
        : this()
    {
        ScheduleType = ScheduleType.Interval;
        Interval = interval;
    }

    public ScheduleOptions(ScheduleType type, IEnumerable<DayOfWeek> days, Time time)
        : this()
    {
        ScheduleType = type;
        Days.AddRange(days);
        Time = time;
    }

    public override bool Equals(object? obj)
    {
        if (obj is not ScheduleOptions other) return false;
        // Days are compared in order, so the same weekdays listed in a different order are
        // unequal.
        return ScheduleType.Equals(other.ScheduleType)
            && Interval.Equals(other.Interval)
            && Days.SequenceEqual(other.Days)
            && Time.Equals(other.Time)
            && Enabled.Equals(other.Enabled);
    }

    public override int GetHashCode()
    {
        // Hashes only the type, which equal instances always share.
        return ScheduleType.GetHashCode();
    }
}
