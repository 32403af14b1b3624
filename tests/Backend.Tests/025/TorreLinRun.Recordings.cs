using Backend.Tests.Part058;
using SOLLAVEX.Configuration;

namespace Backend.Tests.Part025;

/// <summary>
/// What the recording workers and the chat archiving of the run work on, set before the start: a transcription
/// engine that queues recordings (the refusing licence lets none be transcribed), the web root of the recording
/// links, an extension that asked for recording mails, chat files archived to the FTP server, SBCs.
/// </summary>
public partial class TorreLinRun
{
    public Extension RecordingNotified;
    public Extension SbcPhoneOwner;
    public string SbcId;
    public string SbcIp;
    public string OrphanSbcId;

    private void PrepareRecordings()
    {
        Set("VMAIL_TRANSCRIBE_ENGINE", "OpenAI");
        Set("WEB_ROOT_EXT_SEC", "https://pbx-" + Tag + ".test.local/");
        RecordingNotified = ExtensionUtilsHost.NewExtension();
        RecordingNotified.FirstName = "Joe";
        RecordingNotified.EmailAddress = "joe-" + Tag + "@test.local";
        RecordingNotified.SetProperty("REC_NOTIFICATION", "1");
        RecordingNotified.Save();
        _objects.Add(RecordingNotified);
        Set("CHAT_REMOTE_ENABLE", "1");
        Set("CHAT_REMOTE_FOLDER", "Chat");
        Directory.CreateDirectory(Path.Combine(Ftp.Root, "archive", "Chat"));
        _parameters.Add("MANUAL_ARCHIVE_CHAT");
        _parameters.Add("CHAT_ARCHIVE_SECONDS");

        // an SBC of a known local address, and a phone provisioned through an SBC at that address but bound to none:
        // the one-time assignment at start binds them
        _ps.DeleteParameter("SBC_PHONES_REASSIGNED");
        _parameters.Add("SBC_PHONES_REASSIGNED");
        SbcId = "sbc" + Tag;
        SbcIp = "198.51.100." + Random.Shared.Next(1, 250);
        var sbc = _ps.CreateStatistics("S_SBC", SbcId);
        sbc["link"] = "Branch " + Tag;
        sbc["description"] = "";
        sbc["password"] = "pw" + Tag;
        sbc["secure"] = "0";
        sbc["local"] = SbcIp;
        sbc.Save();
        _objects.Add(sbc);
        // an SBC paired with a router phone (its MAC) that no extension has: the phone service removes it at start
        OrphanSbcId = "osbc" + Tag;
        var orphan = _ps.CreateStatistics("S_SBC", OrphanSbcId);
        orphan["link"] = "Router " + Tag;
        orphan["description"] = "";
        orphan["password"] = "pw" + Tag;
        orphan["secure"] = "0";
        orphan["pv_phone_mac"] = "0d25" + Tag[..8];
        orphan.Save();
        _objects.Add(orphan);
        SbcPhoneOwner = ExtensionUtilsHost.NewExtension();
        var local = SOLLAVEX.Configuration.Templates.LocalPhoneDevice.CreatePhoneDevice();
        local.ProvisionType = SOLLAVEX.Configuration.Templates.ProvType.SBC;
        local.RemoteSpmHost = SbcIp;
        var phone = new PhoneDevice { MAC = "0c25" + Tag[..8], TemplateFilename = "yealink.xml", ProvisioningFilename2 = "T46" };
        local.Save(phone);
        SbcPhoneOwner.PhoneDevices = [phone];
        SbcPhoneOwner.Save();
        _objects.Add(SbcPhoneOwner);
    }

    /// <summary>A recording row of a call from <paramref name="from"/> to <paramref name="to"/> (its id).</summary>
    public int Recording(string url, string from, string to)
    {
        using var db = Part038.ReceiverHost.Db();
        using var cmd = new Npgsql.NpgsqlCommand("INSERT INTO recordings (cl_participants_id, recording_url, start_time, end_time, call_type) VALUES (0, $1, now(), now() + interval '1 minute', 0) RETURNING id_recording", db);
        cmd.Parameters.Add(new Npgsql.NpgsqlParameter { Value = url });
        var id = (int)cmd.ExecuteScalar()!;
        using var party = new Npgsql.NpgsqlCommand("INSERT INTO recording_participant (fkid_recordings, dn_type, dn, caller_number, is_from) VALUES ($1, 0, $2, $2, true), ($1, 0, $3, $3, false)", db);
        party.Parameters.Add(new Npgsql.NpgsqlParameter { Value = id });
        party.Parameters.Add(new Npgsql.NpgsqlParameter { Value = from });
        party.Parameters.Add(new Npgsql.NpgsqlParameter { Value = to });
        party.ExecuteNonQuery();
        return id;
    }

    /// <summary>Deletes a recording row and its participants.</summary>
    public static async Task DeleteRecording(int id)
    {
        await Part038.ReceiverHost.Rows("DELETE FROM recording_participant WHERE fkid_recordings = $1 RETURNING fkid_recordings", id);
        await Part038.ReceiverHost.Rows("DELETE FROM recordings WHERE id_recording = $1 RETURNING id_recording", id);
    }
}
