/*
 * Checks the mail-server connector inside the shared ExchangeHost: scheduling of the daily sync
 * from CDM_EX_TIME, the unlicensed run clearing synced phonebook entries, the calendar resync
 * stopping at the licence check, and the request error when nothing listens. Tests steer the
 * connector through phone-system parameters, setting CDM_EX_RESET to a new value after each
 * change. Every object a test creates goes into _objects, and Dispose deletes those objects
 * together with the parameters.
 */
using Integration.Exchange.Calendar;
using Integration.Exchange.Contacts;
using Microsoft.Exchange.WebServices.Data;
using QuareZa;
using Quartz;
using Quartz.Impl.Matchers;
using SOLLAVEX.Configuration;
using Xunit;
using static Backend.Tests.Part037.ExchangeHost;

namespace Backend.Tests.Part037;

public sealed class ExchangeConnectorTests : IDisposable
{
    private static readonly TriggerKey RecurringKey = new("SOLLAVEXRecurringSyncTrigger", "ExchangeConnectorService");
    private readonly List<OMObject> _objects = [];

    public ExchangeConnectorTests()
    {
        // Blocks until the shared host has started, so the connector and the scheduler exist
        // before any test uses them.
        Instance.Wait();
    }

    public void Dispose()
    {
        foreach (var o in _objects)
            o.Delete();
        foreach (var name in new[] { "CDM_EX_TIME", "CDM_EX_URL", "CDM_EX_RESET", "CDM_EX_CAL_ENABLED", "CDM_EX_USER", "CDM_EX_PASS" })
            Ps.DeleteParameter(name);
    }

    [Fact]
    public async Task DailySyncIsScheduledAtTheConfiguredTimeAndDroppedWhenTheTimeIsMalformed()
    {
        var scheduler = Resolve<IScheduler>();
        // Two digits, a space and two digits are read as 07:30, and 1815 below is read as 18:15;
        // 7:30 with a colon counts as malformed.
        Ps.SetParameter("CDM_EX_TIME", "07 30");
        Ps.SetParameter("CDM_EX_RESET", "1");
        var trigger = Assert.IsAssignableFrom<IDailyTimeIntervalTrigger>(await scheduler.GetTrigger(RecurringKey));
        Assert.Equal(new TimeOfDay(7, 30), trigger.StartTimeOfDay);
        Assert.Equal(new JobKey("SOLLAVEXExchangeConnector", "ExchangeConnectorService"), trigger.JobKey);
        // The next fire time, converted to local time, has the configured time of day, so the
        // setting is taken as local time.
        Assert.Equal(new TimeSpan(7, 30, 0), trigger.GetNextFireTimeUtc()!.Value.ToLocalTime().TimeOfDay);

        Ps.SetParameter("CDM_EX_TIME", "1815");
        Ps.SetParameter("CDM_EX_RESET", "2");
        trigger = Assert.IsAssignableFrom<IDailyTimeIntervalTrigger>(await scheduler.GetTrigger(RecurringKey));
        Assert.Equal(new TimeOfDay(18, 15), trigger.StartTimeOfDay);

        // A malformed time leaves no daily run; the durable job stays.
        Ps.SetParameter("CDM_EX_TIME", "7:30");
        Ps.SetParameter("CDM_EX_RESET", "3");
        Assert.Null(await scheduler.GetTrigger(RecurringKey));
        // The trigger is gone, but the job it fired is still registered.
        Assert.True(await scheduler.CheckExists(trigger.JobKey));
    }

    [Fact]
    public async Task UnlicensedRunRemovesTheSyncedPhonebookEntriesAndCallsNoMailServer()
    {
        // Every operation would get a fault, yet the test expects no request to arrive at all.
        using var server = new EwsServer(_ => null);
        Ps.SetParameter("CDM_EX_URL", server.Url);
        using var tenant = Ps.GetTenant();
        PhoneBookEntry Entry(PhoneBookEntry e, string tag)
        {
            e.FirstName = "Pat";
            e.Tag = tag;
            e.Save();
            _objects.Add(e);
            return e;
        }
        // An entry tagged with an item ID and a bracketed folder counts as synced; the untagged
        // entry belongs to the tenant and must survive.
        var synced = Entry(tenant.CreatePhoneBookEntry(), "id1[Company/Contacts]");
        var own = Entry(tenant.CreatePhoneBookEntry(), null);
        var ext = NewExtension("owner@example.test");
        _objects.Add(ext);
        // A personal entry on the extension, tagged with the owner's address, must be removed as
        // well.
        var personal = Entry(ext.CreatePhoneBookEntry(), "id2[owner@example.test]");

        // The reset signal schedules the run-once sync, as at start.
        Ps.SetParameter("CDM_EX_RESET", "1");
        // The run takes place without a professional licence.
        Assert.False(Resolve<ILicenseService>().IsProfessional);
        await Until(() => tenant.GetPhoneBookEntries().All(e => e.ID != synced.ID) && ext.GetPhoneBookEntries().All(e => e.ID != personal.ID));
        Assert.Contains(tenant.GetPhoneBookEntries(), e => e.ID == own.ID);
        Assert.Empty(server.Requests);
    }

    [Fact]
    public async Task CalendarResyncStopsAtTheLicenceCheckAndCompleteEndsIt()
    {
        using var server = new EwsServer(_ => null);
        Ps.SetParameter("CDM_EX_URL", server.Url);
        Ps.SetParameter("CDM_EX_CAL_ENABLED", "1");
        _objects.Add(NewExtension("calendar@example.test"));
        var scheduler = Resolve<IScheduler>();
        // Built directly from the host's licence service and scheduler, with a factory for fresh
        // credentials.
        var service = new CalendarSyncService(Resolve<ILicenseService>(), scheduler, () => new Integration.Exchange.ExchangeCredentials());
        service.Resync();
        // A fixed wait gives Resync time to act before the test checks that it scheduled nothing.
        await Task.Delay(1000);
        // No jobs exist in a group named by the extension's address.
        Assert.Empty(await scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals("calendar@example.test")));
        Assert.Empty(server.Requests);
        // Complete must finish within five seconds.
        await service.Complete().WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task NothingListeningAtTheConfiguredAddressIsARequestError()
    {
        // A free port with nothing bound to it.
        Ps.SetParameter("CDM_EX_URL", $"http://127.0.0.1:{Part021.SmtpSink.FreePort()}/owa");
        Ps.SetParameter("CDM_EX_USER", "svc");
        var credentials = new Integration.Exchange.ExchangeCredentials();
        // The credentials turn the /owa address into the web-service path.
        Assert.EndsWith("/ews/exchange.asmx", credentials.ServerURL);
        var service = new ExchangeService(credentials.Version) { Credentials = credentials.Credentials, Url = new Uri(credentials.ServerURL) };
        // The failed connection surfaces from the library as a ServiceRequestException.
        await Assert.ThrowsAsync<ServiceRequestException>(() => service.GetContactsFromUserEmail("00", "owner@example.test"));
    }
}
