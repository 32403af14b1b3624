using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part025;

/// <summary>
/// The recording workers and the chat archiving of the same run: a new recording's data record (as 038 writes it)
/// goes through the recording processor, whose update the recording mailer follows; a manual chat archiving moves
/// the chat files to the FTP server.
/// </summary>
public sealed partial class TorreLinTests
{
    [Fact]
    public async Task RecordingProcessor_NewRecordingUnderTheRefusingLicence_IsMarkedDone_RecordingEmailService_MailsItsLink()
    {
        // (the hosted workers start in turn: both recording workers listen once a later one starts)
        await run.Until(() => LogSoFar().Contains("Starting ScheduledReportsService"));
        var other = "55" + Random.Shared.Next(10000000, 99999999);
        var name = "025rec" + run.Tag;
        var id = run.Recording(name + "/call.wav", run.RecordingNotified.Number, other);
        try
        {
            var stat = Ps.CreateStatistics("S_RECORDINGDATA", name);
            stat["recording_id"] = id.ToString();
            stat["CallHistoryId"] = name;
            stat["CallerDn"] = run.RecordingNotified.Number;
            stat["CallerNumber"] = run.RecordingNotified.Number;
            stat["CallerName"] = "Joe";
            stat["OriginDn"] = "";
            stat["CalleeDn"] = other;
            stat["CalleeNumber"] = other;
            stat["CalleeName"] = "Kim";
            stat["state"] = "created";
            // (014's clean-up deletes a record whose creation time it can't read)
            stat["created_at"] = DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss");
            stat.Save();

            await run.Until(() => run.Inbox.Messages.Any(m => m.Data.Contains("Your call recording with " + other)));
            var mail = Assert.Single(run.Inbox.Messages, m => m.Data.Contains("Your call recording with " + other));
            Assert.Equal(run.RecordingNotified.EmailAddress, mail.To);
            Assert.Contains("https://pbx-" + run.Tag + ".test.local/recording/", mail.Data);
            Assert.DoesNotContain("Transcript:", mail.Data);
            // the record left the created state (and 014 deletes it once done)
            var record = Ps.CreateStatistics("S_RECORDINGDATA", name);
            Assert.True(record.ID == 0 || record["state"] == "success", record["state"]);
        }
        finally
        {
            foreach (var record in Ps.GetAllStatisticsRecords("S_RECORDINGDATA").Where(s => s.GetName() == name))
                record.Delete();
            await TorreLinRun.DeleteRecording(id);
        }
    }

    [Fact]
    public async Task ChatFilesArchiving_ManualStart_MovesTheChatFileToTheFtpServerAndMarksItsMessage()
    {
        await run.Until(() => LogSoFar().Contains("Starting ScheduledReportsService"));
        var file = run.Tag + "-chat.png";
        var local = Path.Combine(TestEnvironment.AppData, "Instance1", "Data", "Chat", file);
        Directory.CreateDirectory(Path.GetDirectoryName(local)!);
        File.WriteAllBytes(local, new byte[300]);
        var conversation = (int)(await Part038.ReceiverHost.Rows(
            "WITH c AS (INSERT INTO chat_conversation (public_name) VALUES ($1) RETURNING id), "
            + "m AS (INSERT INTO chat_message (fkid_chat_conversation, party, message, time_sent, message_type, internal_file_name) SELECT id, '100', 'file', now(), 0, $2 FROM c) "
            + "SELECT id FROM c", run.Tag + "c", file)).Single()["id"];
        async Task<bool> Archived() => (bool)(await Part038.ReceiverHost.Rows(
            "SELECT file_archived FROM chat_message WHERE fkid_chat_conversation = $1", conversation)).Single()["file_archived"];
        try
        {
            Ps.SetParameter("MANUAL_ARCHIVE_CHAT", "1");
            var archived = Path.Combine(run.Ftp.Root, "archive", "Chat", file);
            await run.Until(() => File.Exists(archived) && Archived().Result, 120);
            Assert.Equal(300, new FileInfo(archived).Length);
            Assert.False(File.Exists(local));
            Assert.Equal("0", Ps.GetParameterValue("MANUAL_ARCHIVE_CHAT"));
        }
        finally
        {
            await Part038.ReceiverHost.Rows("DELETE FROM chat_message WHERE fkid_chat_conversation = $1 RETURNING id_message", conversation);
            await Part038.ReceiverHost.Rows("DELETE FROM chat_conversation WHERE id = $1 RETURNING id", conversation);
        }
    }

    /// <summary>The program's log so far (none before its first line).</summary>
    private string LogSoFar()
    {
        try
        {
            return run.Log;
        }
        catch (IOException)
        {
            return "";
        }
    }
}
