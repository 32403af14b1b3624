/*
 * Checks that the week and month interval calendars come back from the shared host's Quartz
 * scheduler with their rules intact, alone and as the base of a holiday calendar. Stored adds each
 * calendar under a unique name, reads it back and deletes it, and the tests then probe inclusion
 * around the series start.
 */
using Integration.Exchange.Calendar;
using Quartz;
using Quartz.Impl.Calendar;
using Xunit;
using static Backend.Tests.Part037.ExchangeHost;

namespace Backend.Tests.Part054;

/// <summary>
/// The interval calendars that series repeating every n weeks or months run under, stored in the
/// host's scheduler as the calendar sync stores them (the scheduler keeps a copy).
/// </summary>
public sealed class ExchangeCalendarTests
{
    public ExchangeCalendarTests()
    {
        // Blocks until the shared host is ready, before any scheduler is resolved.
        Instance.Wait();
    }

    /// <summary>
    /// Adds the calendar with replace true and without updating triggers, under a fresh GUID name.
    /// The finally deletes it even when reading back fails.
    /// </summary>
    private static async Task<ICalendar> Stored(BaseCalendar calendar)
    {
        var scheduler = Resolve<IScheduler>();
        var name = "test054-" + Guid.NewGuid().ToString("N");
        await scheduler.AddCalendar(name, calendar, true, false);
        try
        {
            return await scheduler.GetCalendar(name);
        }
        finally
        {
            await scheduler.DeleteCalendar(name);
        }
    }

    [Fact]
    public async Task EveryOtherWeekFromTheSeriesStart()
    {
        var start = new DateTime(2027, 3, 1, 9, 0, 0, DateTimeKind.Utc);
        // Interval 2 includes weeks 0, 2, 4… from the start: days 0–6 and 14 are in, days 7–13 are
        // out, and the day before the start is out.
        var week = await Stored(new WeekIntervalCalendar(start, 2));

        Assert.IsType<WeekIntervalCalendar>(week);
        Assert.False(week.IsTimeIncluded(start.AddDays(-1)));
        Assert.True(week.IsTimeIncluded(start));
        Assert.True(week.IsTimeIncluded(start.AddDays(6)));
        Assert.False(week.IsTimeIncluded(start.AddDays(7)));
        Assert.False(week.IsTimeIncluded(start.AddDays(10)));
        Assert.True(week.IsTimeIncluded(start.AddDays(14)));
        // From day 8, in an excluded week, the next included time lies in the week starting at day
        // 14.
        var next = week.GetNextIncludedTimeUtc(start.AddDays(8));
        Assert.InRange(next, start.AddDays(14), start.AddDays(15));

        // Under a holiday calendar (deleted occurrences), both rules apply.
        var holidays = new HolidayCalendar { CalendarBase = new WeekIntervalCalendar(start, 2) };
        // Only day 14 is excluded by date. Day 28 is week 4, so it is still included.
        holidays.AddExcludedDate(start.AddDays(14).Date);
        var both = await Stored(holidays);
        Assert.True(both.IsTimeIncluded(start));
        Assert.False(both.IsTimeIncluded(start.AddDays(7)));
        Assert.False(both.IsTimeIncluded(start.AddDays(14)));
        Assert.True(both.IsTimeIncluded(start.AddDays(28)));
    }

    [Fact]
    public async Task EveryThirdMonthFromTheSeriesStart()
    {
        var start = new DateTime(2027, 1, 10, 8, 0, 0, DateTimeKind.Utc);
        // Interval 3 includes months 0, 3, 6…, so months 3 and 12 are in and months 1 and 2 are
        // out.
        var month = await Stored(new MonthIntervalCalendar(start, 3));

        Assert.IsType<MonthIntervalCalendar>(month);
        Assert.False(month.IsTimeIncluded(start.AddDays(-1)));
        Assert.True(month.IsTimeIncluded(start));
        Assert.True(month.IsTimeIncluded(start.AddDays(20)));
        Assert.False(month.IsTimeIncluded(start.AddMonths(1)));
        Assert.False(month.IsTimeIncluded(start.AddMonths(2)));
        Assert.True(month.IsTimeIncluded(start.AddMonths(3)));
        Assert.True(month.IsTimeIncluded(start.AddMonths(12)));
        // The search moves to the first day of the next included month.
        Assert.Equal(new DateTimeOffset(2027, 4, 1, 0, 0, 0, TimeSpan.Zero), month.GetNextIncludedTimeUtc(start.AddMonths(1)));
        // Equality compares start and interval, so only the calendars with the same interval are
        // equal.
        Assert.Equal(new MonthIntervalCalendar(start, 3), new MonthIntervalCalendar(start, 3));
        Assert.NotEqual(new MonthIntervalCalendar(start, 3), new MonthIntervalCalendar(start, 2));
    }
}
