/*
 * Carries the new schedule options with a change event; only this assembly can create it.
 */
using System;

namespace ProductUpdater.Schedule;

public class ScheduleChangedNotificationEventArgs : EventArgs
{
    public ScheduleOptions Options { get; }

    internal ScheduleChangedNotificationEventArgs(ScheduleOptions options)
    {
        Options = options;
    }
}
