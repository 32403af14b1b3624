/*
 * Exercises the maintenance program's first scheduled jobs and start-up workers, one test per
 * effect. xUnit gives all tests in the class one shared TorreLinRun fixture, which starts the
 * program and prepares the data. Each test waits, through the fixture's Until, for the effect in
 * the configuration store, the captured mail, the push receiver or the fax and FTP folders. Two
 * tests feed a call record to the program's call-history listener through Send.
 */
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part025;

/// <summary>
/// The first jobs of the maintenance program, from its real start (Quartz start offsets of 5 to 17 seconds,
/// hosted workers at start), seen through the shared configuration store, the downloads listener and the mail
/// listener.
/// </summary>
public sealed partial class TorreLinTests(TorreLinRun run) : IClassFixture<TorreLinRun>
{
    /// <summary>
    /// Each access reads PhoneSystem.Root afresh.
    /// </summary>
    private static IPhoneSystem Ps => PhoneSystem.Root;

    [Fact]
    public async Task HdCapacityChecker_BelowMinimumFreeSpace_StopsRecordingAndVoicemailAndMailsTheAdmin()
    {
        // Both flags must be "1" together before the mail is looked for.
        await run.Until(() => Ps.GetParameterValue("HD_STOP_RECORDINGS") == "1" && Ps.GetParameterValue("HD_STOP_VM") == "1");
        await run.Until(() => run.Inbox.Messages.Any(m => m.Data.Contains("Low disk " + run.Tag)));
        // Matches the mail by its tagged subject text, then checks that the admin address is among
        // its recipients.
        Assert.Contains("admin-" + run.Tag + "@test.local", run.Inbox.Messages.First(m => m.Data.Contains("Low disk " + run.Tag)).To);
        Assert.Equal("0", Ps.GetParameterValue("SYSTEMLOGGINGLEVEL"));
    }

    [Fact]
    public async Task UpdateUserAgents_TakesTheBlockedUserAgentsFromTheDownloadsServer()
    {
        await run.Until(() => Ps.GetParameterValue("SEC_IGNORE_USER_AGENT") == run.UserAgents);
    }

    [Fact]
    public async Task RemoveOldBlacklistJob_DeletesOnlyExpiredEntries()
    {
        await run.Until(() => Ps.GetBlackListEntries().All(e => e.ID != run.Expired.ID));
        Assert.Contains(Ps.GetBlackListEntries(), e => e.ID == run.Valid.ID);
    }

    [Fact]
    public async Task RemoveOldPnpsJob_DeletesDevicesDetectedMoreThanADayAgo()
    {
        await run.Until(() => Ps.GetDetectedDevices().All(d => d.ID != run.OldDevice.ID));
        Assert.Contains(Ps.GetDetectedDevices(), d => d.ID == run.NewDevice.ID);
    }

    [Fact]
    public async Task WelcomeEmailSender_MailsTheExtensionOnceAndClearsTheRequest()
    {
        await run.Until(() => run.Inbox.Messages.Any(m => m.Data.Contains("Welcome Ann " + run.Tag)));
        // Assert.Single proves the extension was mailed exactly once, not just at least once.
        var mail = Assert.Single(run.Inbox.Messages, m => m.Data.Contains("Welcome Ann " + run.Tag));
        Assert.Equal(run.Welcomed.EmailAddress, mail.To);
        Assert.Contains("Your extension is " + run.Welcomed.Number, mail.Data);
        // The request property becomes null once the worker clears it; GetDNByNumber reloads the
        // extension on each poll.
        await run.Until(() => ((Extension)Ps.GetDNByNumber(run.Welcomed.Number)).GetPropertyValue("REQUEST_WELCOME_EMAIL") == null);
    }

    [Fact]
    public async Task EventLogsCleanup_DeletesRowsOlderThanThePurgeAge()
    {
        // Result blocks on the query inside the synchronous predicate. The wait ends when a single
        // row is left.
        await run.Until(() => run.EventLogTimes().Result.Length == 1, 120);
        // The remaining row must be one of the recent ones, less than two days old.
        Assert.True(run.EventLogTimes().Result.Single() > DateTime.UtcNow.AddDays(-2));
    }

    [Fact]
    public async Task MissedCalls_CallFromThePacketStream_CountsAndMailsTheExtension()
    {
        var line = Part038.CallHistoryReceiverTests.NewLine();
        var caller = Part038.CallHistoryReceiverTests.NewCaller();
        var extension = run.MissedCallOwner.Number;
        // Builds an id of "00000", twelve hex characters from a new GUID and "_" plus four digits,
        // for example "00000a1b2c3d4e5f6_4821", so each run's call is distinct.
        var chid = "00000" + Guid.NewGuid().ToString("N")[..12] + "_" + Random.Shared.Next(1000, 9999);
        var start = DateTime.UtcNow.AddMinutes(-1);
        try
        {
            var packet = Part038.CallHistoryReceiverTests.InboundCall(chid, line, caller, extension, start, answered: false);
            var sent = false;
            // The short-circuit makes the packet go out only once. Until retries Send only while
            // the listener refuses connections, and later polls keep sent true without sending
            // again.
            await run.Until(() => sent = sent || Send(packet));

            await run.Until(() => run.Inbox.Messages.Any(m => m.Data.Contains("Missed call from " + caller + " " + run.Tag)));
            // This Single filter leaves out the tag, so it requires exactly one missed-call mail
            // from this caller overall.
            Assert.Equal(run.MissedCallOwner.EmailAddress, run.Inbox.Messages.Single(m => m.Data.Contains("Missed call from " + caller)).To);
            Assert.Equal("1", Ps.CreateStatistics("S_MISSEDCALLSSTAT", "MISSEDCALLS_" + extension)["MISSEDCALLSCOUNT"]);
        }
        finally
        {
            // Cleans up the call record and line even when a wait or assertion failed.
            await Part038.ReceiverHost.CleanUp(chid, extension, line);
        }
    }

    [Fact]
    public async Task MissedCalls_UnderTheRefusingLicence_MailsButSendsNoPush()
    {
        var line = Part038.CallHistoryReceiverTests.NewLine();
        var caller = Part038.CallHistoryReceiverTests.NewCaller();
        var extension = run.PushOwner.Number;
        var chid = "00000" + Guid.NewGuid().ToString("N")[..12] + "_" + Random.Shared.Next(1000, 9999);
        try
        {
            var packet = Part038.CallHistoryReceiverTests.InboundCall(chid, line, caller, extension, DateTime.UtcNow.AddMinutes(-1), answered: false);
            var sent = false;
            await run.Until(() => sent = sent || Send(packet));

            await run.Until(() => run.Inbox.Messages.Any(m => m.Data.Contains("Missed call from " + caller + " " + run.Tag)));
            Assert.Equal(run.PushOwner.EmailAddress, run.Inbox.Messages.Single(m => m.Data.Contains("Missed call from " + caller)).To);
            // The absence of a push can't be awaited, so the test waits two seconds before
            // checking that none arrived.
            await Task.Delay(2000);
            Assert.Empty(run.Push.Received);
        }
        finally
        {
            await Part038.ReceiverHost.CleanUp(chid, extension, line);
        }
    }

    [Fact]
    public async Task BoxesMonitor_MessageInABox_IsRecordedAndMailedWithTheRecording()
    {
        // The statistics record for a message is named after the box owner's number and the
        // message name.
        var name = run.BoxOwner.Number + "/vm1";
        await run.Until(() => run.Inbox.Messages.Any(m => m.Data.Contains("Voicemail from 5550123 " + run.Tag)));
        var mail = run.Inbox.Messages.Single(m => m.Data.Contains("Voicemail from 5550123 " + run.Tag));
        Assert.Equal(run.BoxOwner.EmailAddress, mail.To);
        Assert.Contains("vm1.wav", mail.Data);
        // The record must exist and carry notification_sent "1", not just exist.
        await run.Until(() => Ps.GetAllStatisticsRecords("S_VOICEMAIL").Any(s => s.GetName() == name && s["notification_sent"] == "1"));
    }

    [Fact]
    public async Task BoxesMonitor_UnheardMessageInABox_IsCountedInTheStoredBox()
    {
        await run.Until(() => Ps.GetByID<Extension>(run.BoxOwner.ID).VoiceMailBox.New == 1);
    }

    [Fact]
    public async Task FaxProcessor_FaxInToSend_IsMailedAsPdfAndMovedToSent()
    {
        await run.Until(() => run.Inbox.Messages.Any(m => m.Data.Contains("Fax from 5550777 " + run.Tag)));
        var mail = run.Inbox.Messages.Single(m => m.Data.Contains("Fax from 5550777 " + run.Tag));
        Assert.Equal(run.FaxTo.EmailAddress, mail.To);
        Assert.Contains(run.Tag + ".pdf", mail.Data);
        var sent = Path.Combine(run.FaxFolder, "Sent");
        await run.Until(() => File.Exists(Path.Combine(sent, run.Tag + ".xml")));
        // Latin1 maps each byte to one character, so the binary PDF can be searched as text.
        var pdf = File.ReadAllText(Path.Combine(sent, run.Tag + ".pdf"), System.Text.Encoding.Latin1);
        Assert.StartsWith("%PDF-", pdf);
        Assert.Contains("/Width 320 /Height 200", pdf);
        // 115.2 by 72 points is 1.6 by 1 inch. For the 320 by 200 image above, that gives 200
        // pixels per inch each way.
        Assert.Contains("/MediaBox [ 0 0 115.2 72 ]", pdf);
        Assert.True(File.Exists(Path.Combine(sent, run.Tag + ".tif")));
    }

    [Fact]
    public async Task FaxProcessor_RecordWithoutAPdfFile_IsMailedAndMovedToSent()
    {
        // The wait ends on either outcome, so a record that failed is reported by the assertions
        // below instead of by a timeout.
        await run.Until(() => File.Exists(Path.Combine(run.FaxFolder, "Sent", run.Tag + "-new.xml")) || File.Exists(Path.Combine(run.FaxFolder, "Failed", run.Tag + "-new.xml")));
        Assert.Contains(run.Inbox.Messages, m => m.Data.Contains("Fax from 5550779 " + run.Tag));
        Assert.True(File.Exists(Path.Combine(run.FaxFolder, "Sent", run.Tag + "-new.pdf")));
    }

    [Fact]
    public async Task FaxProcessor_ImageThatIsNoTiff_IsMovedToFailedWithoutMail()
    {
        var failed = Path.Combine(run.FaxFolder, "Failed");
        await run.Until(() => File.Exists(Path.Combine(failed, run.Tag + "-bad.xml")) && File.Exists(Path.Combine(failed, run.Tag + "-bad.tif")));
        // The fixture's fax for this caller is expected to produce no mail at all.
        Assert.DoesNotContain(run.Inbox.Messages, m => m.Data.Contains("Fax from 5550778"));
    }

    [Fact]
    public async Task RecordingCleanup_ArchivesTheRecordingToTheFtpServer()
    {
        var archived = Path.Combine(run.Ftp.Root, "archive", "Rec", run.RecordingUrl);
        // Both the archived file and the Archived flag on the record must hold; Result blocks on
        // the query inside the predicate.
        await run.Until(() => File.Exists(archived) && run.RecordingRow().Result.Archived, 120);
        // The archived copy must be the full 5000 bytes.
        Assert.Equal(5000, new FileInfo(archived).Length);
        Assert.Equal(run.RecordingUrl, run.RecordingRow().Result.Url);
        // The recording must no longer exist under the local recordings root.
        Assert.False(File.Exists(Path.Combine(Ps.GetParameterValue("CALLRECORDSROOT"), run.RecordingUrl)));
    }

    /// <summary>Sends the packets to the program's call-history listener; false while it doesn't listen yet.</summary>
    private bool Send(byte[] packet)
    {
        try
        {
            // A refused connection raises SocketException, which becomes false below, so Until
            // keeps retrying until the listener is up.
            using var client = new System.Net.Sockets.TcpClient("127.0.0.1", run.ChrPort);
            client.GetStream().Write(packet);
            return true;
        }
        catch (System.Net.Sockets.SocketException)
        {
            return false;
        }
    }
}
