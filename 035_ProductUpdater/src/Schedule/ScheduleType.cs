/*
 * Lists the kinds of update schedule: none, interval, daily or monthly.
 */
namespace ProductUpdater.Schedule;

public enum ScheduleType
{
    None,
    Interval,
    Daily,
    Monthly,
    /// <summary>Daily on the schedule's days (the days make it weekly).</summary>
    Weekly = Daily,
}
