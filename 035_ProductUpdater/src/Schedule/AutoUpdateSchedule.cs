/*
 * Holds per-category schedule options, starting empty rather than null.
 */
using System;

namespace ProductUpdater.Schedule;

public class AutoUpdateSchedule
{
    public ScheduledOptionsForCategory[] Options { get; set; } = Array.Empty<ScheduledOptionsForCategory>();
}
