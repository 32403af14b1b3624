/*
 * Runs the built RecSync program as a child process and checks what it leaves behind: the
 * recordings rows, the RECS_SYNC_REQUIRED parameter and any mail caught by SmtpSink. The
 * constructor installs the sample ini, points CALLRECORDSROOT at a temp root and sets the mail
 * templates and domain. Each test writes files under its own subfolder and inserts rows whose urls
 * start with that subfolder, then runs the program and reads back the rows matching the subfolder
 * prefix. Dispose deletes those rows, the parameters recorded by Set and the temp root.
 */
using System.Diagnostics;
using System.Text;
using Backend.Tests.Part021;
using Backend.Tests.Part058;
using MimeKit;
using Npgsql;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part007;

/// <summary>
/// The RecSync program run as the README runs it (its own process, over this test run's app data folder,
/// configuration store and database_single), with a recordings folder of the test's own as CALLRECORDSROOT
/// and an SMTP listener on 127.0.0.1 for the result mail.
/// </summary>
public sealed class RecSyncTests : IDisposable
{
    private readonly IPhoneSystem _ps = PhoneSystem.Root;
    private readonly List<string> _parameters = [];
    private readonly string _root = Path.Combine(Path.GetTempPath(), "rec007-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Prefix of every recording_url this test writes, so the like 'folder/%' filters in Rows and
    /// Dispose see only this test's rows.
    /// </summary>
    private readonly string _folder = "f" + Guid.NewGuid().ToString("N")[..12];
    private readonly NpgsqlDataSource _db;

    public RecSyncTests()
    {
        ExtensionUtilsHost.InstallSampleIni();
        _db = NpgsqlDataSource.Create("Host=127.0.0.1;Port=5432;Username=phonesystem;Password=phonesystem;Database=database_single");
        Directory.CreateDirectory(Path.Combine(_root, _folder));
        Set("CALLRECORDSROOT", _root);
        // %%SIPDOMAIN%% is filled from SIPDOMAIN below, so the subjects the tests expect end in
        // "pbx.test.local".
        Set("MAILTEMPLATE_RECSYNC_SUCCESS_DEFAULT", "<mail><subject>Recordings synchronized on %%SIPDOMAIN%%</subject><body>ok%%EXCEPTIONS%%</body></mail>");
        Set("MAILTEMPLATE_RECSYNC_FAILED_DEFAULT", "<mail><subject>Recordings synchronization failed on %%SIPDOMAIN%%</subject><body>%%EXCEPTIONS%%</body></mail>");
        Set("SIPDOMAIN", "pbx.test.local");
        // Starts at "1"; the tests expect "0" after a successful run and "2" after a failed one.
        Set("RECS_SYNC_REQUIRED", "1");
    }

    public void Dispose()
    {
        using (var cmd = _db.CreateCommand("delete from recordings where recording_url like :f"))
        {
            cmd.Parameters.AddWithValue("f", _folder + "/%");
            cmd.ExecuteNonQuery();
        }
        _db.Dispose();
        foreach (var name in _parameters)
            _ps.DeleteParameter(name);
        Directory.Delete(_root, true);
    }

    private void Set(string name, string value)
    {
        _parameters.Add(name);
        _ps.SetParameter(name, value);
    }

    private void UseSmtp(int port, string admin = "admin@test.local")
    {
        Set("MAIL_SERVER_TYPE", "Custom");
        Set("MLSRVADDR", "127.0.0.1");
        Set("MLSRVPORT", port.ToString());
        Set("MLFROMADDR", "pbx@test.local");
        Set("MLSRVTLS", "0");
        if (admin != null)
            Set("PBXERRORMAIL", admin);
        else
            _ps.DeleteParameter("PBXERRORMAIL");
    }

    /// <summary>Runs the built program (RecSync.dll beside its runtime configuration) and returns its exit code and output.</summary>
    private static (int code, string output) RunRecSync(string appData = null)
    {
        var dll = Path.Combine(AppContext.BaseDirectory, "RecSync.dll");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add("exec");
        start.ArgumentList.Add("--runtimeconfig");
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RecSync.runtimeconfig.json"));
        start.ArgumentList.Add(dll);
        if (appData != null)
            start.Environment["BACKEND_APPDATA"] = appData;
        using var process = Process.Start(start)!;
        // Both pipes are drained concurrently before waiting, so a full output buffer cannot stall
        // the child while WaitForExit blocks.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // Allows up to two minutes before the test fails.
        Assert.True(process.WaitForExit(120_000), "RecSync did not finish");
        // Standard output and error joined, used as the failure message of the exit code asserts.
        return (process.ExitCode, output.Result + error.Result);
    }

    private string Url(string file) => _folder + "/" + file;

    /// <summary>
    /// Only names matter to the program's matching, so three bytes of content are enough.
    /// </summary>
    private void WriteFile(string name) => File.WriteAllBytes(Path.Combine(_root, _folder, name), [1, 2, 3]);

    /// <summary>A recording row with its two participants (the lookups list recordings through their participants).</summary>
    private async Task<int> AddRow(string url)
    {
        // One statement inserts the recording, then two participants from unnest with is_from true
        // only for '100', and returns the new id.
        await using var cmd = _db.CreateCommand("with r as (insert into recordings (cl_participants_id, recording_url, start_time, end_time) "
            + "values (0, :url, now(), now()) returning id_recording), p as (insert into recording_participant (fkid_recordings, dn_type, dn, is_from) "
            + "select id_recording, 0, dn, dn = '100' from r, unnest(array['100', '101']) dn) select id_recording from r");
        cmd.Parameters.AddWithValue("url", url);
        return (int)(await cmd.ExecuteScalarAsync())!;
    }

    /// <summary>The rows of this test's folder: url, start, call type and the participants (is_from, dn, caller, name, dn_type).</summary>
    private async Task<List<(int Id, string Url, DateTime Start, int CallType, string Parts)>> Rows()
    {
        // Participants are joined into one string with the is_from true row first, e.g.
        // "t|100|||0;f|101|||0", where empty fields are nulls.
        await using var cmd = _db.CreateCommand("select id_recording, recording_url, start_time, call_type, "
            + "(select string_agg(format('%s|%s|%s|%s|%s', is_from, dn, caller_number, display_name, dn_type), ';' order by is_from desc) "
            + "from recording_participant where fkid_recordings=id_recording) from recordings where recording_url like :f order by recording_url");
        cmd.Parameters.AddWithValue("f", _folder + "/%");
        var rows = new List<(int, string, DateTime, int, string)>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            rows.Add((reader.GetInt32(0), reader.GetString(1), reader.GetDateTime(2), reader.GetInt32(3), reader.IsDBNull(4) ? null : reader.GetString(4)));
        return rows;
    }

    /// <summary>
    /// Latin1 maps each character to one byte, so the raw text the sink received turns back into
    /// the same bytes for MimeKit.
    /// </summary>
    private static MimeMessage Mail(string raw) => MimeMessage.Load(new MemoryStream(Encoding.Latin1.GetBytes(raw)));

    [Fact]
    public async Task Run_deletes_stale_rows_adds_rows_for_new_recordings_mails_success_and_a_second_run_changes_nothing()
    {
        using var sink = new SmtpSink();
        UseSmtp(sink.Port);
        // Names follow "[name]_from-to_yyyyMMddHHmmss"; this one also carries a "(1)" suffix
        // before the extension.
        const string newFile = "[Reception]_101-5550100_20250102030405(1).wav";
        const string knownFile = "[Ann]_100-101_20250101000000.wav";
        WriteFile(newFile);
        WriteFile(knownFile);
        // The run ends with only two rows, so neither this name nor the .txt file below gets a
        // row.
        WriteFile("note.wav");
        WriteFile("[Bob]_102-103_20250101000000.txt");
        var known = await AddRow(Url(knownFile));
        // A row without a file: the run is expected to delete it.
        await AddRow(Url("[Gone]_100-101_20250101000000.wav"));

        var (code, output) = RunRecSync();

        Assert.True(code == 0, output);
        var rows = await Rows();
        Assert.Equal(2, rows.Count);
        // The existing row keeps its id and its participants unchanged.
        Assert.Equal((known, Url(knownFile)), (rows[0].Id, rows[0].Url));
        Assert.Equal("t|100|||0;f|101|||0", rows[0].Parts);
        Assert.Equal(Url(newFile), rows[1].Url);
        // The start time comes from the stamp: 20250102030405 gives 2025-01-02 03:04:05 UTC.
        Assert.Equal(new DateTime(2025, 1, 2, 3, 4, 5, DateTimeKind.Utc), rows[1].Start.ToUniversalTime());
        Assert.Equal(2, rows[1].CallType);
        // Here the from side 101, three digits, gets dn_type -1 and the caller name, while the
        // longer 5550100 gets 0; call type is 2.
        Assert.Equal("t|101|101|Reception|-1;f|5550100|5550100||0", rows[1].Parts);
        Assert.Equal("0", _ps.GetParameterValue("RECS_SYNC_REQUIRED"));
        var mail = Mail(await sink.Received.WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.Equal("Recordings synchronized on pbx.test.local", mail.Subject);
        Assert.Equal("admin@test.local", Assert.Single(mail.To.Mailboxes).Address);
        // A successful run attaches no log.
        Assert.Empty(mail.Attachments);

        // a second run finds every file with its row and every row with its file
        (code, output) = RunRecSync();
        Assert.True(code == 0, output);
        // Tuple equality compares ids, urls, times, call types and participants, so any change
        // made by the second run fails the test.
        Assert.Equal(rows, await Rows());
    }

    [Fact]
    public async Task Recordings_root_that_is_no_folder_fails_with_2_touches_no_row_and_mails_the_log()
    {
        using var sink = new SmtpSink();
        UseSmtp(sink.Port);
        var stale = await AddRow(Url("[Gone]_100-101_20250101000000.wav"));
        var notAFolder = Path.Combine(_root, "missing");
        // Set directly, since CALLRECORDSROOT is already in _parameters from the constructor.
        _ps.SetParameter("CALLRECORDSROOT", notAFolder);

        var (code, output) = RunRecSync();

        // The process exits with 1; the 2 in the test name is the value RECS_SYNC_REQUIRED is left
        // at.
        Assert.True(code == 1, output);
        // The stale row survives, so a failed run deletes nothing.
        Assert.Equal(stale, Assert.Single(await Rows()).Id);
        Assert.Equal("2", _ps.GetParameterValue("RECS_SYNC_REQUIRED"));
        var mail = Mail(await sink.Received.WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.Equal("Recordings synchronization failed on pbx.test.local", mail.Subject);
        Assert.Contains("DirectoryNotFoundException", mail.TextBody);
        var log = Assert.IsType<MimePart>(Assert.Single(mail.Attachments));
        Assert.Equal("RecSync.log", log.FileName);
        var text = new StreamReader(log.Content.Open()).ReadToEnd();
        // The log attached to the failure mail carries the full exception message with the path.
        Assert.Contains($"Could not find a part of the path '{notAFolder}'", text);
    }

    [Fact]
    public void Without_its_settings_file_the_run_ends_with_exit_code_1()
    {
        var empty = Path.Combine(_root, "no-app-data");
        Directory.CreateDirectory(empty);

        // The app data folder is empty, so the program finds no settings file.
        var (code, output) = RunRecSync(empty);

        Assert.True(code == 1, output);
        Assert.Contains("BRIVOLIAPhoneSystem.ini file can't be opened", output);
        // The program reports the missing file itself and ends without an unhandled exception.
        Assert.DoesNotContain("Unhandled exception", output);
    }

    [Fact]
    public async Task Without_admin_address_no_mail_is_sent_and_names_without_a_parsable_stamp_or_a_longer_side_still_get_rows()
    {
        using var sink = new SmtpSink();
        UseSmtp(sink.Port, admin: null);
        // "2025" is no full stamp, so the start falls back to about the run time, checked with one
        // second of slack before the run.
        const string shortStamp = "[Bob]_5550100-101_2025.wav";
        // Both sides have three digits.
        const string sameLength = "[Cy]_100-200_20250101000000.wav";
        WriteFile(shortStamp);
        WriteFile(sameLength);
        var before = DateTime.UtcNow.AddSeconds(-1);

        var (code, output) = RunRecSync();

        Assert.True(code == 0, output);
        var rows = await Rows();
        Assert.Equal([Url(shortStamp), Url(sameLength)], rows.Select(r => r.Url));
        Assert.InRange(rows[0].Start.ToUniversalTime(), before, DateTime.UtcNow);
        // From side 5550100 is longer than 101: call type 1, dn_type 0 for the longer side and -1
        // for the shorter, as in the first test mirrored.
        Assert.Equal((1, "t|5550100|5550100|Bob|0;f|101|101||-1"), (rows[0].CallType, rows[0].Parts));
        // Equal lengths: call type 0 and dn_type -1 on both sides.
        Assert.Equal((0, "t|100|100|Cy|-1;f|200|200||-1"), (rows[1].CallType, rows[1].Parts));
        Assert.Equal("0", _ps.GetParameterValue("RECS_SYNC_REQUIRED"));
        // With no admin address the run only notes it in its log under the Instance1 folder.
        Assert.Contains("admin email is not set", File.ReadAllText(Path.Combine(TestEnvironment.AppData, "Instance1", "Data", "Logs", "RecSync.log")));
        // A one-second wait with no mail confirms none was sent.
        Assert.False(sink.Received.Wait(TimeSpan.FromSeconds(1)));
    }
}
