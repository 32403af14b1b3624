/*
 * Lists the kinds of update schedule: none, interval, daily or monthly.
 */
namespace ProductUpdater.Schedule;

public enum ScheduleType
{
    None,
    Interval,
    Daily,
    Monthly
}
