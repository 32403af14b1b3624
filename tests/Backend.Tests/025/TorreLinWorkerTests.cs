/*
 * Tests that share one running maintenance program: each waits through run.Until for a worker's
 * visible effect and then asserts on it. The effect may show in the phone-system store Ps, a file,
 * the test mail inbox, or the program's log or output. run.Tag is mixed into names, passwords,
 * titles and addresses, so a test finds only its own records and mails among those of the whole
 * run. Tests that change settings first wait for the log line showing that the later workers have
 * started. They undo their changes in finally blocks, so the shared run stays usable for the tests
 * after them. Read turns a missing or locked file into an empty string, so polling simply goes on.
 */
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part025;

/// <summary>
/// More of the maintenance program's jobs and workers, in the same run as <see cref="TorreLinTests"/>: at start the
/// configuration adjuster, the gateway-service file and the media-server settings file; the audit-log purge (16 s), the
/// purge of old web-meeting sessions (20 s) and the mailing of finished meetings' reports, the block-list download
/// (25 s), the fax clean-up to the FTP server (1 min), the scheduled reports, the quota checks (3 min); the event-log
/// notifier's admin mail, the media-server allow list and the clean-up after a deleted extension.
/// </summary>
public sealed partial class TorreLinTests
{
    [Fact]
    public async Task ConfigAdjuster_RestoresTheBuiltInRoutePointsAndTheWebMeetingBridge()
    {
        // Both built-in objects are awaited in one predicate, so the assertion below never sees a
        // half-restored store.
        await run.Until(() => Ps.GetDNByNumber("DialCode") is RoutePoint && Ps.GetGateways().Any(g => g.Name == "WebMeeting bridge"));
        // made by this program (WebMeeting) or, earlier in the run, by 020's adjuster (Native): either one is kept
        Assert.Contains(Ps.GetGateways(), g => g.Name == "WebMeeting bridge" && g.Type is GatewayType.WebMeeting or GatewayType.Native);
    }

    [Fact]
    public async Task GsConfigUpdater_WritesTheBridgeLinesCredentialsAndFollowsTheirChanges()
    {
        // The gateway service's settings are matched as plain text, so the checks below depend on
        // the file's JSON formatting, with one space after each colon.
        var file = Path.Combine(TestEnvironment.AppData, "Bin", "BRIVOLIAGatewayService.config.json");
        await run.Until(() => Read(file).Contains("\"User\": \"" + run.BridgeLine.Number + "\""));
        Assert.Contains("\"Password\": \"pw" + run.Tag + "\"", Read(file));
        // the line changes in the store: the program rewrites the file
        var line = (ExternalLine)Ps.GetDNByNumber(run.BridgeLine.Number);
        // Only the password changes before the save; the wait below shows the program picked up a
        // store change while it was running.
        line.AuthPassword = "new" + run.Tag;
        line.Save();
        await run.Until(() => Read(file).Contains("\"Password\": \"new" + run.Tag + "\""));
    }

    [Fact]
    public async Task GsConfigUpdater_ALineNoLongerABridge_LeavesTheFile()
    {
        var file = Path.Combine(TestEnvironment.AppData, "Bin", "BRIVOLIAGatewayService.config.json");
        // A second line on the bridge line's gateway, with a random number: "8" followed by seven
        // digits, since Next(1000000, 9999999) yields 1000000 to 9999998, giving for example
        // 84213377.
        var line = Ps.GetTenant().CreateExternalLine(((ExternalLine)Ps.GetDNByNumber(run.BridgeLine.Number)).Gateway, "8" + Random.Shared.Next(1000000, 9999999));
        line.AuthPassword = "off" + run.Tag;
        // Setting the property to "1" makes this line a bridge, so its password should appear in
        // the file; setting it back to "0" must drop the password again.
        line.SetProperty("WEBRTC_ACTIVE_BRIDGE", "1");
        line.Save();
        try
        {
            await run.Until(() => Read(file).Contains("\"Password\": \"off" + run.Tag + "\""));
            line.SetProperty("WEBRTC_ACTIVE_BRIDGE", "0");
            line.Save();
            // The password gets at most 30 seconds to vanish; the assertion after the wait fails
            // the test if it is still there.
            await run.Until(() => !Read(file).Contains("\"Password\": \"off" + run.Tag + "\""), 30);
            Assert.DoesNotContain("\"Password\": \"off" + run.Tag + "\"", Read(file));
        }
        finally
        {
            // Deleting the line in finally keeps an extra external line from reaching the other
            // tests of the run.
            line.Delete();
        }
    }

    [Fact]
    public async Task AuditLogPurgeService_DeletesEntriesBeyondTheBacklog()
    {
        // AuditEntryStored is awaited through .Result inside the synchronous predicate; the test
        // passes once the stored entry is gone, within 120 seconds.
        await run.Until(() => !run.AuditEntryStored().Result, 120);
    }

    [Fact]
    public async Task WebMeetingScheduler_GivesTheExtensionItsQuickMeeting_AndRemindsTheOrganizerAnHourBeforeAMeeting()
    {
        // at start each extension gets its quick meeting: a record named by its number, the key on the extension
        await run.Until(() => Ps.GetDNByNumber(run.Organizer.Number).GetPropertyValue("QUICKMEETING_KEY") is { Length: > 0 });
        // Assert.Single also shows the quick-meeting record was made only once, named by a star
        // followed by the extension's number.
        var quick = Assert.Single(Ps.GetAllStatisticsRecords("S_SCHEDULEDCONF"), s => s.GetName() == "*" + run.Organizer.Number);
        // Type "1" marks the quick meeting; the scheduled meeting below uses "2".
        Assert.Equal("1", quick["pv_meeting_type"]);
        Assert.Equal(run.Organizer.Number, quick["target"]);

        // a meeting of the organizer that begins in an hour and 15 seconds
        var start = DateTime.UtcNow.AddHours(1).AddSeconds(15);
        // The start lies an hour and 15 seconds ahead, so the hour-before reminder falls due about
        // 15 seconds after the record is written, well inside the 90-second wait.
        var meeting = new Wm.PortalServer.MeetingObj
        {
            MeetingParams = new Wm.PortalServer.MeetingParams { MeetingTitle = "Review " + run.Tag, MeetingStart = start, MeetingDuration = 30 },
            Organizer = new Wm.PortalServer.ParticipantDetails { Name = "Fay", Email = run.Organizer.EmailAddress, Extension = run.Organizer.Number, Moderator = 1, Key = "k" + run.Tag },
            Participants = [], MeetingId = "", OpenLink = ""
        };
        var record = Ps.CreateStatistics("S_SCHEDULEDCONF", "wm" + run.Tag);
        record["name"] = meeting.MeetingParams.MeetingTitle;
        record["pv_meeting_type"] = "2";
        // Both times get the same text. The escaped colons stay literal whatever the culture's
        // time separator is, and the value is the UTC clock time with no zone marker.
        record["startat"] = record["endat"] = start.ToString("yyyy-MM-dd HH\\:mm\\:ss");
        record["target"] = run.Organizer.Number;
        record["pin"] = "4711";
        record["numbertocall"] = "";
        // The meeting object is stored serialized in the record; the reminder checked below
        // carries its title and the organizer's name.
        record["pv_meeting_objects"] = _torreLin.Webmeeting.MeetingSerializer.Serialize(meeting);
        record.update();
        await run.Until(() => run.Inbox.Messages.Any(m => m.Data.Contains("Meeting Review " + run.Tag + " soon")), 90);
        // Single fails if the reminder was mailed more than once.
        var mail = Assert.Single(run.Inbox.Messages, m => m.Data.Contains("Meeting Review " + run.Tag + " soon"));
        Assert.Equal(run.Organizer.EmailAddress, mail.To);
        Assert.Contains("Organized by Fay.", mail.Data);
    }

    [Fact]
    public async Task LogBackups_DeletesOldMeetingSessions_WmReportsSender_MailsTheReportToTheOrganizerOnce()
    {
        // Waits for the report of the meeting the run prepared, then checks that it went to the
        // organizer and that it counts the participant's two joins.
        await run.Until(() => run.Inbox.Messages.Any(m => m.Data.Contains("Plan " + run.Tag)));
        var mail = Assert.Single(run.Inbox.Messages, m => m.Data.Contains("Plan " + run.Tag));
        Assert.Equal(run.Organizer.EmailAddress, mail.To);
        Assert.Contains("Gus <gus@test.local> Joined 2 time(s)", mail.Data);
        // Meetings() is read on each poll: within 120 seconds the reported meeting must be flagged
        // as sent, and the old session must be gone from the keys.
        await run.Until(() => run.Meetings().Result is var m && m.TryGetValue(run.ReportedMeeting, out var sent) && sent && !m.ContainsKey(run.OldMeeting), 120);
    }

    [Fact]
    public async Task FaxCleanup_ArchivesOldSentFaxesToTheFtpServer()
    {
        // An old sent fax is three files with the same name; each must be in the FTP archive and
        // gone from the Sent folder.
        var archive = Path.Combine(run.Ftp.Root, "archive", "Fax");
        var sent = Path.Combine(run.FaxFolder, "Sent");
        // All three extensions must be moved before the wait ends, which takes up to 180 seconds.
        await run.Until(() => new[] { ".tif", ".pdf", ".xml" }.All(e => File.Exists(Path.Combine(archive, run.Tag + "-old" + e))
            && !File.Exists(Path.Combine(sent, run.Tag + "-old" + e))), 180);
        Assert.Equal(".xml", File.ReadAllText(Path.Combine(archive, run.Tag + "-old.xml")));
    }

    [Fact]
    public async Task ErrorEventNotifier_LoggedEventOfAnErrorCode_IsMailedToTheAdmin()
    {
        await run.Until(() => run.Output.Contains("LogEvent processor started"));
        // The event's message text is added only if the table lacks it, and the finally block
        // removes it only in that case, so a row that was already there is left alone.
        var addedMessage = (await Part038.ReceiverHost.Rows("SELECT eventid FROM eventmessage WHERE eventid = 12293")).Count == 0;
        if (addedMessage)
            await Part038.ReceiverHost.Rows("INSERT INTO eventmessage (eventid, message) VALUES (12293, 'DNS resolution failed') RETURNING eventid");
        try
        {
            // The two parameters show up in the mail: the first in the "DNS failure" text checked
            // below, the second in the destination sentence.
            await Part038.ReceiverHost.Rows("INSERT INTO eventlog (entrytype, source, eventid, timegenerated, params) VALUES (1, $1, 12293, now(), $2) RETURNING ideventlog",
                run.Tag + "e", new[] { "prod-" + run.Tag, "sip.test.local" });
            // the phone system's core announces new rows through EVENTLOGUPDATED
            var end = DateTime.UtcNow.AddSeconds(90);
            // Every 3 seconds, for up to 90, the parameter gets a fresh GUID, so each write is a
            // real change of its value.
            while (!run.Inbox.Messages.Any(m => m.Data.Contains("DNS failure prod-" + run.Tag)) && DateTime.UtcNow < end)
            {
                Ps.SetParameter("EVENTLOGUPDATED", Guid.NewGuid().ToString("N"));
                await Task.Delay(3000);
            }
            var mail = Assert.Single(run.Inbox.Messages, m => m.Data.Contains("DNS failure prod-" + run.Tag));
            Assert.Contains("admin-" + run.Tag + "@test.local", mail.To);
            Assert.Contains("Destination sip.test.local.", mail.Data);
        }
        finally
        {
            // Removing the parameter and any added message leaves the store as it was for the
            // other tests.
            Ps.DeleteParameter("EVENTLOGUPDATED");
            if (addedMessage)
                await Part038.ReceiverHost.Rows("DELETE FROM eventmessage WHERE eventid = 12293 RETURNING eventid");
        }
    }

    [Fact]
    public async Task ScheduledReportsService_GroupsReportTimePassed_SendReportEmailsJobMailsTheOwnersReport()
    {
        // a backup restored after the report time (another test's restore) makes the job skip that run, as it should
        bool Restored() => _BRIVOLIA.Reports.Extensions.ReportsExtensions.GetBackupRestoredTimeUtc(Ps) >= run.ReportsDueUtc;
        // The wait ends as soon as the owner's mail arrives, or as soon as a backup restore at or
        // after the due time shows the run was skipped; it takes up to 300 seconds.
        await run.Until(() => run.Inbox.Messages.Any(m => m.Data.Contains("Reports for Hal")) || Restored(), 300);
        // A skipped run with no mail ends the test as passed.
        if (Restored() && !run.Inbox.Messages.Any(m => m.Data.Contains("Reports for Hal")))
            return;
        var mail = Assert.Single(run.Inbox.Messages, m => m.Data.Contains("Reports for Hal"));
        Assert.Equal(run.ReportsOwner.EmailAddress, mail.To);
        // The mail names the report in brackets together with the run tag, and it carries a .csv.
        Assert.Contains("[Calls " + run.Tag + "]", mail.Data);
        Assert.Contains(".csv", mail.Data);
        // the group's next fire time is moved on to the next day's report time
        await run.Until(() => DateTimeOffset.TryParse(Ps.GetByID<Group>(run.ReportsGroup.ID).GetPropertyValue("REPORT_NEXT_FIRE_TIME_UTC"), out var next)
            && next > DateTimeOffset.UtcNow.AddHours(20));
    }

    [Fact]
    public async Task RecordingsAndVoicemailQuotaCheckers_FoldersOverQuota_StopRecordingAndMailTheAdmin()
    {
        // the checks run 3 minutes after the start
        await run.Until(() => Ps.GetParameterValue("QUOTA_STOP_RECORDINGS") == "1" && Ps.GetParameterValue("QUOTA_STOP_VM") == "1", 300);
        // With the folders over quota, the general STOP_RECORDINGS parameter must be "1" as well.
        Assert.Equal("1", Ps.GetParameterValue("STOP_RECORDINGS"));
        await run.Until(() => run.Inbox.Messages.Any(m => m.Data.Contains("Recordings quota " + run.Tag))
            && run.Inbox.Messages.Any(m => m.Data.Contains("Voicemail quota " + run.Tag)));
        var mail = Assert.Single(run.Inbox.Messages, m => m.Data.Contains("Recordings quota " + run.Tag));
        Assert.Contains("admin-" + run.Tag + "@test.local", mail.To);
        Assert.DoesNotContain("%%", mail.Data);
    }

    [Fact]
    public async Task DnCleanup_DeletedExtension_LosesItsVoicemailsAndTheirRecords()
    {
        // The new extension gets a voicemail folder holding one 100-byte .wav, and a matching
        // S_VOICEMAIL record named by its number plus "/old".
        var extension = Part058.ExtensionUtilsHost.NewExtension();
        var box = Path.Combine(TestEnvironment.AppData, "Instance1", "Data", "Ivr", "Voicemail", "Extensions", extension.Number);
        Directory.CreateDirectory(box);
        File.WriteAllBytes(Path.Combine(box, "old.wav"), new byte[100]);
        var record = Ps.CreateStatistics("S_VOICEMAIL", extension.Number + "/old");
        record["callee"] = extension.Number;
        record.Save();
        // the workers after DnCleanup have started
        await run.Until(() => run.Log.Contains("Starting ScheduledReportsService"));
        // the program has read the extension (a create and delete between two of its reads would pass it by)
        await run.Until(() => run.Log.Contains($"for {extension.Number} will be at"));
        // Both the file and the record must be gone for the wait to end.
        extension.Delete();
        await run.Until(() => !File.Exists(Path.Combine(box, "old.wav"))
            && !Ps.GetAllStatisticsRecords("S_VOICEMAIL").Any(s => s.GetName() == extension.Number + "/old"));
    }

    [Fact]
    public async Task PhoneSystemIni_CodecListChange_IsWrittenToTheSettingsFile()
    {
        var ini = Part058.ExtensionUtilsHost.IniPath;
        await run.Until(() => run.Log.Contains("Starting ScheduledReportsService"));
        // The tag makes the codec list differ from anything already in the file, so the wait
        // cannot pass on old content.
        var codecs = "G722 PCMU " + run.Tag;
        try
        {
            Ps.SetParameter("MS_LOCAL_CODEC_LIST", codecs);
            await run.Until(() => Read(ini).Contains("LocalCodecs = " + codecs));
            // The rewrite keeps the file's profile section header.
            Assert.Contains("[CfgServerProfile]", Read(ini));
        }
        finally
        {
            Ps.DeleteParameter("MS_LOCAL_CODEC_LIST");
        }
    }

    [Fact]
    public async Task McuListIpUpdater_KeepsTheAllowListInStepWithTheMediaServerList()
    {
        await run.Until(() => run.Log.Contains("Starting ScheduledReportsService"));
        // Only whitelist entries with AddedBy "1" count, so blocks and entries added any other way
        // do not affect the checks.
        string[] Allowed() => Ps.GetBlackListEntries().Where(e => e.AddedBy == "1" && e.BlockType == (int)BlockType.Whitelisted).Select(e => e.IPAddr).ToArray();
        try
        {
            Ps.SetParameter("WEBMEETING_MCU_LIST", "[\"10.26.1.1\",\"10.26.1.2\"]");
            await run.Until(() => Allowed().Contains("10.26.1.1") && Allowed().Contains("10.26.1.2"));
            // Shrinking the list to one address must remove the other address's entry and leave
            // exactly one.
            Ps.SetParameter("WEBMEETING_MCU_LIST", "[\"10.26.1.2\"]");
            await run.Until(() => !Allowed().Contains("10.26.1.1"));
            Assert.Single(Allowed(), "10.26.1.2");
        }
        finally
        {
            Ps.DeleteParameter("WEBMEETING_MCU_LIST");
            // The clean-up removes any 10.26.1.x entry added this way, whatever its block type, so
            // a failed wait above leaves nothing behind.
            foreach (var entry in Ps.GetBlackListEntries().Where(e => e.AddedBy == "1" && e.IPAddr.StartsWith("10.26.1.")))
                entry.Delete();
        }
    }

    [Fact]
    public async Task ScheduleListenerService_LogsEachJobsStartAndDuration()
    {
        await run.Until(() => run.Log.Contains("Job RemoteArchiveSchedulerService.RecordingCleanup done in"));
        // Ordinal IndexOf finds the first occurrence of each line; the starting line must come
        // before the done line.
        Assert.True(run.Log.IndexOf("Job RemoteArchiveSchedulerService.RecordingCleanup starting", StringComparison.Ordinal)
            < run.Log.IndexOf("Job RemoteArchiveSchedulerService.RecordingCleanup done in", StringComparison.Ordinal));
    }

    [Fact]
    public async Task SecurityUpdates_AsksTheBlockListServerAndGoesOnWhenItIsRefused()
    {
        // 25 seconds after the start (SEC_DEFENSE_PROGRAM_STARTNOW), through the proxy setting
        await run.Until(() => run.Proxied.Any(l => l.StartsWith("CONNECT pbxservices.example:443")), 120);
        // Even after the refused download, the attempt must be logged, the start flag reset to
        // "0", the last-download parameter set, and the program still running.
        await run.Until(() => run.Log.Contains("Downloading latest blacklist entries from https://pbxservices.example/v1/red/blacklist"));
        Assert.Equal("0", Ps.GetParameterValue("SEC_DEFENSE_PROGRAM_STARTNOW"));
        Assert.NotNull(Ps.GetParameterValue("LAST_BLACKLIST_DOWNLOAD"));
        Assert.False(run.HasExited);
    }

    [Fact]
    public async Task BlacklistNotifier_BlockedAddressEvent_IsReportedToTheReputationService()
    {
        await run.Until(() => run.Output.Contains("LogEvent processor started"));
        var addedMessage = (await Part038.ReceiverHost.Rows("SELECT eventid FROM eventmessage WHERE eventid = 12290")).Count == 0;
        if (addedMessage)
            await Part038.ReceiverHost.Rows("INSERT INTO eventmessage (eventid, message) VALUES (12290, 'Address blocked') RETURNING eventid");
        try
        {
            // (the security program is on) an address blocked for its requests, and its user agent
            var ip = "198.51.100." + Random.Shared.Next(1, 250);
            // The address gets a random last octet from 1 to 249, so repeated runs report distinct
            // addresses; the user agent is the last of the five parameters.
            await Part038.ReceiverHost.Rows("INSERT INTO eventlog (entrytype, source, eventid, timegenerated, params) VALUES (2, $1, 12290, now(), $2) RETURNING ideventlog",
                run.Tag + "b", new[] { ip, "5", "60", "sip", "Scanner/" + run.Tag });
            var end = DateTime.UtcNow.AddSeconds(90);
            while (!run.Outside.Reports.Any(r => r.Contains("ip=" + ip)) && DateTime.UtcNow < end)
            {
                Ps.SetParameter("EVENTLOGUPDATED", Guid.NewGuid().ToString("N"));
                await Task.Delay(3000);
            }
            var report = Assert.Single(run.Outside.Reports, r => r.Contains("ip=" + ip));
            // The user agent reaches the report URL-encoded, with its slash turned into %2F.
            Assert.Contains("ua=Scanner%2F" + run.Tag, report);
        }
        finally
        {
            Ps.DeleteParameter("EVENTLOGUPDATED");
            if (addedMessage)
                await Part038.ReceiverHost.Rows("DELETE FROM eventmessage WHERE eventid = 12290 RETURNING eventid");
        }
    }

    /// <summary>
    /// File and directory not-found exceptions derive from IOException, so a file not yet written,
    /// or locked mid-write, reads as empty and the polling callers just try again.
    /// </summary>
    private static string Read(string file)
    {
        try
        {
            return File.ReadAllText(file);
        }
        catch (IOException)
        {
            return "";
        }
    }
}
