using Backend.Tests.Part058;
using SOLLAVEX.Configuration;

namespace Backend.Tests.Part025;

/// <summary>
/// What the later jobs of the run work on, set before the start: two external queue chats (one idle for five
/// days, one for one day) for the chat closing job, an extension for the phonebook files of the provisioning folder,
/// the licence refresh time removed, and a heard voicemail older than the remote schedule's day for the voicemail
/// clean-up.
/// </summary>
public partial class TorreLinRun
{
    public int IdleChat, ActiveChat;
    public string ChatQueue;
    public string ProvisioningFolder;
    public Extension PhonebookExt;
    public string OldVoicemail;
    private string _multiCompanyMode;
    private HashSet<string> _meetingsBefore;

    private void PrepareMore(bool mailDown)
    {
        // chats of an external visitor (member type 3) with a queue: closed after 3 days without a message
        Set("CLOSE_CHAT_AFTER_DAYS", "3");
        ChatQueue = "8" + Random.Shared.Next(100000, 999999);
        IdleChat = Chat(DateTime.UtcNow.AddDays(-5));
        ActiveChat = Chat(DateTime.UtcNow.AddDays(-1));

        // the phonebook files: generated unless the system is in multi-company mode
        _multiCompanyMode = _ps.GetParameterValue("MULTICOMPANYMODE");
        _ps.SetParameter("MULTICOMPANYMODE", "0");
        // the provisioning folder the phones are given, which a set-up system names (the phonebook files go there;
        // the web-meeting scheduler looks for the company logo there)
        foreach (var (name, value) in new[] { ("PROVISIONING_FOLDER_ROOT", Path.Combine(GenericUtilsNet.PathUtils.GetAppDataInstancePath(), "Data", "Http", "Interface", "provisioning")),
            ("PROVISIONING_FOLDER", "prov" + Tag) })
            if (_ps.GetParameterValue(name) == null)
                Set(name, value);
        ProvisioningFolder = Path.Combine(_ps.GetParameterValue("PROVISIONING_FOLDER_ROOT"), _ps.GetParameterValue("PROVISIONING_FOLDER"));
        _parameters.Add("PHONEBOOK_LAST_FIRST");
        PhonebookExt = ExtensionUtilsHost.NewExtension();
        PhonebookExt.FirstName = "Ivy";
        PhonebookExt.LastName = "L" + Tag;
        PhonebookExt.Save();
        _objects.Add(PhonebookExt);

        // the licence refresh: with no refresh time stored, at once (and the time of day kept for the next days)
        _ps.DeleteParameter("TIME_REFRESH_LICENSE");
        _parameters.Add("TIME_REFRESH_LICENSE");

        // the weekly usage statistics: their time of the week two minutes from now, the payload logged
        var now = DateTimeOffset.Now;
        Set("TIME_ERP_SEND", (((int)now.DayOfWeek * 86400 + (int)now.TimeOfDay.TotalSeconds + 120) % (7 * 86400)).ToString());
        Set("LOG_ERP_STATISTICS_ENABLED", "1");
        foreach (var name in new[] { "DBMAINTENANCE_START", "DBMAINTENANCE_STATE" })
            _parameters.Add(name);

        Set("MAILTEMPLATE_WEBMEETINGREMINDER_DEFAULT", "<mail><subject>Meeting %%MEETINGTITLE%% soon</subject><body>Organized by %%ORGANIZERNAME%%.</body></mail>");
        _meetingsBefore = _ps.GetAllStatisticsRecords("S_SCHEDULEDCONF").Select(s => s.GetName()).ToHashSet();

        // voicemail clean-up: heard messages older than the remote schedule's day go to the FTP server
        Set("VMAIL_REMOTE_ENABLE", "1");
        Set("VMAIL_REMOTE_FOLDER", "VM");
        Set("VMAIL_REMOTE_SCHEDULE", "1");
        Directory.CreateDirectory(Path.Combine(Ftp.Root, "archive", "VM"));
        OldVoicemail = BoxOwner.Number + "/old" + Tag[..6];
        if (!mailDown)
        {
            var box = Path.Combine(_ps.GetParameterValue("VOICEMAILBOX_PATH"), "Extensions");
            File.WriteAllBytes(Path.Combine(box, OldVoicemail + ".wav"), new byte[700]);
            File.WriteAllText(Path.Combine(box, OldVoicemail + ".xml"), "<VM><FILE CALLER=\"5550124\" CALLER_NAME=\"Eli\" DURATION=\"2\"/><FLAGS>3</FLAGS><CREATED>"
                + DateTime.UtcNow.AddDays(-3).ToString("yyyyMMddHHmmss.ff") + "</CREATED></VM>");
        }
    }

    /// <summary>A queue chat of an agent and an external visitor whose last message was sent at <paramref name="lastMessage"/>.</summary>
    private int Chat(DateTime lastMessage)
    {
        using var db = Part038.ReceiverHost.Db();
        using var cmd = new Npgsql.NpgsqlCommand("""
            WITH c AS (INSERT INTO chat_conversation (queue_no, is_external, public_name) VALUES ($1, true, $2) RETURNING id),
            r AS (INSERT INTO chat_results (fkid_conversation) SELECT id FROM c),
            m AS (INSERT INTO chat_conversation_member (fkid_conversation, participant_no, type) SELECT id, n, t FROM c, (VALUES ('100', 0), ('visitor', 3)) v(n, t)),
            x AS (INSERT INTO chat_message (fkid_chat_conversation, party, message, time_sent, message_type) SELECT id, 'visitor', 'hello', $3, 0 FROM c)
            SELECT id FROM c
            """, db);
        cmd.Parameters.Add(new Npgsql.NpgsqlParameter { Value = ChatQueue });
        cmd.Parameters.Add(new Npgsql.NpgsqlParameter { Value = Tag });
        cmd.Parameters.Add(new Npgsql.NpgsqlParameter { Value = lastMessage });
        return (int)cmd.ExecuteScalar()!;
    }

    private void CleanUpMore()
    {
        if (_multiCompanyMode == null)
            _ps.DeleteParameter("MULTICOMPANYMODE");
        else
            _ps.SetParameter("MULTICOMPANYMODE", _multiCompanyMode);
        using var db = Part038.ReceiverHost.Db();
        foreach (var sql in new[] { "DELETE FROM chat_message WHERE fkid_chat_conversation = ANY($1)", "DELETE FROM chat_conversation WHERE id = ANY($1)" })
            using (var cmd = new Npgsql.NpgsqlCommand(sql, db))
            {
                cmd.Parameters.Add(new Npgsql.NpgsqlParameter { Value = new[] { IdleChat, ActiveChat } });
                cmd.ExecuteNonQuery();
            }
        foreach (var record in _ps.GetAllStatisticsRecords("S_VOICEMAIL").Where(s => s.GetName() == OldVoicemail))
            record.Delete();
        // the meetings the program made (a quick meeting for each extension) and the test's
        foreach (var record in _ps.GetAllStatisticsRecords("S_SCHEDULEDCONF").Where(s => !_meetingsBefore.Contains(s.GetName())))
            record.Delete();
    }
}
