/*
 * Runs recording archive operations against an FTP server fixture configured as the REC remote
 * storage, with archived files under archive/Rec on the fixture root. Each test adds a recording
 * file and row through RecordingsEnv and acts on it through IRecordings. It then checks the local
 * folder, the FTP folder and the database row. Statistics records the tests create are collected
 * in _stats, and Dispose deletes them along with the storage parameters.
 */
using _BRIVOLIA.Filesystem;
using _BRIVOLIA.Recordings;
using Backend.Tests.Part015;
using GenericUtilsNet;
using SOLLAVEX.Configuration;
using Xunit;
using static Backend.Tests.Part003.RecordingsEnv;

namespace Backend.Tests.Part003;

/// <summary>
/// Archive storage of recordings (the REC remote storage, here on a local FTP server): archive,
/// unarchive, read and delete an archived recording, and archiving once transcription is done.
/// </summary>
public sealed class ArchiveTests : IClassFixture<FtpServerFixture>, IDisposable
{
    private readonly FtpServerFixture _ftp;
    private readonly RecordingsEnv _env = new();
    /// <summary>
    /// Statistics records the tests create; Dispose deletes each one.
    /// </summary>
    private readonly List<Statistics> _stats = [];

    public ArchiveTests(FtpServerFixture ftp)
    {
        _ftp = ftp;
        // The archive folder must exist on the FTP root before storage points at it.
        Directory.CreateDirectory(Path.Combine(_ftp.Root, "archive"));
        new LocationSettings
        {
            FileSystemType = FileSystemType.Ftp, FtpPath = _ftp.Url("archive"),
            FtpUser = FtpServerFixture.User, FtpPassword = FtpServerFixture.Password
        }.Write(_env.Ps);
        RemoteStorageService.SetEnabled(_env.Ps, RemoteStorageSubsystem.REC, true, null);
        // With REC enabled and its folder set to Rec, archived files land under archive/Rec, which
        // is where Archived looks.
        RemoteStorageService.SetFolder(_env.Ps, RemoteStorageSubsystem.REC, "Rec", null);
    }

    public void Dispose()
    {
        foreach (var s in _stats)
            s.Delete();
        // Removes the remote storage parameter and the REC enable and folder parameters set in the
        // constructor.
        foreach (var name in new[] { ParameterDefinitions.RemoteStorage.Name, "REC_REMOTE_ENABLE", "REC_REMOTE_FOLDER" })
            _env.Ps.DeleteParameter(name);
        _env.Dispose();
    }

    /// <summary>
    /// Maps a recording url to the path of its archived copy on the fixture's disk.
    /// </summary>
    private string Archived(string url) => Path.Combine(_ftp.Root, "archive", "Rec", url);

    private async Task<(RecordingData Rec, string Url)> NewRecording(IRecordings recordings, int seed)
    {
        // A fresh GUID keeps each file name unique, and the seed both names the folder and selects
        // the file's bytes.
        var url = $"{seed}/{Guid.NewGuid():N}.wav";
        var id = await _env.AddRecording(url, seed, 0, Bytes(seed), Party(true, "100"), Party(false, "101"));
        return (await recordings.GetRecordingById(id, CancellationToken.None), url);
    }

    [Fact]
    public async Task Archive_moves_the_file_to_storage_unarchive_brings_it_back_delete_removes_it()
    {
        var recordings = _env.CreateRecordings();
        Assert.True(recordings.IsArchiveEnabled);
        var (rec, url) = await NewRecording(recordings, 1);

        // Archive returns the archived location, moves the file out of the local folder and marks
        // the row with its url.
        Assert.EndsWith(url, await rec.Archive());
        Assert.Equal(Bytes(1), File.ReadAllBytes(Archived(url)));
        Assert.False(File.Exists(Path.Combine(_env.Folder, url)));
        var row = (await _env.Row(rec.Id))!.Value;
        Assert.Equal((true, url), (row.Archived, row.ArchivedUrl));
        // Archiving an already archived recording returns null.
        Assert.Null(await rec.Archive());

        var archived = await recordings.GetRecordingById(rec.Id, CancellationToken.None);
        // A freshly loaded archived recording finds its file in storage and streams the original
        // bytes from there.
        Assert.True(await archived.Exists(CancellationToken.None));
        var copy = new MemoryStream();
        using (var stream = archived.GetStream())
            await stream.CopyToAsync(copy);
        Assert.Equal(Bytes(1), copy.ToArray());

        // Unarchive copies the file back to the local folder and clears the row's archived flag.
        await archived.Unarchive();
        Assert.Equal(Bytes(1), File.ReadAllBytes(Path.Combine(_env.Folder, url)));
        Assert.False((await _env.Row(rec.Id))!.Value.Archived);

        // archived again, deleting removes the archived file and the row
        await archived.Archive();
        await using (var conn = await _env.Db.OpenConnectionAsync())
            await archived.Delete(conn);
        Assert.False(File.Exists(Archived(url)));
        Assert.Null(await _env.Row(rec.Id));
    }

    [Fact]
    public async Task Unarchive_refuses_to_overwrite_a_local_file_and_a_missing_local_file_is_not_archived()
    {
        var recordings = _env.CreateRecordings();
        var (rec, url) = await NewRecording(recordings, 2);
        await rec.Archive();
        File.WriteAllBytes(Path.Combine(_env.Folder, url), [1]);
        // Unarchive throws rather than overwrite a local file present at the target path.
        await Assert.ThrowsAsync<InvalidOperationException>(() => rec.Unarchive());

        var (gone, goneUrl) = await NewRecording(recordings, 3);
        File.Delete(Path.Combine(_env.Folder, goneUrl));
        // With the local file gone, Archive returns null and the row stays unarchived.
        Assert.Null(await gone.Archive());
        Assert.False((await _env.Row(gone.Id))!.Value.Archived);
    }

    [Fact]
    public async Task Transcription_update_writes_the_row_and_statistics_and_archiving_waits_for_it()
    {
        var recordings = _env.CreateRecordings();
        var (rec, url) = await NewRecording(recordings, 4);
        var key = "t-" + Guid.NewGuid().ToString("N");
        var stat = _env.Ps.CreateStatistics("S_RECORDINGDATA", key);
        stat["recording_id"] = rec.Id.ToString();
        stat["state"] = "transcribing";
        Assert.True(stat.update());
        _stats.Add(stat);
        // the record the call-history receiver (038) keeps for a call without a recording
        var empty = _env.Ps.CreateStatistics("S_RECORDINGDATA", "c-" + Guid.NewGuid().ToString("N"));
        empty["state"] = "empty";
        Assert.True(empty.update());
        _stats.Add(empty);

        // A statistics record for this recording in state transcribing holds archiving back: null
        // is returned and the local file stays.
        Assert.Null(await rec.ArchiveIfReady(_env.Ps));
        Assert.True(File.Exists(Path.Combine(_env.Folder, url)));

        // a temporary upload (for the transcription service) leaves the row and the local file
        Assert.EndsWith(url, await rec.Archive(justUpload: true));
        // justUpload copies the file to storage but keeps the local file and leaves the row
        // unarchived.
        Assert.True(File.Exists(Archived(url)) && File.Exists(Path.Combine(_env.Folder, url)));
        Assert.False((await _env.Row(rec.Id))!.Value.Archived);

        // With eraseTemporaryFile true, the uploaded copy is deleted once the transcription,
        // summary and sentiment are stored.
        await rec.UpdateTranscriptionAndSummary(_env.Ps, key, "hello", "greeting", 80, eraseTemporaryFile: true);
        var row = (await _env.Row(rec.Id))!.Value;
        // Result reads 1 after the update, and the statistics record turns to success.
        Assert.Equal(("hello", "greeting", (int?)80, (int?)1, false), (row.Transcription, row.Summary, row.Sentiment, row.Result, row.Archived));
        Assert.Equal("success", _env.Ps.CreateStatistics("S_RECORDINGDATA", key)["state"]);
        Assert.False(File.Exists(Archived(url)));

        // Once the record has left the transcribing state, ArchiveIfReady archives the recording.
        Assert.EndsWith(url, await rec.ArchiveIfReady(_env.Ps));
        Assert.True((await _env.Row(rec.Id))!.Value.Archived);

        // no transcription: the work failed, the text is stored empty
        var (other, _) = await NewRecording(recordings, 5);
        var otherKey = "t-" + Guid.NewGuid().ToString("N");
        // Without a transcription, the update writes a failed state to the statistics record for
        // otherKey, although the test never created that record.
        await other.UpdateTranscriptionAndSummary(_env.Ps, otherKey, null, null, null, eraseTemporaryFile: false);
        var failed = _env.Ps.CreateStatistics("S_RECORDINGDATA", otherKey);
        _stats.Add(failed);
        Assert.Equal("failed", failed["state"]);
        row = (await _env.Row(other.Id))!.Value;
        // The transcription is stored as an empty string, the summary and sentiment stay null, and
        // Result is still 1.
        Assert.Equal(("", (string)null, (int?)null, (int?)1), (row.Transcription, row.Summary, row.Sentiment, row.Result));
    }
}
