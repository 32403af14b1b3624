/*
 * Provides one shared generic host and database helpers for the user-data tests. The host is built
 * lazily and started on first use of Services. It registers the audit-writer, filesystem,
 * user-data and recordings Autofac modules, plus a recording proxy for ITemplatesFactory. Every
 * other helper reaches the phone system and the NpgsqlDataSource through it, and InScope gives
 * each service call its own DI scope. The SQL helpers seed recordings, chat and call history and
 * count them again. Cleanup removes what a test left for a number, and CallRecorder captures
 * proxied calls for later assertions.
 */
using System.Reflection;
using _BRIVOLIA.AuditLog.Autofac;
using _BRIVOLIA.Extension.Hosting;
using _BRIVOLIA.Filesystem.Autofac;
using _BRIVOLIA.Recordings.Autofac;
using _BRIVOLIA.UserData.Autofac;
using Autofac;
using GenericUtilsNet;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Npgsql;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;

namespace Backend.Tests.Part039;

/// <summary>
/// The host as the hotel program (057) builds it: UsePhoneSystemHost with the audit writer and
/// UserDataModule, AddMemoryCache and AddUserData, over the run's app data folder (sample ini:
/// local PostgreSQL, configuration stand-in), with the filesystem and recordings modules. The
/// templates factory (030), which reboots the guest's phones, is a call recorder here.
/// </summary>
internal static class UserDataHost
{
    /// <summary>
    /// Lets tests inspect the calls made on templatesFactory, for example to find a Reprovision for
    /// an extension.
    /// </summary>
    public static readonly CallRecorder Templates;
    static readonly ITemplatesFactory templatesFactory;

    /// <summary>
    /// The Lazy below reads templatesFactory only on first access, which comes after this
    /// constructor has assigned it.
    /// </summary>
    static UserDataHost() => Templates = CallRecorder.Create(out templatesFactory);

    /// <summary>
    /// Built once per test run, and shared by every test class that uses these helpers; Lazy's
    /// default mode lets only one thread run the builder.
    /// </summary>
    static readonly Lazy<IHost> host = new(() =>
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "058_ExtensionUtils"))) dir = dir.Parent;
        Directory.CreateDirectory(PathUtils.GetAppDataBinPath());
        // Copies the ini file into the app data bin folder, overwriting any earlier copy, before
        // the host is built.
        File.Copy(Path.Combine(dir.FullName, "058_ExtensionUtils", "BRIVOLIAPhoneSystem.ini"), Path.Combine(PathUtils.GetAppDataBinPath(), "BRIVOLIAPhoneSystem.ini"), true);
        var built = Host.CreateDefaultBuilder()
            .UsePhoneSystemHost(new HostingOptions { WindowsServiceName = "UserDataTests", LogFilename = "UserDataTests.log" }, b =>
            {
                b.RegisterModule<AuditWriterModule>();
                b.RegisterModule<FilesystemModule>();
                b.RegisterModule<UserDataModule>();
                b.RegisterModule<SollavexRecordingsModule>();
                // Registers the proxy as the container's ITemplatesFactory, so calls through that
                // interface are recorded in Templates.
                b.RegisterInstance(templatesFactory);
            })
            .ConfigureServices(services =>
            {
                services.AddMemoryCache();
                services.AddUserData();
            })
            .Build();
        // Started rather than only built, so the host's hosted services are running before the
        // first test uses it.
        built.Start();
        return built;
    });

    public static IServiceProvider Services => host.Value.Services;

    /// <summary>
    /// Resolved anew on every access; the container decides whether that yields the same instance
    /// each time.
    /// </summary>
    public static IPhoneSystem Ps => Services.GetRequiredService<IPhoneSystem>();

    public static NpgsqlDataSource Db => Services.GetRequiredService<NpgsqlDataSource>();

    /// <summary>Runs a call on a service of a new scope (the scoped services live per scope).</summary>
    public static async Task<TResult> InScope<T, TResult>(Func<T, Task<TResult>> call)
    {
        // The scope is disposed only after the awaited call has finished, so scoped services stay
        // alive for the whole call and are released right after it.
        await using var scope = Services.CreateAsyncScope();
        return await call(scope.ServiceProvider.GetRequiredService<T>());
    }

    public static async Task InScope<T>(Func<T, Task> call)
    {
        await using var scope = Services.CreateAsyncScope();
        await call(scope.ServiceProvider.GetRequiredService<T>());
    }

    /// <summary>A saved extension with a number no other test uses.</summary>
    public static Extension NewExtension()
    {
        // The number is "39" followed by eight random digits (10000000 to 99999998, upper bound
        // exclusive), so every number has ten digits; clashes are unlikely but not ruled out.
        var ext = Ps.GetTenant().CreateExtension("39" + Random.Shared.Next(10000000, 99999999));
        ext.FirstName = "Ann";
        ext.LastName = "Guest";
        ext.Save();
        return ext;
    }

    /// <summary>
    /// Reads a fresh copy by number; the cast expects the number to still belong to an Extension.
    /// </summary>
    public static Extension Reload(Extension ext) => (Extension)Ps.GetDNByNumber(ext.Number);

    /// <summary>(revoked, reason) of each stored token of the user, oldest first.</summary>
    public static async Task<List<(bool Revoked, int? Reason)>> Tokens(string username)
    {
        // Ordering by id gives insertion order, which the list assertions compare against.
        await using var cmd = Db.CreateCommand("SELECT revoked IS NOT NULL, reason_revoked FROM private.refresh_tokens WHERE username = $1 ORDER BY id");
        cmd.Parameters.AddWithValue(username);
        await using var reader = await cmd.ExecuteReaderAsync();
        var rows = new List<(bool, int?)>();
        while (await reader.ReadAsync())
            rows.Add((reader.GetBoolean(0), reader.IsDBNull(1) ? null : reader.GetInt32(1)));
        return rows;
    }

    public static async Task<List<(int Action, string Object, string Old, string New)>> AuditRows(string objectNamePart)
    {
        // Polls up to 100 times, 50 ms apart, which is about five seconds. It returns as soon as
        // any matching row exists, so a row written later is not waited for. An empty result
        // therefore costs the full wait.
        for (int i = 0; i < 100; i++)
        {
            await using var cmd = Db.CreateCommand("SELECT action, object_name, prev_data, new_data FROM audit_log WHERE object_name LIKE $1 ORDER BY id");
            // Wildcards on both sides match any object name containing the text, including longer
            // numbers that start with it.
            cmd.Parameters.AddWithValue("%" + objectNamePart + "%");
            await using var reader = await cmd.ExecuteReaderAsync();
            var rows = new List<(int, string, string, string)>();
            while (await reader.ReadAsync())
                rows.Add((reader.GetInt32(0), reader.GetString(1), reader.IsDBNull(2) ? null : reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetString(3)));
            if (rows.Count > 0) return rows;
            await Task.Delay(50);
        }
        return [];
    }

    /// <summary>A recording row of the DN (as participant) with its file in the CALLRECORDSROOT folder.</summary>
    public static async Task<(int Id, string File)> AddRecording(string dn)
    {
        // CALLRECORDSROOT points at a temp folder, and recording_url is stored as
        // "<dn>/<guid>.wav" relative to that folder.
        var folder = Path.Combine(Path.GetTempPath(), "rec039");
        Ps.SetParameter("CALLRECORDSROOT", folder);
        var url = dn + "/" + Guid.NewGuid().ToString("N") + ".wav";
        Directory.CreateDirectory(Path.Combine(folder, dn));
        await File.WriteAllTextAsync(Path.Combine(folder, url), "x");
        // One statement inserts the recording and two participant rows, one for the DN and one for
        // a fixed "other". is_from is true only for the DN; both rows return the same recording
        // id, and ExecuteScalar takes the first.
        await using var cmd = Db.CreateCommand("WITH r AS (INSERT INTO recordings (cl_participants_id, recording_url, start_time, end_time) VALUES (0, $1, now(), now()) RETURNING id_recording) "
            + "INSERT INTO recording_participant (fkid_recordings, dn_type, dn, is_from) SELECT id_recording, 0, dn, dn = $2 FROM r, unnest(array[$2, 'other']) dn RETURNING fkid_recordings");
        cmd.Parameters.AddWithValue(url);
        cmd.Parameters.AddWithValue(dn);
        // Returns the new recording id and the absolute path of its file, which the check-out fact
        // expects to disappear.
        return ((int)(await cmd.ExecuteScalarAsync())!, Path.Combine(folder, url));
    }

    public static async Task<bool> RecordingExists(int id)
    {
        await using var cmd = Db.CreateCommand("SELECT count(*) FROM recordings WHERE id_recording = $1");
        cmd.Parameters.AddWithValue(id);
        // count(*) comes back as a bigint, hence the cast to long.
        return (long)(await cmd.ExecuteScalarAsync())! > 0;
    }

    /// <summary>
    /// The number's history: a chat conversation (party and message text are the number) with an
    /// unfinished result, the number as its local member and the message's sender, a call with
    /// one segment whose party is the number, the number's own call-history row and a scheduled
    /// report. Returns the call's id.
    /// </summary>
    public static async Task<int> AddHistory(string dn)
    {
        // Data-modifying CTEs create all rows in one statement, and the final SELECT returns the
        // call id. The DN doubles as chat party, member number, message text, party-info dn,
        // history owner and report dn, so History and Cleanup can find every row by it.
        await using var cmd = Db.CreateCommand("""
            WITH c AS (INSERT INTO chat_conversation (party) VALUES ($1) RETURNING id),
            r AS (INSERT INTO chat_results (fkid_conversation) SELECT id FROM c),
            m AS (INSERT INTO chat_conversation_member (fkid_conversation, participant_no, participant_pbx, type) SELECT id, $1, '', 0 FROM c RETURNING id),
            msg AS (INSERT INTO chat_message (fkid_chat_conversation, message, time_sent) SELECT id, $1, now() FROM c RETURNING id_message),
            p AS (INSERT INTO chat_participant (fkid_message, fkid_chat_conversation_member, is_sender) SELECT id_message, m.id, true FROM msg, m),
            call AS (INSERT INTO cl_calls (start_time) VALUES (now()) RETURNING id),
            info AS (INSERT INTO cl_party_info (dn) VALUES ($1) RETURNING id),
            part AS (INSERT INTO cl_participants (call_id, info_id) SELECT call.id, info.id FROM call, info RETURNING id, call_id),
            seg AS (INSERT INTO cl_segments (call_id, src_part_id, dst_part_id) SELECT call_id, id, id FROM part),
            h AS (INSERT INTO myphone_callhistory_v14 (call_id, dnowner, start_time) SELECT id, $1, now() FROM call),
            rep AS (INSERT INTO scheduled_reports (dn, name, type, schedule_type, filter_description, report_link, report_params, email_addresses) VALUES ($1, 'calls', 1, 1, '', 'link', '{}', ''))
            SELECT id FROM call
            """);
        cmd.Parameters.AddWithValue(dn);
        return (int)(await cmd.ExecuteScalarAsync())!;
    }

    /// <summary>What is left of AddHistory's rows: (chat: conversation, member, message; calls:
    /// call, party, own row; scheduled reports).</summary>
    public static async Task<(long Chat, long Calls, long Reports)> History(string dn, int callId)
    {
        // Each column sums three counts (one for reports). Right after AddHistory they read 3, 3
        // and 1, which is what the facts expect for a number left untouched.
        await using var cmd = Db.CreateCommand("""
            SELECT (SELECT count(*) FROM chat_conversation WHERE party = $1) + (SELECT count(*) FROM chat_conversation_member WHERE participant_no = $1) + (SELECT count(*) FROM chat_message WHERE message = $1),
                   (SELECT count(*) FROM cl_calls WHERE id = $2) + (SELECT count(*) FROM cl_party_info WHERE dn = $1) + (SELECT count(*) FROM myphone_callhistory_v14 WHERE dnowner = $1),
                   (SELECT count(*) FROM scheduled_reports WHERE dn = $1)
            """);
        cmd.Parameters.AddWithValue(dn);
        cmd.Parameters.AddWithValue(callId);
        await using var reader = await cmd.ExecuteReaderAsync();
        await reader.ReadAsync();
        return (reader.GetInt64(0), reader.GetInt64(1), reader.GetInt64(2));
    }

    public static async Task Cleanup(string number)
    {
        // The named parameter n is reused across all five statements of the batch. The chat rows
        // are found through the party and message text that AddHistory filled with the number.
        await using var history = Db.CreateCommand("SELECT sp_delete_mcm_entity_cl_call_history(:n); DELETE FROM myphone_callhistory_v14 WHERE dnowner = :n; DELETE FROM scheduled_reports WHERE dn = :n; "
            + "DELETE FROM chat_message WHERE message = :n; DELETE FROM chat_conversation WHERE party = :n");
        history.Parameters.AddWithValue("n", number);
        await history.ExecuteNonQueryAsync();
        await using var cmd = Db.CreateCommand("DELETE FROM private.refresh_tokens WHERE username = $1");
        cmd.Parameters.AddWithValue(number);
        await cmd.ExecuteNonQueryAsync();
        // Deletes every recording in which the number took part, found through its participant
        // rows.
        await using var recordings = Db.CreateCommand("DELETE FROM recordings WHERE id_recording IN (SELECT fkid_recordings FROM recording_participant WHERE dn = $1)");
        recordings.Parameters.AddWithValue(number);
        await recordings.ExecuteNonQueryAsync();
        // Uses the same substring match as AuditRows, so a number that starts with this one, such
        // as the number plus "1", loses its audit rows too.
        await using var audit = Db.CreateCommand("DELETE FROM audit_log WHERE object_name LIKE $1");
        audit.Parameters.AddWithValue("%" + number + "%");
        await audit.ExecuteNonQueryAsync();
        // The null-conditional covers numbers with no DN, such as the token tests' user names.
        Ps.GetDNByNumber(number)?.Delete();
        // Wake-up records are keyed by number in S_WAKEUPCALLS, and any that are left are deleted
        // one by one.
        foreach (var stat in Ps.InitializeStatistics("S_WAKEUPCALLS").Where(s => s.Key == number))
            stat.Delete();
    }
}

/// <summary>Records the calls made through an interface; every call returns the default value.</summary>
public class CallRecorder : DispatchProxy
{
    /// <summary>
    /// Locked on every access, because calls through the proxy may come from several threads.
    /// </summary>
    readonly List<(string Method, object[] Args)> calls = new();

    public static CallRecorder Create<T>(out T proxy)
    {
        // DispatchProxy.Create returns a generated subclass of CallRecorder that also implements
        // T, so the proxy and the recorder are the same object, hence the cast through object.
        proxy = DispatchProxy.Create<T, CallRecorder>();
        return (CallRecorder)(object)proxy;
    }

    public List<(string Method, object[] Args)> Calls
    {
        // Returns a copy taken under the lock, so callers can enumerate it while new calls keep
        // arriving.
        get { lock (calls) return calls.ToList(); }
    }

    protected override object Invoke(MethodInfo method, object[] args)
    {
        lock (calls) calls.Add((method.Name, args));
        // Value-type results get their default through Activator, for example 0 for int or false
        // for bool; void and reference types, including Task and string, get null.
        return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
    }
}
