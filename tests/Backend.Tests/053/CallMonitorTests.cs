/*
 * Runs the call monitor inside a started host and checks its effects from outside. The constructor
 * copies the ini file next to the app data, builds and starts the host, then resolves the monitor,
 * the phone system and the PostgreSQL data source. Tests create extensions, call legs and media
 * statistics through helpers that record each object in `created`. They then check the report
 * request commands, the cl_quality rows, the two monitor parameters, the monitor's events and the
 * event log. Dispose undoes all of it, keyed by this instance's tag, call id and history id.
 */
using _BRIVOLIA.Extension.Hosting;
using _BRIVOLIA.QualityMonitor;
using Autofac;
using ExtensionUtils.Autofac;
using GenericUtilsNet;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Npgsql;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part053;

/// <summary>
/// The call monitor as the management console (067) runs it: a host built with
/// UsePhoneSystemHost, the ExtensionUtils module (database access) and ManagementConsoleModule's
/// registration of CallMonitor as hosted service and ICallMonitor, over the configuration
/// stand-in (the core's call legs, media statistics and commands are records there) and local
/// PostgreSQL. Each test uses numbers, call ids and history ids of its own and removes them.
/// </summary>
public sealed class CallMonitorTests : IDisposable
{
    readonly IHost host;
    readonly ICallMonitor monitor;
    readonly IPhoneSystem ps;
    readonly NpgsqlDataSource db;
    /// <summary>
    /// Eight hex characters of a fresh GUID. They go into extension numbers, endpoint names and the
    /// history id, so Dispose can find this instance's event log entries by it.
    /// </summary>
    readonly string tag = Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// Random call id in 100000000..899999999. The dump test also uses callId + 1, and Dispose
    /// deletes commands for both ids.
    /// </summary>
    readonly int callId = Random.Shared.Next(100000000, 900000000);
    /// <summary>
    /// Every object the helpers save. Dispose deletes them newest first and skips any a test
    /// already deleted.
    /// </summary>
    readonly List<OMObject> created = new();
    /// <summary>
    /// Values of the save and dump parameters before the tests ran, so Dispose can put them back or
    /// delete a parameter that was null.
    /// </summary>
    readonly Dictionary<string, string> savedParameters = new();

    public CallMonitorTests()
    {
        // Walks up from the test output directory to the folder holding 058_ExtensionUtils, whose
        // ini file is copied into the app-data bin path before the host is built.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "058_ExtensionUtils"))) dir = dir.Parent;
        // The target directory must exist for File.Copy. Overwrite true lets a rerun replace an
        // earlier copy.
        Directory.CreateDirectory(PathUtils.GetAppDataBinPath());
        File.Copy(Path.Combine(dir.FullName, "058_ExtensionUtils", "BRIVOLIAPhoneSystem.ini"), Path.Combine(PathUtils.GetAppDataBinPath(), "BRIVOLIAPhoneSystem.ini"), true);
        host = Host.CreateDefaultBuilder()
            .UsePhoneSystemHost(new HostingOptions { WindowsServiceName = "QualityMonitorTests", LogFilename = "QualityMonitorTests.log" }, builder =>
            {
                builder.RegisterModule<ExtensionUtilsModule>();
                // With SingleInstance, the hosted service the host starts and the ICallMonitor the
                // tests resolve are the same object, so events subscribed in tests come from the
                // running monitor.
                builder.RegisterType<CallMonitor>().As<IHostedService>().As<ICallMonitor>().SingleInstance();
            })
            .Build();
        host.Start();
        monitor = host.Services.GetRequiredService<ICallMonitor>();
        ps = host.Services.GetRequiredService<IPhoneSystem>();
        db = host.Services.GetRequiredService<NpgsqlDataSource>();
        // Saved before any test changes them; Dispose restores them.
        foreach (var name in new[] { CallMonitor.CallSaveParameter, CallMonitor.CallDumpParameter })
            savedParameters[name] = ps.GetParameterValue(name);
    }

    /// <summary>
    /// History id shared by every leg this instance creates. Quality rows are read and deleted by
    /// it.
    /// </summary>
    string History => "hid-" + tag;

    /// <summary>
    /// Creates an extension numbered "53" + tag + suffix, saves it with a first name of "Ann" +
    /// suffix, and returns the DN read back by number rather than the creation object.
    /// </summary>
    Extension NewExtension(string suffix)
    {
        var ext = ps.GetTenant().CreateExtension("53" + tag + suffix);
        ext.FirstName = "Ann" + suffix;
        ext.LastName = "Lee";
        ext.Save();
        created.Add(ext);
        return (Extension)ps.GetDNByNumber(ext.Number);
    }

    /// <summary>
    /// Saves a connected leg of this instance's call under the given connection id. The endpoint
    /// name goes into attached data under MSEndpointName, and the tests give the matching
    /// MediaStatsData record that same Name.
    /// </summary>
    ActiveConnection Leg(DN dn, int connection, string other, bool outbound, string endpoint)
    {
        var ac = new ActiveConnection
        {
            CallID = callId, CallConnectionID = connection, DN = dn, ExternalParty = other, IsOutbound = outbound,
            HistoryIDOfTheCall = History, Status = ConnectionStatus.Connected, AttachedData = new() { [CallMonitor.MSEndpointName] = endpoint },
        };
        ac.Save();
        created.Add(ac);
        return ac;
    }

    /// <summary>Media statistics of the endpoint as the core reports them: a PCMU stream with the given RTCP report count.</summary>
    static MediaStatsData Report(MediaStatsData s, int reports, string loss = "0%")
    {
        foreach (var (field, value) in new Dictionary<string, string>
        {
            ["CreationStatus"] = "created(LOCAL)", ["NegotiationState"] = "done(SDP_NATIVE)", ["State"] = "active", ["UserAgent"] = "Phone 1.0",
            ["Decoder"] = "PCMU[8000]", ["Encoder"] = "PCMU[8000]", ["DestinationSDP"] = "192.0.2.10:[4000]", ["SDPAddr"] = "192.0.2.1:[5000]",
            ["PacketsSentRemote"] = (reports * 250).ToString(), ["PacketsSentLocal"] = (reports * 250).ToString(), ["TotalReceivedLocal"] = (reports * 250).ToString(),
            ["TotalLostRemote"] = "0", ["TotalLostLocal"] = "0",
            ["RTCPCountRemote"] = reports.ToString(), ["RTCPRoundTrip"] = "40", ["JitterRemote"] = "3", ["FractionLostRemote"] = loss,
            ["RTCPCountLocal"] = reports.ToString(), ["JitterLocal"] = "2", ["FractionLostLocal"] = loss,
        })
            s[field] = value;
        // Saving again on the same record is how a test sends a later report for that endpoint.
        s.Save();
        return s;
    }

    /// <summary>
    /// Reads every cl_quality row for this history id into column-name to value dictionaries. An
    /// empty list means nothing is stored yet.
    /// </summary>
    async Task<List<Dictionary<string, object>>> QualityRows()
    {
        await using var cmd = db.CreateCommand("SELECT * FROM cl_quality WHERE call_history_id = $1");
        cmd.Parameters.AddWithValue(History);
        await using var reader = await cmd.ExecuteReaderAsync();
        var rows = new List<Dictionary<string, object>>();
        while (await reader.ReadAsync())
            rows.Add(Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, reader.GetValue));
        return rows;
    }

    /// <summary>
    /// Polls every 50 ms for up to 20 s. Once the deadline has passed with the condition still
    /// false, the test fails with "timed out".
    /// </summary>
    static void WaitFor(Func<bool> condition)
    {
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            Thread.Sleep(50);
        }
    }

    /// <summary>
    /// The request-ms-report commands for this call id. Args leg-id names the leg, and startstop is
    /// "1" for a start and "0" for a stop.
    /// </summary>
    CoreCommand[] Requests() => ps.GetAll<CoreCommand>()
        .Where(c => c.Name == "request-ms-report" && c.Args.GetValueOrDefault("call-id") == callId.ToString()).ToArray();

    [Fact]
    public async Task Fed_call_of_a_monitored_extension_ends_in_a_stored_report_read_back_by_call()
    {
        var a = NewExtension("1");
        var b = NewExtension("2");
        // Monitored for two hours. Expiration reads back as Unix seconds, so it must lie within 5
        // s of now plus two hours.
        monitor.MonitorDNs([a.Number], true, TimeSpan.FromHours(2));
        WaitFor(() => monitor.GetMonitoredDNs().Any(m => m.DN == a.Number));
        var expires = monitor.GetMonitoredDNs().Single(m => m.DN == a.Number).Expiration;
        Assert.InRange(expires - DateTimeOffset.UtcNow.AddHours(2).ToUnixTimeSeconds(), -5, 5);

        var ended = new List<CallReport>();
        // Subscribed before the legs exist, so the report raised when the call ends is caught.
        monitor.CallEnded += (_, r) => ended.Add(r);
        var legA = Leg(a, 1, b.Number, true, $"epA{tag}@ms");
        var legB = Leg(b, 2, a.Number, false, $"epB{tag}@ms");
        // the monitored extension's leg started reports for every leg of the call
        Assert.Contains(Requests(), c => c.Args["leg-id"] == "1" && c.Args["startstop"] == "1");
        Assert.Contains(Requests(), c => c.Args["leg-id"] == "2" && c.Args["startstop"] == "1");
        // the caller's own request: its report is raised at the end
        Assert.True(monitor.RequestReportForActiveConnection(legA.ID, a.Number));

        var statsA = new MediaStatsData { Name = $"epA{tag}@ms" };
        var statsB = new MediaStatsData { Name = $"epB{tag}@ms" };
        created.Add(statsA);
        created.Add(statsB);
        // The second round is saved over a second after the first, with 500 packets each way.
        Report(statsA, 1);
        Report(statsB, 1);
        Thread.Sleep(1100);
        Report(statsA, 2);
        Report(statsB, 2);

        var stats = monitor.GetStats(callId);
        // Legs come back in no fixed order, hence Order().
        Assert.Equal(new[] { 1, 2 }, stats.Select(s => s.LegID).Order());
        // Both endpoints got the same figures, so stats[0] shows PCMU and 500 whichever leg it is.
        Assert.Equal(("PCMU", 500), (stats[0].Remote.Encoder, stats[0].Remote.TxPackets));

        // With both legs and A's statistics gone, there is still no row. It appears only once B's
        // statistics record is deleted too.
        legA.Delete();
        legB.Delete();
        statsA.Delete();
        Assert.Empty(await QualityRows());
        statsB.Delete();

        List<Dictionary<string, object>> rows = null;
        // rows is assigned inside the condition, so the last read is kept after the wait.
        WaitFor(() => (rows = QualityRows().GetAwaiter().GetResult()).Count == 1);
        var row = rows[0];
        // a placed the call (outbound leg), so a_caller is true and b_caller false. a_name is
        // first and last name joined by a space.
        Assert.Equal((a.Number, b.Number, true, false, "PCMU", "PCMU", "Ann1 Lee", "Phone 1.0"),
            ((string)row["a_number"], (string)row["b_number"], (bool)row["a_caller"], (bool)row["b_caller"], (string)row["a_codec"], (string)row["b_codec"],
             (string)row["a_name"], (string)row["a_useragent"]));
        Assert.Equal((short)CallReport.Conclusion.AllGood, (short)row["summary"]);
        Assert.True((bool)row["transcoding"]);
        // a_address holds the host part of A's DestinationSDP, without the bracketed port.
        Assert.Equal("192.0.2.10", row["a_address"].ToString());
        Assert.InRange((float)row["a_mos_to_pbx"], 4.0f, 4.5f);
        Assert.InRange((float)row["b_mos_from_pbx"], 4.0f, 4.5f);
        Assert.Equal(500, (int)row["a_rx"]);

        // The save parameter takes this history id once the report is saved. The test waits for it
        // before checking the CallEnded report.
        WaitFor(() => ps.GetParameterValue(CallMonitor.CallSaveParameter) == History);
        var report = Assert.Single(ended);
        Assert.Equal((History, a.Number, b.Number), (report.CallHistoryID, report.Party1.Number, report.Party2.Number));
        // all four directions had valid reports: their mean, and no reason to doubt them
        Assert.InRange(report.MOS, 4.0f, 4.5f);
        Assert.Null(report.Reason);
        // Exactly one entry with that event id names a's number and full name, and it is logged as
        // a Client entry.
        var logged = Assert.Single(ps.GetAll<EventLogEntry>().Where(e => e.EventId == 10034 && e.Args.Any(x => x.Contains($"\"Number\": \"{a.Number} Ann1 Lee\""))));
        Assert.Equal(PhoneSystem.LogEventEntryType.Client, logged.Type);

        // the call history receiver (038) links the row to the call
        await using (var link = db.CreateCommand("UPDATE cl_quality SET call_id = $1 WHERE call_history_id = $2 AND call_id IS NULL"))
        {
            // Only a row with no call id yet is updated, so exactly one row changes.
            // GetReportAsync finds reports by call id.
            link.Parameters.AddWithValue(callId);
            link.Parameters.AddWithValue(History);
            Assert.Equal(1, await link.ExecuteNonQueryAsync());
        }
        // Read back from the row, a is Party1 and not inbound since a placed the call, and b is
        // Party2 and inbound.
        var stored = Assert.Single(await monitor.GetReportAsync(callId));
        Assert.Equal((History, CallReport.Conclusion.AllGood, a.Number, false, b.Number, true),
            (stored.CallHistoryID, stored.Summary, stored.Party1.Number, stored.Party1.Inbound, stored.Party2.Number, stored.Party2.Inbound));
        Assert.InRange(stored.MOS, 4.0f, 4.5f);

        // a user sees the report only with a history row of his own
        Assert.Empty(await monitor.GetReportAsync(callId, a.Number));
        // A call history row for this call id with a as dnowner is what lets a see the report. b
        // has no such row and still sees none.
        await using (var own = db.CreateCommand("INSERT INTO myphone_callhistory_v14 (call_id, dnowner, start_time) VALUES ($1, $2, now())"))
        {
            own.Parameters.AddWithValue(callId);
            own.Parameters.AddWithValue(a.Number);
            await own.ExecuteNonQueryAsync();
        }
        Assert.Single(await monitor.GetReportAsync(callId, a.Number));
        Assert.Empty(await monitor.GetReportAsync(callId, b.Number));
    }

    [Fact]
    public async Task Transfer_reports_the_leg_that_left_with_the_first_remaining_one_and_the_call_goes_on()
    {
        var a = NewExtension("8");
        var b = NewExtension("9");
        var c = NewExtension("0");
        // A null duration monitors with no expiry.
        monitor.MonitorDNs([a.Number], true, null);
        WaitFor(() => monitor.GetMonitoredDNs().Any(m => m.DN == a.Number));
        var ended = new List<CallReport>();
        monitor.CallEnded += (_, r) => ended.Add(r);
        var changed = new List<CallLeg>();
        // StatChanged carries the legs whose figures changed. They are collected so B's ended leg
        // can be read later.
        monitor.StatChanged += (_, e) => changed.AddRange(((StatChangedEventArgs)e).Legs);
        Leg(a, 1, b.Number, true, $"epF{tag}@ms");
        var legB = Leg(b, 2, a.Number, false, $"epG{tag}@ms");
        Leg(c, 3, a.Number, false, $"epH{tag}@ms");
        var stats = new[] { "F", "G", "H" }.Select(x => new MediaStatsData { Name = $"ep{x}{tag}@ms" }).ToArray();
        created.AddRange(stats);
        foreach (var s in stats) Report(s, 1);
        Thread.Sleep(1100);
        // Second round with 1% loss on every endpoint.
        foreach (var s in stats) Report(s, 2, "1%");

        // B leaves: B is reported with A, the call stays monitored with A and C
        legB.Delete();
        // stats[1] is endpoint G, the one of B's leg.
        stats[1].Delete();
        List<Dictionary<string, object>> rows = null;
        WaitFor(() => (rows = QualityRows().GetAwaiter().GetResult()).Count == 1);
        Assert.Equal((a.Number, b.Number), ((string)rows[0]["a_number"], (string)rows[0]["b_number"]));
        Assert.Empty(ended);
        // The save parameter does not take this history id, because the call goes on.
        Assert.NotEqual(History, ps.GetParameterValue(CallMonitor.CallSaveParameter));

        // A starts over from the transfer: its figures come back with its next report
        Report(stats[0], 3);
        // Legs 1 and 3 remain, and C's leg has no report page yet.
        var legs = monitor.GetStats(callId);
        Assert.Equal(new[] { 1, 3 }, legs.Select(l => l.LegID).Order());
        Assert.Contains("could not generate report", legs.Single(l => l.LegID == 3).GenerateHTMLReport());

        // the statistics page of B's ended leg, with its quality bars
        var page = changed.Last(l => l.LegID == 2).Summary.GenerateHTMLReport();
        Assert.Contains("Audio Stream From PBX", page);
        Assert.Contains("<td>Codec</td><td>PCMU</td><td>PCMU</td>", page);
        Assert.DoesNotContain("could not generate report", page);
    }

    [Fact]
    public void Unmonitored_call_is_dumped_and_report_requests_need_a_leg_and_the_right()
    {
        var a = NewExtension("3");
        var b = NewExtension("4");
        var c = NewExtension("5");
        var legA = Leg(a, 1, b.Number, true, $"epC{tag}@ms");
        // A leg of a call no monitored extension takes part in raises no request.
        Assert.Empty(Requests());

        // An unknown connection id, an unknown number and an extension with no right to the leg
        // are all refused, and none of them writes a command.
        Assert.False(monitor.RequestReportForActiveConnection(int.MaxValue - 7, a.Number));
        Assert.False(monitor.RequestReportForActiveConnection(legA.ID, "nosuch" + tag));
        // a third extension sharing no group with the leg's extension
        Assert.False(monitor.RequestReportForActiveConnection(legA.ID, c.Number));
        Assert.Empty(Requests());

        // the other party may ask
        Assert.True(monitor.RequestReportForActiveConnection(legA.ID, b.Number));
        Assert.Contains(Requests(), r => r.Args["leg-id"] == "1" && r.Args["startstop"] == "1");

        // Stopping leg 1 writes a "0" command. MonitorCall with null writes another, so two stop
        // commands exist in all.
        monitor.MonitorCallLeg(callId, 1, false);
        Assert.Contains(Requests(), r => r.Args["leg-id"] == "1" && r.Args["startstop"] == "0");
        monitor.MonitorCall(callId, null);
        Assert.Equal(2, Requests().Count(r => r.Args["startstop"] == "0"));

        // a call nobody monitors: its history id is dumped when its last leg goes
        var other = new ActiveConnection
        {
            CallID = callId + 1, CallConnectionID = 1, DN = b, ExternalParty = a.Number, HistoryIDOfTheCall = History + "x",
            AttachedData = new() { [CallMonitor.MSEndpointName] = $"epD{tag}@ms" },
        };
        // Saved and deleted at once under callId + 1, so it stays apart from the first call.
        // Dispose removes its commands too.
        other.Save();
        other.Delete();
        Assert.Equal(History + "x", ps.GetParameterValue(CallMonitor.CallDumpParameter));
    }

    [Fact]
    public void Monitoring_of_extensions_is_switched_by_their_properties_and_ends_at_expiry()
    {
        var a = NewExtension("6");
        var b = NewExtension("7");
        // The unknown number is passed over, and both real extensions become monitored.
        monitor.MonitorDNs([a.Number, b.Number, "nosuch" + tag], true, null);
        WaitFor(() => monitor.GetMonitoredDNs().Count(m => m.DN == a.Number || m.DN == b.Number) == 2);
        // No expiry reads back as 0.
        Assert.Equal(0, monitor.GetMonitoredDNs().Single(m => m.DN == a.Number).Expiration);
        // The switch is stored on the extension as MonitorProperty, "1" when on and "0" when off.
        Assert.Equal("1", ps.GetDNByNumber(a.Number).GetPropertyValue(CallMonitor.MonitorProperty));

        monitor.MonitorDNs([a.Number], false, null);
        WaitFor(() => monitor.GetMonitoredDNs().All(m => m.DN != a.Number));
        Assert.Equal("0", ps.GetDNByNumber(a.Number).GetPropertyValue(CallMonitor.MonitorProperty));

        // an expiry already passed does not monitor
        monitor.MonitorDNs([a.Number], true, TimeSpan.FromSeconds(-1));
        // There is no change to wait for when nothing is monitored, so a fixed pause comes before
        // the check.
        Thread.Sleep(200);
        Assert.DoesNotContain(monitor.GetMonitoredDNs(), m => m.DN == a.Number);
        // ShouldMonitor, asked about a's stored DN, agrees.
        Assert.False(CallMonitor.ShouldMonitor(ps.GetDNByNumber(a.Number), out _));

        // a monitored extension's calls are reported from their first leg
        Leg(b, 1, a.Number, true, $"epE{tag}@ms");
        Assert.Contains(Requests(), r => r.Args["leg-id"] == "1" && r.Args["startstop"] == "1");
    }

    public void Dispose()
    {
        // Rows are removed while the host's data source is still open, before the host is stopped
        // and disposed.
        using (var cmd = db.CreateCommand("DELETE FROM cl_quality WHERE call_history_id = $1"))
        {
            cmd.Parameters.AddWithValue(History);
            cmd.ExecuteNonQuery();
        }
        using (var cmd = db.CreateCommand("DELETE FROM myphone_callhistory_v14 WHERE call_id = $1"))
        {
            cmd.Parameters.AddWithValue(callId);
            cmd.ExecuteNonQuery();
        }
        host.StopAsync().GetAwaiter().GetResult();
        host.Dispose();
        // Reverse order deletes legs and statistics before the extensions they refer to. GetByID
        // skips objects a test already deleted.
        foreach (var o in Enumerable.Reverse(created).Where(o => ps.GetByID<OMObject>(o.ID) != null))
            o.Delete();
        // The `is { } id` pattern passes over commands without a call-id argument.
        foreach (var c in ps.GetAll<CoreCommand>().Where(c => c.Args.GetValueOrDefault("call-id") is { } id && (id == callId.ToString() || id == (callId + 1).ToString())))
            c.Delete();
        // `?.` with `== true` lets null arguments through without throwing.
        foreach (var e in ps.GetAll<EventLogEntry>().Where(e => e.Args.Any(x => x?.Contains(tag) == true)))
            e.Delete();
        foreach (var (name, value) in savedParameters)
        {
            // A parameter that had no value before is deleted rather than set.
            if (value == null) ps.DeleteParameter(name);
            else ps.SetParameter(name, value);
        }
    }
}
