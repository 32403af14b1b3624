/*
 * Loads one recording row from the database and tracks the recording, which lives either as a
 * local file under the local recordings folder or as a file in the archive storage, with
 * IsArchived saying which. Archive copies the local file into archive storage, marks it archived,
 * writes the flag and archive path back to the recordings table and removes the local file;
 * Unarchive copies it back and clears the flag. Exists, GetStream and Delete branch on IsArchived
 * to pick the local path or ArchivedUrl. ArchiveIfReady waits on the "S_RECORDINGDATA" statistics
 * entry that UpdateTranscriptionAndSummary writes, so archiving follows transcription. Small
 * filter and schedule structs and a paging helper for IRecordings complete the file.
 */
using _BRIVOLIA.Recordings;
using Microsoft.Extensions.Logging;
using Npgsql;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.Recordings
{
    /// <summary>
    /// Data for a given recording
    /// </summary>
    public class RecordingData
    {
        private readonly ILogger<RecordingData> logger;
        private readonly RecordingsConfig _config;
        /// <summary>
        /// Starts empty and the constructor never fills it; callers add participants through
        /// Participants.
        /// </summary>
        private readonly IList<RecParticipant> _participants = new List<RecParticipant>();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="logger">Logger</param>
        /// <param name="config">Recordings service configuration</param>
        /// <param name="reader">Database reader</param>
        public RecordingData(ILogger<RecordingData> logger, RecordingsConfig config, System.Data.Common.DbDataReader reader)
        {
            this.logger = logger;
            _config = config;

            // Direct casts unbox the column values, so a NULL in id, participant, URL, times,
            // archived or call_type throws InvalidCastException; only the columns read with "as"
            // accept NULL and become null.
            Id = (int)(reader["id_recording"]);
            RefParticipantId = (int)(reader["cl_participants_id"]);
            RecordingUrl = (string)(reader["recording_url"]);
            // The DateTime is implicitly converted to DateTimeOffset, which uses a zero offset for
            // UTC values and the local time zone offset otherwise.
            StartTime = (DateTime)(reader["start_time"]);
            EndTime = (DateTime)(reader["end_time"]);
            Transcription = reader["transcription"] as string;
            Summary = reader["summary"] as string;
            Sentiment = reader["sentiment_score"] as int?;
            IsArchived = (bool)reader["archived"];
            ArchivedUrl = reader["archived_url"] as string;
            // Any integer in call_type is accepted, even one with no matching enum member.
            CallType = (RecordingCallType)(int)reader["call_type"];
        }

        /// <summary>
        /// Identifier of the recording
        /// </summary>
        public int Id { get; }

        /// <summary>
        /// Identifier of the participant to whom this recording belongs
        /// </summary>
        public int RefParticipantId { get; }

        /// <summary>
        /// Relative URL of the recording, whitin the output folder
        /// </summary>
        public string RecordingUrl { get; private set; }

        /// <summary>
        /// Time of start of the recording
        /// </summary>
        public DateTimeOffset StartTime { get; }

        /// <summary>
        /// Time of end of the recording
        /// </summary>
        public DateTimeOffset EndTime { get; }

        /// <summary>
        /// Text of the transcription of this recording
        /// </summary>
        public string Transcription { get; }

        /// <summary>
        /// Text of the summary of this recording
        /// </summary>
        public string Summary { get; }

        /// <summary>
        /// Sentiment score for this recording
        /// </summary>
        public int? Sentiment { get; }

        /// <summary>
        /// True if the recording is archived
        /// </summary>
        public bool IsArchived { get; private set; }

        /// <summary>
        /// URL of the archive, if archived
        /// </summary>
        public string ArchivedUrl { get; private set; }

        /// <summary>
        /// Call type of the recording
        /// </summary>
        public RecordingCallType CallType { get; }

        /// <summary>
        /// List of participants of this recording
        /// </summary>
        public IList<RecParticipant> Participants => _participants;

        /// <summary>
        /// Hash and equality depend only on Id, so two objects read from the same row separately
        /// count as equal and hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return typeof(RecordingData).GetHashCode() ^ Id.GetHashCode();
        }

        /// <summary>
        /// For null or a different type the null-conditional gives a null int?, which never equals
        /// an int, so the result is false.
        /// </summary>
        public override bool Equals(object obj)
        {
            return Id == (obj as RecordingData)?.Id;
        }

        /// <summary>
        /// Archives a recording if the transcription and summary steps have successfully finished.
        /// </summary>
        /// <remarks>
        /// If there's no statistics or the monitoring task was already completed (either successfully or not),
        /// the recording is archived, using <see cref="Archive(bool)"/>
        /// </remarks>
        /// <param name="phoneSystem">Phone System object</param>
        /// <returns>The name of the file with which the recording was archived or null if it wasn't</returns>
        public async Task<string?> ArchiveIfReady(IPhoneSystem phoneSystem)
        {
            // Selects the statistics entries for this recording by their recording_id; the entries
            // the call-history receiver keeps for calls without a recording have none.
            using (var stats = phoneSystem.InitializeStatistics("S_RECORDINGDATA").GetDisposer(x => int.TryParse(x["recording_id"], out var id) && id == Id))
            {
                // No entry means nothing is tracking the recording, so it is archived at once. An
                // entry whose state is neither "success" nor "failed" means work is still pending,
                // and null is returned so the caller can try again later.
                if (stats.Length > 0)
                {
                    var stat = stats[0];
                    if ((stat["state"] != "success") && (stat["state"] != "failed"))
                        return null;
                }

                // Calls Archive with justUpload false, so the table is updated and the local file
                // is removed.
                return await Archive();
            }
        }

        /// <summary>
        /// Archive the given recording generated after the call. In order for recordings to be archived,
        /// archiving needs to be previously configured. 
        /// </summary>
        /// <param name="justUpload">True in order to just upload the archive but keep the recording in the
        /// recordings system.</param>
        /// <returns>The name of the archived file</returns>
        public async Task<string?> Archive(bool justUpload = false)
        {
            // Returns null here just as for a missing local file, so a null result does not tell
            // the two cases apart.
            if (IsArchived)
            {
                logger.LogTrace("Recording already archived {Uri}", RecordingUrl);
                return null;
            }
            logger.LogTrace("Archive recording {Uri}", RecordingUrl);

            // Unlike the missing-file case, missing archive storage is an error and throws.
            if (_config.ArchiveStorage == null)
            {
                throw new FileNotFoundException("Recording archive storage is not configured");
            }

            var localFile = Path.Combine(_config.LocalRecordingsStorage, RecordingUrl);
            if (!File.Exists(localFile))
            {
                logger.LogWarning("Recording file not found: {Filename}", localFile);
                return null;
            }

            string archivedName;
            using (var stream = new FileStream(localFile, FileMode.Open, FileAccess.Read))
            {
                // Only the first slash is used for the layout: "ext100/rec.wav" becomes file
                // "rec.wav" in subfolder "ext100", while a URL with no slash is created at the
                // storage root under its full name.
                var splitted = RecordingUrl.Split(new char[] { '/' });
                _BRIVOLIA.Filesystem.IFile arc = splitted.Length > 1 ? (await _config.ArchiveStorage.Value.CreateSubfolderAsync(splitted[0], CancellationToken.None)).CreateFile(splitted[1]) : _config.ArchiveStorage.Value.CreateFile(RecordingUrl);

                using (arc)
                {
                    await arc.CopyFromAsync(stream);
                    // The archive path mirrors the relative local path, which lets Unarchive
                    // restore the file to the same place under the local folder.
                    ArchivedUrl = RecordingUrl;
                }

                // With justUpload the copy is made and ArchivedUrl is set in memory, but
                // IsArchived stays false, the table is not touched and the local file is kept.
                // UpdateTranscriptionAndSummary on the same object can later delete that copy
                // through ArchivedUrl.
                if (!justUpload)
                {
                    // The flag is set before the database write; if UpdateDb throws, the object
                    // already reports archived while the row and the local file are unchanged.
                    IsArchived = true;
                    await UpdateDb();
                }

                archivedName = arc.FullName;
            }

            if (!justUpload)
            {
                try
                {
                    // A failed delete is only logged. The recording stays archived in the table
                    // and the method still reports success, leaving the local file in place.
                    File.Delete(localFile);
                }
                catch (Exception e)
                {
                    logger.LogWarning("Unable to delete recording file: {Filename} ({ErrorMessage})", localFile, e.Message);
                }
            }
            logger.LogInformation("{Url} has been successfully archived", RecordingUrl);

            // Strips leading slashes from the storage's full name, so "/ext100/rec.wav" is
            // returned as "ext100/rec.wav".
            return archivedName.TrimStart('/');
        }

        /// <summary>
        /// Opens the archived file of the recording in the archive storage
        /// </summary>
        /// <returns></returns>
        private _BRIVOLIA.Filesystem.IFile GetRemoteFile(string archivedUrl)
        {
            // Opens the path as given first. If storage throws DirectoryNotFoundException, it
            // falls back to the two-level "folder/file" layout that Archive creates.
            if (_config.ArchiveStorage == null)
            {
                throw new FileNotFoundException("Recording archive storage is not configured");
            }
            try
            {
                return _config.ArchiveStorage.Value.OpenFile(archivedUrl);
            }
            catch (DirectoryNotFoundException)
            {
                var splitted = archivedUrl.Split(new char[] { '/' });
                var sub = _config.ArchiveStorage.Value.OpenSubfolder(splitted[0]);
                return (sub == null) ? throw new DirectoryNotFoundException($"Can't open subfolder {splitted[0]}") : sub.OpenFile(splitted[1]);
            }
        }

        public async Task Unarchive()
        {
            // Calling this on a recording that is not archived does nothing.
            if (!IsArchived)
            {
                return;
            }
            if (string.IsNullOrEmpty(ArchivedUrl))
            {
                throw new FileNotFoundException("No recording to unarchive");
            }
            logger.LogTrace("Unarchive recording {Url}", ArchivedUrl);
            var localFile = Path.Combine(_config.LocalRecordingsStorage, ArchivedUrl);
            // Refuses to overwrite an existing local file rather than replace it with the archived
            // copy.
            if (File.Exists(localFile))
            {
                throw new InvalidOperationException("Local file with the same name already exists");
            }
            // The directory of the target path, for example a subfolder taken from the archived
            // path, is created if it is missing.
            var dir = Path.GetDirectoryName(localFile) ?? throw new InvalidOperationException($"Can't get directory name for file {localFile}");
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            using var arc = GetRemoteFile(ArchivedUrl);
            // On any copy failure the partly written local file is deleted before the exception is
            // rethrown, so a retry is not blocked by the existing-file check above.
            try
            {
                using var stream = new FileStream(localFile, FileMode.Create, FileAccess.Write);
                await arc.CopyToAsync(stream);
            }
            catch
            {
                if (File.Exists(localFile))
                {
                    File.Delete(localFile);
                }
                throw;
            }

            // Only the local state and the row change; the archived copy stays in storage and
            // ArchivedUrl keeps its value, so the row keeps archived_url with archived=false.
            RecordingUrl = ArchivedUrl;
            IsArchived = false;
            await UpdateDb();
        }

        /// <summary>
        /// Answers false instead of throwing when an archived recording has no path or no storage
        /// is configured. The token is used only for the remote check.
        /// </summary>
        public async Task<bool> Exists(CancellationToken token)
        {
            if (IsArchived)
            {
                _BRIVOLIA.Filesystem.IFolder? folder;
                if ((string.IsNullOrEmpty(ArchivedUrl)) || ((folder = _config.ArchiveStorage?.Value) == null)) return false;
                return await folder.FileExistsAsync(ArchivedUrl, token);
            }
            else
            {
                return File.Exists(Path.Combine(_config.LocalRecordingsStorage, RecordingUrl));
            }
        }

        /// <summary>
        /// Writes only the archived flag and archive path for this row. CommandTimeout 0 lets the
        /// statement run without a time limit. Both callers set a non-empty ArchivedUrl before
        /// calling.
        /// </summary>
        private async Task UpdateDb()
        {
            using var command = _config.DataSource.CreateCommand("update recordings set archived=:archived, archived_url=:aurl where id_recording=:id_recording;");
            command.Parameters.AddWithValue("id_recording", Id);
            command.Parameters.AddWithValue("archived", IsArchived);
            command.Parameters.AddWithValue("aurl", ArchivedUrl);
            command.CommandTimeout = 0;
            await command.ExecuteNonQueryAsync();
        }

        #region StartAitranscription

        /// <summary>
        /// To be called when transcription and summaries have finished successfully
        /// </summary>
        /// <param name="phoneSystem">Current phone system</param>
        /// <param name="recId">Identifier of the AI recording</param>
        /// <param name="text">Recording's transcription</param>
        /// <param name="summary">Recording's summary</param>
        /// <param name="sentiment">Recording's sentiment analysis score (0 to 100)</param>
        /// <param name="eraseTemporaryFile">True in case we have to delete the temporarily archived version of the recording</param>
        /// <returns></returns>
        public async Task UpdateTranscriptionAndSummary(IPhoneSystem phoneSystem, string recId, string? text, string? summary, int? sentiment, bool eraseTemporaryFile)
        {
            // The statistics entry keyed by recId is what ArchiveIfReady later reads by recording
            // id; its state is "failed" when no transcription text arrived and "success"
            // otherwise.
            using (var stat = phoneSystem.CreateStatistics("S_RECORDINGDATA", recId))
            {
                stat["state"] = text == null ? "failed" : "success";

                try
                {
                    // result is set to 1 whether or not text was supplied.
                    using (var command = _config.DataSource.CreateCommand("update recordings set transcription=:txt, summary=:summary, sentiment_score=:sentiment, result=1 where id_recording=:id;"))
                    {
                        command.Parameters.AddWithValue("id", Id);
                        // A missing transcription is stored as an empty string, while missing
                        // summary and sentiment are stored as SQL NULL. Their parameters give
                        // explicit types because DBNull carries none.
                        command.Parameters.AddWithValue("txt", text ?? "");
                        command.Parameters.AddWithValue("summary", NpgsqlTypes.NpgsqlDbType.Varchar, summary ?? (object)DBNull.Value);
                        command.Parameters.AddWithValue("sentiment", NpgsqlTypes.NpgsqlDbType.Integer, sentiment ?? (object)DBNull.Value);
                        command.CommandTimeout = 0;
                        await command.ExecuteNonQueryAsync();
                    }
                }
                catch (Exception e)
                {
                    // A database error only marks the state "failed" instead of propagating, so
                    // ArchiveIfReady still treats the work as finished and archives the recording.
                    logger.LogError(e, "Unknown error");
                    stat["state"] = "failed";
                }
                // The state is saved before the temporary copy is deleted, so a failed deletion
                // further down does not lose the recorded outcome.
                stat.update();

                // The copy is removed only when an archive path is known and storage is
                // configured; otherwise the step is skipped silently, and an exception from
                // DeleteFileAsync propagates to the caller.
                if (eraseTemporaryFile && !string.IsNullOrEmpty(ArchivedUrl))
                {
                    logger.LogTrace("Deleting temporarily archived recording {Url}", RecordingUrl);
                    if (_config.ArchiveStorage != null)
                    {
                        await _config.ArchiveStorage.Value.DeleteFileAsync(ArchivedUrl, CancellationToken.None);
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Runs on the connection the caller supplies rather than on the configured data source.
        /// </summary>
        private async Task DeleteFromDb(NpgsqlConnection conn)
        {
            using (var command = conn.CreateCommand())
            {
                command.CommandText = "delete from recordings where id_recording=:id;";
                command.Parameters.AddWithValue("id", Id);
                command.CommandTimeout = 0;
                await command.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Errors while removing the file are logged and the row is still deleted. An archived
        /// recording with no archive path returns early, before DeleteFromDb, so its row stays.
        /// </summary>
        public async Task Delete(NpgsqlConnection conn)
        {
            try
            {
                if (IsArchived)
                {
                    if (string.IsNullOrEmpty(ArchivedUrl))
                    {
                        logger.LogWarning("Recording marked as archived but no url specified");
                        return;
                    }
                    logger.LogTrace("Deleting archived recording {Url}", RecordingUrl);
                    // Without configured storage the archived file is left alone but the row is
                    // still deleted.
                    if (_config.ArchiveStorage != null)
                    {
                        await _config.ArchiveStorage.Value.DeleteFileAsync(ArchivedUrl, CancellationToken.None);
                    }
                }
                else
                {
                    logger.LogTrace("Deleting local recording {Url}", RecordingUrl);
                    var fileName = Path.Combine(_config.LocalRecordingsStorage, RecordingUrl);
                    if (File.Exists(fileName))
                    {
                        File.Delete(fileName);
                    }
                }
            }
            catch (Exception e)
            {
                logger.LogError("{ErrorMessage}", e.Message);
            }
            await DeleteFromDb(conn);
        }

        /// <summary>
        /// Returns a stream containing the data for this recording.
        /// Must be disposed when completed.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="FileNotFoundException"></exception>
        public Stream GetStream()
        {
            // The caller owns the returned stream and must dispose it. A missing archive path,
            // missing storage or missing local file all give FileNotFoundException.
            if (IsArchived)
            {
                if (_config.ArchiveStorage == null || string.IsNullOrEmpty(ArchivedUrl)) throw new FileNotFoundException();
                return _config.ArchiveStorage.Value.OpenFile(ArchivedUrl).GetStream();
            }
            else
            {
                var fileName = Path.Combine(_config.LocalRecordingsStorage, RecordingUrl);
                return !File.Exists(fileName) ? throw new FileNotFoundException() : new FileStream(fileName, FileMode.Open, FileAccess.Read);
            }
        }

        /// <summary>
        /// Combines the local folder with RecordingUrl whether or not the recording is archived or
        /// the file exists.
        /// </summary>
        public string GetLocalPath()
        {
            return Path.Combine(_config.LocalRecordingsStorage, RecordingUrl);
        }
    }

    /// <summary>
    /// Allows to filter a participant
    /// </summary>
    public struct ParticipantFilter
    {
        /// <summary>
        /// The number of the DN (extension) to which the call has been headed to.
        /// </summary>
        public string? DidNumber { get; init; }

        /// <summary>
        /// The name of the DN (extension) to which the call has been headed to.
        /// </summary>
        public string? DNName { get; init; }

        /// <summary>
        /// The caller identifier of the other party
        /// </summary>
        public string? CallerId { get; init; }
    }

    /// <summary>
    /// The schedule on which the recordings will be archived
    /// </summary>
    public struct RecordingArchiveSchedule
    {
        /// <summary>
        /// Seconds of the schedule
        /// </summary>
        public int Seconds { get; set; }

        /// <summary>
        /// Frequency on which to perform the backup
        /// </summary>
        public ScheduleFrequency Frequency { get; set; }

        /// <summary>
        /// Schedule weekday
        /// </summary>
        public DayOfWeek Day { get; set; }
    }

    /// <summary>
    /// Extensions to the <see cref="IRecordings"/> class.
    /// </summary>
    public static class RecordingExtensions
    {
        /// <summary>
        /// Lookup all recordings
        /// </summary>
        /// <param name="recordings">Recording interface</param>
        /// <param name="from">Allows to filter all recordings starting a given time</param>
        /// <param name="to">Allows to filter all recordings before a given time</param>
        /// <param name="archived">Set to true in order to limit the search to archived recordings. False, to exclude
        /// archived recordings. Null/undefined in order to include all recordings.</param>
        /// <param name="offset">Number of recordings to skip from the beginning of results, useful for paging</param>
        /// <param name="count">Number of recordings to return in the result set, useful for paging</param>
        /// <returns></returns>
        public static async Task<IList<RecordingData>> GetAllRecordings(this IRecordings recordings, DateTimeOffset? from, DateTimeOffset? to, bool? archived, int? offset, int? count)
        {
            // All applies no call-type filter; the time range, archived flag, offset and
            // count are passed through unchanged.
            return await recordings.Lookup(RecordingCallTypeFilter.All, from, to, archived: archived, offset: offset, limit: count);
        }
    }
}
