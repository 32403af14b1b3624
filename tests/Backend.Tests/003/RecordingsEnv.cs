/*
 * Builds one shared host for all tests, with the filesystem and recordings modules. Each test
 * instance gets its own temporary folder, set as the CALLRECORDSROOT parameter, and a random day
 * between 1990 and about 2000 to put its rows on. AddRecording inserts a recordings row and its
 * recording_participant rows over one connection and, when bytes are given, writes the file under
 * that folder. It records each new id so that Dispose can delete exactly those rows, remove the
 * parameter and delete the folder. Row reads back the columns the jobs write, and Party and Bytes
 * build participants and repeatable file contents.
 */
using _BRIVOLIA.Extension.Hosting;
using _BRIVOLIA.Filesystem.Autofac;
using _BRIVOLIA.Recordings;
using _BRIVOLIA.Recordings.Autofac;
using Autofac;
using Backend.Tests.Part058;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Npgsql;
using SOLLAVEX.Configuration;

namespace Backend.Tests.Part003;

/// <summary>
/// The container as the programs build it for recordings (UsePhoneSystemHost with the filesystem
/// and recordings modules), a recordings folder of the test's own set as CALLRECORDSROOT, and
/// recording rows made in database_single on one day of the past of the test's own (removed again).
/// </summary>
internal sealed class RecordingsEnv : IDisposable
{
    /// <summary>
    /// Lazy builds the host once per process, on the first Resolve, and every instance then shares
    /// it; the sample ini is installed before the builder runs.
    /// </summary>
    private static readonly Lazy<IHost> host = new(() =>
    {
        ExtensionUtilsHost.InstallSampleIni();
        return Host.CreateDefaultBuilder()
            .UsePhoneSystemHost(new HostingOptions { WindowsServiceName = "RecordingsTests", LogFilename = "RecordingsTests.log" }, builder =>
            {
                // Both modules go into the Autofac builder that the hosting extension hands over,
                // so the recordings services resolve through these registrations.
                builder.RegisterModule<FilesystemModule>();
                builder.RegisterModule<SollavexRecordingsModule>();
            })
            .Build();
    });

    /// <summary>
    /// Ids of each recording row this instance inserted; Dispose deletes exactly these and leaves
    /// any other rows in the shared database alone.
    /// </summary>
    private readonly List<int> _ids = [];

    /// <summary>
    /// Creates the folder before pointing CALLRECORDSROOT at it, so the root exists before anything
    /// reads or writes under it; reading Ps here also builds the shared host on the first
    /// construction.
    /// </summary>
    public RecordingsEnv()
    {
        Directory.CreateDirectory(Folder);
        Ps.SetParameter("CALLRECORDSROOT", Folder);
    }

    /// <summary>
    /// Every resolve goes through the one shared host, so singletons are shared between tests;
    /// GetRequiredService throws when T is not registered.
    /// </summary>
    public static T Resolve<T>() => host.Value.Services.GetRequiredService<T>();

    public IPhoneSystem Ps => Resolve<IPhoneSystem>();

    public NpgsqlDataSource Db => Resolve<NpgsqlDataSource>();

    /// <summary>
    /// A new GUID in N format (32 hex digits, no dashes) per instance keeps repeated or parallel
    /// tests from sharing a folder.
    /// </summary>
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "rec003-" + Guid.NewGuid().ToString("N"));

    /// <summary>The day the recordings of this test start on (Lookup(after: Day, before: Day + 1 day) finds only them).</summary>
    public DateTimeOffset Day { get; } = new DateTimeOffset(1990, 1, 1, 0, 0, 0, TimeSpan.Zero).AddDays(Random.Shared.Next(0, 3650));

    public IRecordings CreateRecordings() => Resolve<IRecordingsFactory>().CreateRecordings();

    /// <summary>
    /// Queries the half-open window from Day to Day plus one day; because Day is random per
    /// instance, only this instance's rows are expected there, and the other filters are passed
    /// through by name.
    /// </summary>
    public Task<IList<RecordingData>> LookupDay(IRecordings recordings, RecordingCallTypeFilter callType = RecordingCallTypeFilter.All,
        string visibleToDn = null, bool? personalOnly = null, bool? checkRights = null) =>
        recordings.Lookup(callType, Day, Day.AddDays(1), visibleToDn: visibleToDn, personalOnly: personalOnly, checkRights: checkRights);

    /// <summary>A recording row starting <paramref name="minute"/> minutes into Day with its participants; the file is written when given.</summary>
    public async Task<int> AddRecording(string url, int minute, int callType = 0, byte[] file = null, params RecParticipant[] participants)
    {
        // One connection serves the recording insert and every participant insert, with no
        // explicit transaction; the id is recorded before the participants go in, so Dispose still
        // removes the row if a participant insert fails.
        await using var conn = await Db.OpenConnectionAsync();
        // cl_participants_id is fixed at 0, and the row lasts one minute: minute 5 gives 00:05 to
        // 00:06 on Day; returning id_recording hands back the generated key.
        await using var cmd = new NpgsqlCommand("insert into recordings (cl_participants_id, recording_url, start_time, end_time, call_type) "
            + "values (0, :url, :start, :end, :type) returning id_recording", conn);
        cmd.Parameters.AddWithValue("url", url);
        cmd.Parameters.AddWithValue("start", Day.AddMinutes(minute));
        cmd.Parameters.AddWithValue("end", Day.AddMinutes(minute + 1));
        cmd.Parameters.AddWithValue("type", callType);
        // ExecuteScalarAsync gives the returned key as an object, and the cast expects an int
        // column.
        var id = (int)(await cmd.ExecuteScalarAsync())!;
        _ids.Add(id);
        foreach (var p in participants)
        {
            await using var insert = new NpgsqlCommand("insert into recording_participant (fkid_recordings, dn_type, dn, caller_number, display_name, did_number, is_from) "
                + "values (:id, :type, :dn, :caller, :name, :did, :from)", conn);
            insert.Parameters.AddWithValue("id", id);
            insert.Parameters.AddWithValue("type", (int)p.DnType);
            // Optional participant fields map null to DBNull.Value, so a missing field is stored
            // as SQL NULL.
            insert.Parameters.AddWithValue("dn", (object)p.Dn ?? DBNull.Value);
            insert.Parameters.AddWithValue("caller", (object)p.CallerNumber ?? DBNull.Value);
            insert.Parameters.AddWithValue("name", (object)p.DisplayName ?? DBNull.Value);
            insert.Parameters.AddWithValue("did", (object)p.DidNumber ?? DBNull.Value);
            insert.Parameters.AddWithValue("from", p.IsFrom);
            await insert.ExecuteNonQueryAsync();
        }
        if (file != null)
        {
            // The url may contain subfolders, for example a dn folder, so the file's parent
            // directory is created under Folder before writing.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Folder, url))!);
            await File.WriteAllBytesAsync(Path.Combine(Folder, url), file);
        }
        return id;
    }

    /// <summary>The row's columns that the jobs write, or null when the row is gone.</summary>
    public async Task<(bool Archived, string ArchivedUrl, string Transcription, string Summary, int? Sentiment, int? Result)?> Row(int id)
    {
        // The result is a nullable tuple, so a row that no longer exists, for example after
        // Delete, gives null.
        await using var cmd = Db.CreateCommand("select archived, archived_url, transcription, summary, sentiment_score, result from recordings where id_recording=:id");
        cmd.Parameters.AddWithValue("id", id);
        await using var reader = await cmd.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) return null;
        // archived is cast directly and must not be null; the other columns use as, which turns
        // DBNull into null.
        return ((bool)reader[0], reader[1] as string, reader[2] as string, reader[3] as string, reader[4] as int?, reader[5] as int?);
    }

    /// <summary>
    /// CallerNumber falls back to the dn when no caller is given; the type integer is cast to
    /// EndpointType and defaults to 0.
    /// </summary>
    public static RecParticipant Party(bool from, string dn, string name = null, string caller = null, string did = null, int type = 0) =>
        new() { IsFrom = from, Dn = dn, DisplayName = name, CallerNumber = caller ?? dn, DidNumber = did, DnType = (_BRIVOLIA.CallHistory.EndpointType)type };

    /// <summary>
    /// Fills 20,000 bytes from a Random seeded with seed, so Bytes(1) returns the same content on
    /// every call and can be compared with what a stream reads back.
    /// </summary>
    public static byte[] Bytes(int seed)
    {
        var data = new byte[20_000];
        new Random(seed).NextBytes(data);
        return data;
    }

    /// <summary>
    /// Passes the id list as an array for = any(:ids), so only this instance's rows go; then it
    /// removes the parameter and deletes the folder recursively, together with any written files.
    /// </summary>
    public void Dispose()
    {
        using (var cmd = Db.CreateCommand("delete from recordings where id_recording = any(:ids)"))
        {
            cmd.Parameters.AddWithValue("ids", _ids.ToArray());
            cmd.ExecuteNonQuery();
        }
        Ps.DeleteParameter("CALLRECORDSROOT");
        Directory.Delete(Folder, true);
    }
}
