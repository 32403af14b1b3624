/*
 * Reads and writes the automatic update schedule, and raises Updated with schedule-change
 * notification arguments.
 */
using System.Diagnostics.CodeAnalysis;

namespace ProductUpdater.Schedule;

public interface  IUpdateScheduleRepository
{
    AutoUpdateSchedule ReadSchedule();
    void WriteSchedule(AutoUpdateSchedule schedule);
    
    event EventHandler<ScheduleChangedNotificationEventArgs> Updated;
}
