/*
 * Holds a group's report schedule, its number, execution time and time zone; HasSameContents
 * ignores seconds and smaller parts of ExecutionTime, so 08:30:15 and 08:30:45 count as equal.
 */
using System;
using SOLLAVEX.Configuration;

namespace _torreLin.ScheduledReports;

internal class GroupReportsConfiguration
{
    public required string Number { get; set; }
    public required TimeSpan ExecutionTime { get; set; }
    public required TimeZoneInfo TimeZoneInfo { get; set; }

    public bool HasSameContents(GroupReportsConfiguration otherConfig)
    {
        if (Number != otherConfig.Number)
            return false;

        if (ExecutionTime.Hours != otherConfig.ExecutionTime.Hours)
            return false;

        if (ExecutionTime.Minutes != otherConfig.ExecutionTime.Minutes)
            return false;

        if (!TimeZoneInfo.Equals(otherConfig.TimeZoneInfo))
            return false;

        return true;
    }
}
