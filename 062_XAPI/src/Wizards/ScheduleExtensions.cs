/*
 * Converts business-hours schedules between the stored Schedule and the API XSchedule, flattening
 * each day's period list into one XPeriod array and back. Both directions share ADay: a period
 * ending at 24:00 is sent as a zero stop, and an incoming midnight stop is stored as 24:00 again,
 * so a period running to the end of the day round-trips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLLAVEX.Configuration;
using XAPI.Models;

namespace XAPI.Wizards;

internal static class ScheduleExtensions
{
    private static readonly TimeSpan ADay = TimeSpan.FromDays(1);

    public static XSchedule ToXAPI(this Schedule hours)
    {
        return new XSchedule
        {
            Type = hours.HoursType.Type,
            IgnoreHolidays = hours.IgnoreHolidays,
            Periods = hours.SelectMany(pair =>
                {
                    var (dayOfWeek, value) = pair;
                    return value.Select(period => new XPeriod
                    {
                        DayOfWeek = dayOfWeek,
                        Start = period.begin,
                        Stop = (period.end == ADay) ? TimeSpan.Zero : period.end
                    });
                })
                .ToArray()
        };
    }

    public static Schedule ToPhoneSystem(this XSchedule hours)
    {
        var schedule = new Schedule(hours.Type.Value)
            { IgnoreHolidays = hours.IgnoreHolidays.GetValueOrDefault() };
        // Null Periods yields a schedule with no periods and a missing IgnoreHolidays becomes
        // false; a stop of TimeOfDay.MinValue is read as ADay, so 18:00–00:00 is stored as
        // 18:00–24:00.
        if (hours.Periods is not null)
            foreach (var period in hours.Periods)
                schedule.Add(period.DayOfWeek, period.Start, period.Stop == Microsoft.OData.Edm.TimeOfDay.MinValue ? ADay : period.Stop);
        return schedule;
    }
}
