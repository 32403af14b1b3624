/*
 * Checks how the running McuRouter bridge deals with the stubbed WebMeetingCluster servers: router
 * changes and resets, the converter channel, the scheduled purge of router entries, and what the
 * refused licence keeps from happening. Each test first awaits McuRouterRun.App, then drives the
 * bridge through configuration parameters or the stub. McuRouterRun.Until then polls until the
 * expected state shows in the stub's recorded Requests, Messages and ChannelAttempts, in
 * McuRouter's state objects, or in properties stored on the line DN. Tests undo what they change
 * in finally blocks. The collection attribute keeps these tests from running in parallel with the
 * other tests of the management console collection.
 */
using System.Text.Json.Nodes;
using Backend.Tests.Part049;
using Backend.Tests.Part067;
using ExtensionUtils;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part008;

/// <summary>The bridge's jobs against its outside servers (stubs/WebMeetingCluster).</summary>
[Collection(ManagementConsoleCollection.Name)]
public class McuRouterClusterTests
{
    static WebMeetingCluster.Cluster Cluster => WebMeetingClusterRun.Cluster;

    [Fact]
    public async Task RouterChange_ResetsTheOldRouter_RetryingWhileItDoesNotAnswer_AndTakesNamesOfTheDomainOnly()
    {
        await McuRouterRun.App;
        var before = PhoneSystem.Root.GetParameterValue("WEBMEETING_ROUTER");
        try
        {
            PhoneSystem.Root.SetParameter("WEBMEETING_ROUTER", "router.elsewhere.test");
            // The bridge reads the new parameter, yet McuRouterFqdn stays "wmr.vendor.example": a
            // host outside the vendor domain is not taken.
            await McuRouterRun.Until(() => McuRouter.Config.ReadPbxConfig("WEBMEETING_ROUTER", "") == "router.elsewhere.test");
            Assert.Equal("wmr.vendor.example", McuRouter.Config.McuRouterFqdn);

            PhoneSystem.Root.SetParameter("WEBMEETING_ROUTER", "wmr-a.vendor.example");
            await McuRouterRun.Until(() => McuRouter.Config.McuRouterFqdn == "wmr-a.vendor.example");
            // the old router does not answer the first reset: sent again after the command's delay (10 s × 1²)
            Cluster.Down("/manager/routerreset", 1);
            PhoneSystem.Root.SetParameter("WEBMEETING_ROUTER", "wmr-b.vendor.example");
            // Two resets to the old router are expected: the unanswered one and the retry; a
            // longer limit is passed to Until to cover the retry delay.
            await McuRouterRun.Until(() => Resets("wmr-a.vendor.example") == 2, 40);
            Assert.Equal("wmr-b.vendor.example", McuRouter.Config.McuRouterFqdn);
            // After another second the count is still two, so the answered retry is not repeated.
            await Task.Delay(1000);
            Assert.Equal(2, Resets("wmr-a.vendor.example"));
        }
        finally
        {
            // Puts back the value found before the test, or an empty string if there was none.
            PhoneSystem.Root.SetParameter("WEBMEETING_ROUTER", before ?? "");
        }
    }

    [Fact]
    public async Task ConverterChannel_RefusedFirst_IsReconnected_AndTheConverterIsStartedAndKeptInTheState()
    {
        await McuRouterRun.App;
        await McuRouterRun.Until(() => Cluster.Connected(McuRouterRun.Converter), 60);
        // At least two attempts: the stub refuses the first and the bridge reconnects.
        Assert.True(Cluster.ChannelAttempts.Count(h => h == McuRouterRun.Converter) >= 2);
        // on connecting, the bridge sends the converter its start request, and marks it connected in its state
        await McuRouterRun.Until(() => Cluster.Messages.Any(m => m.Host == McuRouterRun.Converter && m.FromBridge));
        await McuRouterRun.Until(() => McuRouter.SM.Converters.Get(McuRouterRun.Converter).Result?.Connected == true);
        // The converter's name shows up in the line's WMCM_SM_CONVERTERS property, where the
        // bridge stores that state.
        await McuRouterRun.Until(() => ((ExternalLine)PhoneSystem.Root.GetDNByNumber(McuRouterRun.Line.Number)).GetPropertyValue("WMCM_SM_CONVERTERS")?.Contains(McuRouterRun.Converter) == true);

        // the converter's start reply and its status: load and free instances kept, the status acknowledged
        await Cluster.SendAsync(McuRouterRun.Converter, new JsonObject { ["notification"] = "start", ["action"] = "reply", ["id"] = 1, ["details"] = new JsonObject { ["version"] = "2.1.0", ["activesessions"] = new JsonArray() } });
        // Counted before the status, so a later higher count reveals the bridge's acknowledgement.
        var before = Cluster.Messages.Count(m => m.Host == McuRouterRun.Converter && m.FromBridge);
        await Cluster.SendAsync(McuRouterRun.Converter, new JsonObject { ["notification"] = "status", ["action"] = "indication", ["id"] = 2, ["status"] = new JsonObject { ["cpu"] = 7, ["instances"] = 2, ["sessions"] = new JsonObject() } });
        await McuRouterRun.Until(() => McuRouter.SM.Converters.Get(McuRouterRun.Converter).Result?.Cpu == 7);
        Assert.Equal(2, (await McuRouter.SM.Converters.Get(McuRouterRun.Converter)).Instances);
        await McuRouterRun.Until(() => Cluster.Messages.Count(m => m.Host == McuRouterRun.Converter && m.FromBridge) > before);
    }

    [Fact]
    public async Task Scheduler_PurgesStaleInactiveRoutesEveryMinute_AndTheStoredRouterStateFollows()
    {
        await McuRouterRun.App;
        // the cluster manager (its state loaded and reset) is running
        await McuRouterRun.Until(() => McuRouter.SM.McuManager?.Started == true);
        var stale = "stale" + Guid.NewGuid().ToString("N")[..8];
        var live = "live" + Guid.NewGuid().ToString("N")[..8];
        await McuRouter.SM.Router.Set(stale, new McuRouter.RouterData(stale, "mcu1.vendor.example", DateTime.UtcNow.AddMinutes(-5), false));
        // The two entries are equally old and differ only in the last argument: false for the one
        // the purge should remove.
        await McuRouter.SM.Router.Set(live, new McuRouter.RouterData(live, "mcu1.vendor.example", DateTime.UtcNow.AddMinutes(-5), true));
        try
        {
            // Waiting until the entry reaches the stored state first makes its later disappearance
            // the purge's doing.
            await McuRouterRun.Until(() => RouterState().Contains(stale));
            // The limit of 75 leaves room for the minute-long schedule.
            await McuRouterRun.Until(() => !RouterState().Contains(stale), 75);
            Assert.Null(await McuRouter.SM.Router.Get(stale));
            Assert.NotNull(await McuRouter.SM.Router.Get(live));
            Assert.Contains(live, RouterState());
        }
        finally
        {
            // Only the live entry needs removing; the stale one is gone once the test passes.
            await McuRouter.SM.Router.Remove(live);
        }
    }

    [Fact]
    public async Task McuChannel_IsOpenedOnlyForARegisteredPhoneSystem_WhichTheRefusedLicenceKeepsFromRegistering()
    {
        await McuRouterRun.App;
        // The organizer gets an email address and a friendly name before logging in.
        await using var organizer = await Client.LogIn(e =>
        {
            e.EmailAddress = e.Number + "@test.local";
            e.SetProperty("WM_FRIENDLYNAME", "room" + e.Number);
        });
        using var stat = McuRouterRun.QuickMeeting(organizer.Number, out var key);
        try
        {
            stat.update();
            // Polls until the quick meeting written through stat is visible to the bridge's
            // meeting table.
            await McuRouterRun.Until(() => McuRouter.MeetingRowsTable.GetQuickMeetingByExtension(organizer.Number).Result != null);
            using var guest = await McuRouterRun.Client(withKey: false);
            guest.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36");
            // a troubleshooting meeting is not counted against the participant cap: the bridge asks the router for a media server
            var routed = await guest.GetStringAsync("router?reference=" + key + "&name=Guest&diag=1");
            // but with no facility id (refused licence) the bridge never registered, so it has no challenge: the router
            // lists no media server, and no channel to one is opened
            Assert.Contains("0x0018", routed);
            // The router request carries the organizer in meetingobj but an empty challenge.
            Assert.Contains(Cluster.Requests, r => r.Path == "/router" && r.Fields.GetValueOrDefault("meetingobj", "").Contains(organizer.Number) && string.IsNullOrEmpty(r.Fields.GetValueOrDefault("challenge")));
            Assert.DoesNotContain(Cluster.Requests, r => r.Path == "/manager/setpbxparameters");
            Assert.DoesNotContain("mcu1." + Cluster.Domain, Cluster.ChannelAttempts);
            Assert.Null(await McuRouter.SM.McuTable.Get("mcu1." + Cluster.Domain));
        }
        finally
        {
            stat.Delete();
        }
    }

    [Fact]
    public async Task Transcription_OfARecording_IsNotHandedToTheBridgeUnderTheRefusedLicence()
    {
        await McuRouterRun.App;
        var ps = PhoneSystem.Root;
        // A random extension number of 69 followed by four digits.
        var caller = ps.GetTenant().CreateExtension("69" + Random.Shared.Next(0, 9999).ToString("D4"));
        caller.SetTranscriptionMode(GenericUtilsNet.TranscribeLevel.RecordingsOnly);
        caller.Save();
        var name = "008rec" + Guid.NewGuid().ToString("N")[..8] + ".wav";
        using var engine = Fixtures.Parameters(("VMAIL_TRANSCRIBE_ENGINE", "BRIVOLIA"));
        using var stat = ps.CreateStatistics("S_RECORDINGDATA", name);
        try
        {
            stat["recording_id"] = "8";
            stat["CallerDn"] = stat["CallerNumber"] = caller.Number;
            stat["CalleeDn"] = stat["CalleeNumber"] = "5512345678";
            stat["state"] = "created";
            // The creation time in the yyyyMMddHHmmss form, in UTC.
            stat["created_at"] = DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss");
            stat.Save();
            // A fixed pause rather than a poll, since what is checked is that something does not
            // happen.
            await Task.Delay(3000);
            // the bridge is logged in and chosen as the engine, the caller asks for transcripts: 049 hands a recording
            // to the bridge (and marks it processing) only under a licence that allows transcription
            Assert.True(McuRouter.Config.MyPhoneConnector.Ready);
            Assert.NotEqual("processing", ps.CreateStatistics("S_RECORDINGDATA", name)["state"]);
            Assert.DoesNotContain(Cluster.Requests, r => r.Path == "/manager/requestaiconversion");
        }
        finally
        {
            stat.Delete();
            caller.Delete();
        }
    }

    static string RouterState() =>
        ((ExternalLine)PhoneSystem.Root.GetDNByNumber(McuRouterRun.Line.Number)).GetPropertyValue("WMCM_SM_ROUTER") ?? "";

    /// <summary>
    /// Counts reset requests per host, as the stub recorded them.
    /// </summary>
    static int Resets(string host) => Cluster.Requests.Count(r => r.Path == "/manager/routerreset" && r.Host == host);
}
