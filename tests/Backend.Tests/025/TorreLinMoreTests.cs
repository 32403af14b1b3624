/*
 * Checks more maintenance jobs against the shared run. Each test polls with run.Until until a
 * job's effect shows up in the database, the provisioning or FTP folders, the parameters or the
 * log, then checks the details. Part038.ReceiverHost.Rows runs SQL with $1-style arguments and
 * returns rows indexed by column name. A test that sets a parameter deletes it in finally so later
 * tests see the default. The voicemail cancellation case runs on its own subclass instance and not
 * through the run.
 */
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part025;

/// <summary>
/// More jobs of the same run: the chat closing job (15 s), the phonebook files of the provisioning folder (at
/// start, 3 s debounce) and the voicemail clean-up to the FTP server (1 min).
/// </summary>
public sealed partial class TorreLinTests
{
    [Fact]
    public async Task CloseChatTask_ClosesOnlyTheIdleQueueChatWithAClosingMessageToEachMember()
    {
        // Finished(...).Result blocks inside the synchronous predicate until the query returns.
        await run.Until(() => Finished(run.IdleChat).Result, 120);
        // (the chat active a day ago gets no closing message; the shared database's other chat code may still finish it)
        Assert.Empty(await Part038.ReceiverHost.Rows("SELECT id_message FROM chat_message WHERE fkid_chat_conversation = $1 AND message_type = 16", run.ActiveChat));
        // Joins each closing message to its participant rows and members, ordered by member type,
        // so index 0 is the lowest type.
        var closing = await Part038.ReceiverHost.Rows(
            "SELECT m.message, m.message_type, m.group_no, length(m.msg_gid) AS gid, p.is_visible, p.is_sender, p.is_received, p.delivery_status, mem.type, mem.is_archived "
            + "FROM chat_message m JOIN chat_participant p ON p.fkid_message = m.id_message JOIN chat_conversation_member mem ON mem.id = p.fkid_chat_conversation_member "
            + "WHERE m.fkid_chat_conversation = $1 AND m.message_type = 16 ORDER BY mem.type", run.IdleChat);
        // Exactly two rows, one closing message copy per member of the idle chat.
        Assert.Equal(2, closing.Count);
        Assert.All(closing, r =>
        {
            Assert.Equal("Chat has been automatically closed due to inactivity.", r["message"]);
            Assert.Equal(run.ChatQueue, r["group_no"]);
            // Checks the length of msg_gid, 25 characters, not its value.
            Assert.Equal(25, r["gid"]);
            Assert.True((bool)r["is_visible"]);
            Assert.False((bool)r["is_received"]);
            Assert.True((bool)r["is_archived"]);
        });
        // the visitor's copy is marked as the sender's (member type other than 0), the agent's not
        Assert.False((bool)closing[0]["is_sender"]);
        Assert.True((bool)closing[1]["is_sender"]);
        // Single requires exactly one result row for the conversation; its close_reason must be 6.
        Assert.Equal(6, (await Part038.ReceiverHost.Rows("SELECT close_reason FROM chat_results WHERE fkid_conversation = $1", run.IdleChat)).Single()["close_reason"]);
    }

    /// <summary>
    /// Single throws if the conversation has no result row or more than one.
    /// </summary>
    private static async Task<bool> Finished(int conversation) =>
        (bool)(await Part038.ReceiverHost.Rows("SELECT is_finished FROM chat_results WHERE fkid_conversation = $1", conversation)).Single()["is_finished"];

    [Fact]
    public async Task PBExtensionMonitor_WritesThePhonebookFilesAndRewritesThemInTheOtherNameOrder()
    {
        var yealink = Path.Combine(run.ProvisioningFolder, "yealink_phonebook.xml");
        var entry = "<Name>Ivy L" + run.Tag + "</Name>\n    <Telephone>" + run.PhonebookExt.Number + "</Telephone>";
        // Removing \r lets the match hold whether the file uses CRLF or LF; the entry expects four
        // spaces before Telephone.
        await run.Until(() => Read(yealink).Replace("\r", "").Contains(entry));
        // The same entry must also appear in the CSV and in the directory XML, which holds the
        // last name on its own.
        Assert.Contains("Ivy L" + run.Tag + "," + run.PhonebookExt.Number, Read(Path.Combine(run.ProvisioningFolder, "aastra_phonebook.csv")));
        Assert.Contains("<ln>L" + run.Tag + "</ln>", Read(Path.Combine(run.ProvisioningFolder, "000000000000-directory.xml")));
        try
        {
            // With this parameter set, names should be rewritten last name first; deleting it in
            // finally restores the default order.
            Ps.SetParameter("PHONEBOOK_LAST_FIRST", "1");
            await run.Until(() => Read(yealink).Contains("<Name>L" + run.Tag + " Ivy</Name>"));
        }
        finally
        {
            Ps.DeleteParameter("PHONEBOOK_LAST_FIRST");
        }
    }

    [Fact]
    public async Task VoicemailCleanup_ArchivesHeardOldMessagesToTheFtpServer()
    {
        // The archive copy lands under archive/VM in the FTP root. The wait also requires the
        // statistics record to be marked archived.
        var archived = Path.Combine(run.Ftp.Root, "archive", "VM", run.OldVoicemail + ".wav");
        await run.Until(() => File.Exists(archived)
            && Ps.GetAllStatisticsRecords("S_VOICEMAIL").Any(s => s.GetName() == run.OldVoicemail && s["pv_archived"] == "1"), 240);
        Assert.Equal(700, new FileInfo(archived).Length);
        // The heard message must be gone from the local voicemail folder after archiving.
        Assert.False(File.Exists(Path.Combine(Ps.GetParameterValue("VOICEMAILBOX_PATH"), "Extensions", run.OldVoicemail + ".wav")));
    }

    [Fact]
    public async Task VoicemailCleanup_RunCancelledWhileTheBoxMonitorScans_LeavesTheScanItsPause()
    {
        // A fresh monitor flow, separate from the run's, so this test controls who holds the
        // pause.
        var flow = new _torreLin.VoicemailBoxes.BoxesMonitorFlow();
        // the box monitor is scanning (it holds the pause), and the job's run is cancelled while it waits for it
        Assert.True(flow.Wait(0));
        // Cleanup is expected to give up with OperationCanceledException while waiting for the
        // pause.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new CancelledVoicemailCleanup(flow).Run());
        // the scan still holds it: nobody else gets in until the scan releases it
        Assert.False(flow.Wait(0));
    }

    /// <summary>
    /// Subclass that exposes the protected Cleanup. It passes a factory that returns null, the
    /// shared Ps, the flow and a no-op logger.
    /// </summary>
    private sealed class CancelledVoicemailCleanup(_torreLin.VoicemailBoxes.BoxesMonitorFlow flow)
        : _torreLin.VoicemailCleanup(_ => null, Ps, flow, null, Microsoft.Extensions.Logging.Abstractions.NullLogger<_torreLin.VoicemailCleanup>.Instance)
    {
        /// <summary>
        /// The token is created already cancelled, so the cleanup's wait is cancelled at once.
        /// </summary>
        public Task Run() => Cleanup(null, false, new CancellationToken(true));
    }

    [Fact]
    public async Task LicenseChecks_RefreshAtStart_IsRefusedByTheLicenceServerAndNotifiesNothing()
    {
        await run.Until(() => run.Log.Contains("License was not refreshed."));
        // The refresh interval must parse as whole seconds from 1 to 86399.
        Assert.True(int.TryParse(Ps.GetParameterValue("TIME_REFRESH_LICENSE"), out var seconds) && seconds is > 0 and < 86400);
        Assert.DoesNotContain("License was changed.", run.Log);
        Assert.False(run.HasExited);
    }

    [Fact]
    public async Task ErpStatisticsService_AtItsTimeOfTheWeek_PostsTheUsageStatisticsToTheStatisticsServer()
    {
        // A CONNECT line for the statistics host shows the program opened a tunnel through the
        // proxy.
        await run.Until(() => run.Proxied.Any(l => l.StartsWith("CONNECT stats.example:443")), 300);
        var log = run.Log;
        // Slices the log from the sent payload on. If the text is missing, IndexOf gives -1 and
        // the slice throws.
        var sent = log[log.IndexOf("Sending to ERP:", StringComparison.Ordinal)..];
        // The licence key is expected masked as *** in the logged payload.
        Assert.Contains("\"LicenseKey\": \"***\"", sent);
        Assert.Contains("\"TranscriptionEngine\"", sent);
        Assert.False(run.HasExited);
    }

    [Fact]
    public async Task DbMaintenanceTask_StartRequested_VacuumsAndReindexesTheTablesAndResetsTheRequest()
    {
        // Waits until this later-started service is up, so the job that reads the request is
        // running before it is set.
        await run.Until(() => run.Log.Contains("Starting ScheduledReportsService"));
        Ps.SetParameter("DBMAINTENANCE_START", "1");
        await run.Until(() => run.Log.Contains("Database maintenance task is finished"), 240);
        Assert.Contains("Vacuum is in progress for table s_trunklocation", run.Log);
        Assert.Contains("Reindexing is in progress for table s_trunklocation", run.Log);
        Assert.DoesNotContain("DB maintenance has failed", run.Log);
        // The job is expected to reset its start request to "0"; its state parameter returns to
        // "0" afterwards.
        Assert.Equal("0", Ps.GetParameterValue("DBMAINTENANCE_START"));
        await run.Until(() => Ps.GetParameterValue("DBMAINTENANCE_STATE") == "0");
    }
}
