using System.Globalization;
using System.Xml.Linq;
using Backend.Tests.Part037;
using Integration.Exchange.Calendar;
using Quartz;
using SOLLAVEX.Configuration;
using Xunit;
using static Backend.Tests.Part037.EwsServer;
using static Backend.Tests.Part037.ExchangeHost;

namespace Backend.Tests.Part054;

/// <summary>A mailbox's calendar synced into the host's Quartz scheduler against a played mail server.</summary>
public sealed class ExchangeCalendarTests : IDisposable
{
    private const string Email = "cal054@example.test";
    private readonly List<OMObject> _objects = [];

    public ExchangeCalendarTests()
    {
        Instance.Wait();
    }

    public void Dispose()
    {
        foreach (var o in _objects)
            o.Delete();
        foreach (var name in new[] { "CDM_EX_URL", "CDM_EX_USER", "CDM_EX_PASS", "CDM_EX_CAL_LEGACYAWAY" })
            Ps.DeleteParameter(name);
    }

    private static string Utc(DateTime t) => t.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    private static XElement Item(string id, string type, DateTime start, DateTime end, string status = "OOF", XElement recurrence = null) =>
        new(T + "CalendarItem",
            new XElement(T + "ItemId", new XAttribute("Id", id)),
            new XElement(T + "Subject", "Trip " + id),
            new XElement(T + "Start", Utc(start)),
            new XElement(T + "End", Utc(end)),
            recurrence,
            new XElement(T + "LegacyFreeBusyStatus", status),
            new XElement(T + "CalendarItemType", type));

    private static XElement Recurrence(XElement pattern, DateTime start) =>
        new(T + "Recurrence", pattern,
            new XElement(T + "NoEndRecurrence", new XElement(T + "StartDate", start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "Z")));

    [Fact]
    public async Task CalendarItemsBecomeTriggersThatSwitchTheProfileAndAreClearedOnComplete()
    {
        var now = DateTime.Now;
        var weekly = now.Date.AddDays(3).AddHours(9);
        var monthly = new DateTime(now.Year, now.Month, 10, 8, 0, 0, DateTimeKind.Local).AddMonths(1);
        using var server = new EwsServer(op => op.Name.LocalName switch
        {
            "SyncFolderItems" => Success("SyncFolderItems",
                new XElement(M + "SyncState", "state-1"),
                new XElement(M + "IncludesLastItemInRange", "true"),
                new XElement(M + "Changes",
                    new XElement(T + "Create", Item("a1", "Single", now.AddSeconds(2), now.AddHours(1))),
                    new XElement(T + "Create", Item("busy", "Single", now.AddSeconds(2), now.AddHours(1), "Busy")),
                    new XElement(T + "Create", Item("r1", "RecurringMaster", weekly, weekly.AddHours(1))),
                    new XElement(T + "Create", Item("r2", "RecurringMaster", monthly, monthly.AddHours(1))))),
            "GetItem" => (string)op.Descendants(T + "ItemId").Single().Attribute("Id") == "r1"
                ? Success("GetItem", new XElement(M + "Items", Item("r1", "RecurringMaster", weekly, weekly.AddHours(1), "OOF",
                    Recurrence(new XElement(T + "WeeklyRecurrence", new XElement(T + "Interval", 2), new XElement(T + "DaysOfWeek", weekly.DayOfWeek.ToString())), weekly))))
                : Success("GetItem", new XElement(M + "Items", Item("r2", "RecurringMaster", monthly, monthly.AddHours(1), "WorkingElsewhere",
                    Recurrence(new XElement(T + "AbsoluteMonthlyRecurrence", new XElement(T + "Interval", 3), new XElement(T + "DayOfMonth", 10)), monthly)))),
            _ => null
        });
        Ps.SetParameter("CDM_EX_URL", server.Url);
        Ps.SetParameter("CDM_EX_USER", "svc");
        Ps.SetParameter("CDM_EX_PASS", "secret");
        Ps.SetParameter("CDM_EX_CAL_LEGACYAWAY", "Out of office");
        var ext = NewExtension(Email);
        ext.CurrentProfile = ext.FwdProfiles.First(p => p.Name == "Available");
        ext.Save();
        _objects.Add(ext);
        var scheduler = Resolve<IScheduler>();
        var jobKey = new JobKey("ChangeProfile", Email);

        var sync = new UserCalendarSync(scheduler, new Integration.Exchange.ExchangeCredentials(), Email, CancellationToken.None);
        await Until(() => scheduler.GetTriggersOfJob(jobKey).Result.Count == 3);

        // The busy item gets no trigger; the series are cron triggers under their interval calendars.
        var triggers = await scheduler.GetTriggersOfJob(jobKey);
        Assert.DoesNotContain(triggers, t => t.Key.Group == Email + "busy");
        var weeklyTrigger = Assert.IsAssignableFrom<ICronTrigger>(triggers.Single(t => t.Key.Group == Email + "r1"));
        Assert.Equal($"0 0 9 ? * {(int)weekly.DayOfWeek + 1}", weeklyTrigger.CronExpressionString);
        var weekCalendar = await scheduler.GetCalendar(weeklyTrigger.CalendarName);
        var weekStart = weekly.ToUniversalTime();
        Assert.True(weekCalendar.IsTimeIncluded(weekStart));
        Assert.False(weekCalendar.IsTimeIncluded(weekStart.AddDays(7)));
        Assert.True(weekCalendar.IsTimeIncluded(weekStart.AddDays(14)));
        Assert.False(weekCalendar.IsTimeIncluded(weekStart.AddDays(-1)));
        var nextWeek = weekCalendar.GetNextIncludedTimeUtc(weekStart.AddDays(7));
        Assert.InRange(nextWeek, weekStart.AddDays(14), weekStart.AddDays(15));

        var monthlyTrigger = Assert.IsAssignableFrom<ICronTrigger>(triggers.Single(t => t.Key.Group == Email + "r2"));
        Assert.Equal("0 0 8 10 * ?", monthlyTrigger.CronExpressionString);
        var monthCalendar = await scheduler.GetCalendar(monthlyTrigger.CalendarName);
        var monthStart = monthly.ToUniversalTime();
        Assert.True(monthCalendar.IsTimeIncluded(monthStart));
        Assert.False(monthCalendar.IsTimeIncluded(monthStart.AddMonths(1)));
        Assert.False(monthCalendar.IsTimeIncluded(monthStart.AddMonths(2)));
        Assert.True(monthCalendar.IsTimeIncluded(monthStart.AddMonths(3)));
        var third = monthStart.AddMonths(3);
        Assert.Equal(new DateTimeOffset(third.Year, third.Month, 1, 0, 0, 0, TimeSpan.Zero), monthCalendar.GetNextIncludedTimeUtc(monthStart.AddMonths(1)));

        // The out-of-office appointment starts: the extension takes the configured profile.
        await Until(() => ((Extension)Ps.GetDNByNumber(ext.Number)).CurrentProfile?.Name == "Out of office");

        await sync.Complete();
        Assert.False(await scheduler.CheckExists(jobKey));
        Assert.DoesNotContain(await scheduler.GetCalendarNames(), n => n.StartsWith(Email, StringComparison.Ordinal));
    }
}

/// <summary>The streaming notifier of a mailbox group against a played mail server.</summary>
public sealed class ExchangeNotifierTests : IDisposable
{
    public ExchangeNotifierTests()
    {
        Instance.Wait();
    }

    public void Dispose()
    {
        foreach (var name in new[] { "CDM_EX_URL", "CDM_EX_USER", "CDM_EX_PASS" })
            Ps.DeleteParameter(name);
    }

    private static string Mailbox(XElement op) =>
        (string)op.Parent!.Parent!.Descendants(T + "SmtpAddress").SingleOrDefault();

    [Fact]
    public async Task TheGroupIsSubscribedOnOneStreamAndANotificationResyncsTheUser()
    {
        string[] group = ["n1@example.test", "n2@example.test"];
        using var server = new EwsServer(op => op.Name.LocalName switch
        {
            "Subscribe" => Success("Subscribe", new XElement(M + "SubscriptionId", "sub-" + Mailbox(op)), new XElement(M + "Watermark", "w")),
            "GetStreamingEvents" => Success("GetStreamingEvents",
                new XElement(M + "Notifications",
                    new XElement(M + "Notification",
                        new XElement(T + "SubscriptionId", "sub-n2@example.test"),
                        new XElement(T + "ModifiedEvent", new XElement(T + "Watermark", "w2"), new XElement(T + "TimeStamp", "2026-01-01T00:00:00Z")))),
                new XElement(M + "ConnectionStatus", "Closed")),
            "SyncFolderItems" => Success("SyncFolderItems", new XElement(M + "SyncState", "s"), new XElement(M + "IncludesLastItemInRange", "true"), new XElement(M + "Changes")),
            "Unsubscribe" => Success("Unsubscribe"),
            _ => null
        });
        Ps.SetParameter("CDM_EX_URL", server.Url);
        Ps.SetParameter("CDM_EX_USER", "svc");
        Ps.SetParameter("CDM_EX_PASS", "secret");
        var scheduler = Resolve<IScheduler>();

        var notifier = new UserFreeBusyStatusNotifier(scheduler, new Integration.Exchange.ExchangeCredentials(), group, () => { }, CancellationToken.None);
        Assert.True(await scheduler.CheckExists(new JobKey("ReconnectJob", group[0])));
        // The reconnect job subscribes each mailbox as itself, then opens one stream for both.
        await Until(() => server.Operations("GetStreamingEvents").Count >= 1, 20);
        Assert.Equal(group, server.Operations("Subscribe").Select(Mailbox).Take(2));
        Assert.Equal(["sub-n1@example.test", "sub-n2@example.test"],
            server.Operations("GetStreamingEvents")[0].Descendants(T + "SubscriptionId").Select(x => x.Value));
        Assert.Equal(group[0], Mailbox(server.Operations("GetStreamingEvents")[0]));
        Assert.Equal("30", (string)server.Operations("GetStreamingEvents")[0].Element(M + "ConnectionTimeout"));
        // The notified mailbox is synced again: its calendar is read once more as that user.
        await Until(() => server.Operations("SyncFolderItems").Count(o => Mailbox(o) == group[1]) >= 3);
        Assert.Equal(2, server.Operations("SyncFolderItems").Count(o => Mailbox(o) == group[0]));
        Assert.Equal("s", (string)server.Operations("SyncFolderItems").Last(o => Mailbox(o) == group[1]).Element(M + "SyncState"));

        await notifier.Complete();
        Assert.False(await scheduler.CheckExists(new JobKey("ReconnectJob", group[0])));
        Assert.False(await scheduler.CheckExists(new JobKey("ChangeProfile", group[1])));
    }
}
