/*
 * Exercises the recordings service from the shared container against rows each test inserts on its
 * own random day, so results can be compared as exact id lists. Each test has a fresh
 * RecordingsEnv, and its Dispose removes that test's rows, folder and CALLRECORDSROOT setting. One
 * test covers fetching, reading and deleting a local file; one covers the Lookup filters, ordering
 * and paging; one covers participant and transcription matching; and one covers the bulk count and
 * fetch before a cutoff.
 */
using _BRIVOLIA.Recordings;
using Xunit;
using static Backend.Tests.Part003.RecordingsEnv;

namespace Backend.Tests.Part003;

/// <summary>
/// The recordings service from the container on local storage: the factory, the lookups and their
/// filters, the bulk count and fetch, and the file jobs of a local recording.
/// </summary>
public sealed class RecordingsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own env, day and
    /// folder.
    /// </summary>
    private readonly RecordingsEnv _env = new();

    public void Dispose() => _env.Dispose();

    [Fact]
    public async Task Factory_serves_local_recordings_from_CALLRECORDSROOT_read_stream_and_delete()
    {
        var recordings = _env.CreateRecordings();
        Assert.False(recordings.IsArchiveEnabled);
        var url = $"100/{Guid.NewGuid():N}.wav";
        // The participants go in callee first; the ToString check below shows they come back in
        // insertion order, as the name followed by the dn in parentheses.
        var id = await _env.AddRecording(url, 5, 0, Bytes(1), Party(false, "101", "Bob"), Party(true, "100", "Ann"));

        var byId = await recordings.GetRecordingById(id, CancellationToken.None);
        Assert.Equal((url, _env.Day.AddMinutes(5), false), (byId.RecordingUrl, byId.StartTime, byId.IsArchived));
        Assert.Equal(["Bob (101)", "Ann (100)"], byId.Participants.Select(p => p.ToString()));
        Assert.Equal(id, (await recordings.GetRecordingByName(url, CancellationToken.None)).Id);
        // -1 never matches a generated id, so an unknown id gives null rather than an exception.
        Assert.Null(await recordings.GetRecordingById(-1, CancellationToken.None));

        // The local path is CALLRECORDSROOT joined with the stored url, which is the file
        // AddRecording wrote.
        Assert.Equal(Path.Combine(_env.Folder, url), byId.GetLocalPath());
        Assert.True(await byId.Exists(CancellationToken.None));
        var copy = new MemoryStream();
        using (var stream = byId.GetStream())
            await stream.CopyToAsync(copy);
        // Bytes(1) regenerates the same 20,000 bytes, so equality shows the stream returned the
        // file unchanged.
        Assert.Equal(Bytes(1), copy.ToArray());
        // without archive storage, archiving is refused
        await Assert.ThrowsAsync<FileNotFoundException>(() => byId.Archive());

        // Delete takes an open connection; afterwards the file, the row and Exists all report the
        // recording gone, and GetStream throws FileNotFoundException.
        await using (var conn = await _env.Db.OpenConnectionAsync())
            await byId.Delete(conn);
        Assert.False(File.Exists(Path.Combine(_env.Folder, url)));
        Assert.Null(await _env.Row(id));
        Assert.False(await byId.Exists(CancellationToken.None));
        Assert.Throws<FileNotFoundException>(() => byId.GetStream());
    }

    [Fact]
    public async Task Lookup_filters_by_call_type_time_archived_id_url_and_sorts_and_pages()
    {
        var recordings = _env.CreateRecordings();
        // Three recordings at minutes 10, 20 and 30 with call types 0, 1 and 2; the filter checks
        // below show 1 counts as inbound, 2 as outbound, both as external, and 0 as local.
        var local = await _env.AddRecording($"{Guid.NewGuid():N}.wav", 10, 0, null, Party(true, "100"), Party(false, "101"));
        var inbound = await _env.AddRecording($"{Guid.NewGuid():N}.wav", 20, 1, null, Party(true, "10000", caller: "+4420555", type: 1), Party(false, "100"));
        var outboundUrl = $"{Guid.NewGuid():N}.wav";
        var outbound = await _env.AddRecording(outboundUrl, 30, 2, null, Party(true, "101"), Party(false, "10000", caller: "+1555", type: 1));
        // Only outbound is marked archived, which both the archived filter and the isArchived sort
        // below depend on.
        await using (var cmd = _env.Db.CreateCommand($"update recordings set archived=true where id_recording={outbound}"))
            await cmd.ExecuteNonQueryAsync();

        static int[] Ids(IList<RecordingData> list) => list.Select(r => r.Id).ToArray();
        // With no sort given, the newest start comes first: minute 30, then 20, then 10.
        Assert.Equal([outbound, inbound, local], Ids(await _env.LookupDay(recordings)));
        Assert.Equal([outbound, inbound], Ids(await _env.LookupDay(recordings, RecordingCallTypeFilter.External)));
        Assert.Equal([inbound], Ids(await _env.LookupDay(recordings, RecordingCallTypeFilter.Inbound)));
        Assert.Equal([outbound], Ids(await _env.LookupDay(recordings, RecordingCallTypeFilter.Outbound)));
        Assert.Equal([local], Ids(await _env.LookupDay(recordings, RecordingCallTypeFilter.Local)));
        // after is inclusive, before exclusive
        Assert.Equal([inbound], Ids(await recordings.Lookup(after: _env.Day.AddMinutes(20), before: _env.Day.AddMinutes(30))));

        // archived: true leaves only the row updated above.
        Assert.Equal([outbound], Ids(await recordings.Lookup(after: _env.Day, before: _env.Day.AddDays(1), archived: true)));
        // The id and url lookups pass no time window yet find exactly one row, because ids and
        // GUID urls are unique.
        Assert.Equal([inbound], Ids(await recordings.Lookup(id_recording: inbound)));
        Assert.Equal([outbound], Ids(await recordings.Lookup(recordingUrl: outboundUrl)));
        // startDate sorts oldest first, the reverse of the default.
        Assert.Equal([local, inbound, outbound], Ids(await recordings.Lookup(after: _env.Day, before: _env.Day.AddDays(1), sortPredicate: "startDate")));
        // archived last, each part newest first
        Assert.Equal([inbound, local, outbound], Ids(await recordings.Lookup(after: _env.Day, before: _env.Day.AddDays(1), sortPredicate: "isArchived")));
        // paging counts recordings, not participant rows
        var page = await recordings.Lookup(after: _env.Day, before: _env.Day.AddDays(1), offset: 1, limit: 1);
        // In the default newest-first order, offset 1 skips outbound and limit 1 keeps inbound,
        // which still carries both of its participants.
        Assert.Equal([inbound], Ids(page));
        Assert.Equal(2, page[0].Participants.Count);
        // Outbound, which starts exactly at the window's end of minute 30, is left out, and the
        // other two come back newest first.
        Assert.Equal([inbound, local], Ids(await recordings.GetAllRecordings(_env.Day, _env.Day.AddMinutes(30), false, 0, 5)));
    }

    [Fact]
    public async Task Lookup_matches_participants_by_side_name_tokens_did_caller_and_transcription()
    {
        var recordings = _env.CreateRecordings();
        // first is a local call between dns 100 and 101; second is an inbound call from an
        // external party with caller +4420555 to dn 100 with DID 8000. The same display name sits
        // on dn 100 in both, on the from side in first and on the to side in second.
        var first = await _env.AddRecording($"{Guid.NewGuid():N}.wav", 10, 0, null,
            Party(true, "100", "Ann Smith"), Party(false, "101", "Bob Jones"));
        var second = await _env.AddRecording($"{Guid.NewGuid():N}.wav", 20, 1, null,
            Party(true, "10000", "Acme Ltd", "+4420555", type: 1), Party(false, "100", "Ann Smith", did: "8000"));
        // Only first gets a transcription, so text matches can be told apart from participant
        // matches.
        await using (var cmd = _env.Db.CreateCommand($"update recordings set transcription='about the invoice' where id_recording={first}"))
            await cmd.ExecuteNonQueryAsync();

        async Task<int[]> Find(ParticipantFilter? from = null, ParticipantFilter? to = null, ParticipantFilter? any = null, string text = null) =>
            (await recordings.Lookup(after: _env.Day, before: _env.Day.AddDays(1), fromParticipant: from, toParticipant: to, anyParticipant: any, transcription: text))
            .Select(r => r.Id).ToArray();

        // Name matching ignores case: the lower-case surname finds only first, because in second
        // that name is on the to side.
        Assert.Equal([first], await Find(from: new ParticipantFilter { DNName = "smith" }));
        // % wildcards are accepted and match the to-side name in second.
        Assert.Equal([second], await Find(to: new ParticipantFilter { DNName = "%Smith%" }));
        // every token must match a word of the name, in any order
        Assert.Equal([first], await Find(to: new ParticipantFilter { DNName = "Jones, Bob" }));
        Assert.Empty(await Find(to: new ParticipantFilter { DNName = "Bob Smith" }));
        // CallerId matches on part of the number: 555 occurs within +4420555.
        Assert.Equal([second], await Find(any: new ParticipantFilter { CallerId = "555" }));
        Assert.Equal([second], await Find(any: new ParticipantFilter { DidNumber = "8000" }));
        // On any side, both recordings carry the name, and they come back newest first.
        Assert.Equal([second, first], await Find(any: new ParticipantFilter { DNName = "ann" }));
        // The transcription search ignores case.
        Assert.Equal([first], await Find(text: "INVOICE"));
        // transcription text or a participant match is enough; two letters are no transcription filter
        Assert.Equal([second, first], await Find(any: new ParticipantFilter { CallerId = "555" }, text: "invoice"));
        Assert.Equal([second, first], await Find(text: "in"));
    }

    [Fact]
    public async Task Bulk_count_and_fetch_filter_by_archived_and_before()
    {
        var recordings = _env.CreateRecordings();
        var before = _env.Day.AddHours(1);
        await using var conn = await _env.Db.OpenConnectionAsync();
        // The counts are taken first because other rows in the shared database may already fall
        // before the cutoff of Day plus one hour; the checks below compare differences.
        var all = await recordings.BulkCountRecordings(conn, null, before);
        var archived = await recordings.BulkCountRecordings(conn, true, before);

        // old at minute 10 and oldArchived at minute 20 fall before the 60-minute cutoff; late at
        // minute 120 does not.
        var old = await _env.AddRecording($"{Guid.NewGuid():N}.wav", 10, 0, null, Party(true, "100"), Party(false, "101"));
        var oldArchived = await _env.AddRecording($"{Guid.NewGuid():N}.wav", 20, 0, null, Party(true, "100"), Party(false, "101"));
        var late = await _env.AddRecording($"{Guid.NewGuid():N}.wav", 120, 0, null, Party(true, "100"), Party(false, "101"));
        await using (var cmd = _env.Db.CreateCommand($"update recordings set archived=true where id_recording={oldArchived}"))
            await cmd.ExecuteNonQueryAsync();

        // null counts archived and unarchived rows alike, giving two more; true counts only
        // oldArchived, giving one more.
        Assert.Equal(all + 2, await recordings.BulkCountRecordings(conn, null, before));
        Assert.Equal(archived + 1, await recordings.BulkCountRecordings(conn, true, before));
        var unarchived = (await recordings.BulkFetchRecordings(conn, false, before)).ToDictionary(r => r.Id);
        Assert.True(unarchived.ContainsKey(old) && !unarchived.ContainsKey(oldArchived) && !unarchived.ContainsKey(late));
        // The bulk fetch returns recordings without their participants, although two were inserted
        // for old.
        Assert.Empty(unarchived[old].Participants);
        // limit 1 caps the fetch at one recording, even though at least two match.
        Assert.Single(await recordings.BulkFetchRecordings(conn, null, before, limit: 1));
    }
}
