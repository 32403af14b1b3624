/*
 * Purges call history or chat messages, either for a time period or entirely, as named
 * long-running operations. Each purge runs inside one RepeatableRead transaction on a connection
 * from the Npgsql data source, and it is audited only after commit. A chat purge moves attachment
 * files into a random temporary folder before commit. It moves them back if the purge fails, and
 * otherwise deletes the folder in the background. Attachments missing locally are removed from
 * remote chat storage after commit, without being awaited.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using Npgsql;
using NpgsqlTypes;

using GenericUtilsNet;

using _BRIVOLIA.AuditLog;
using _BRIVOLIA.Filesystem;
using ExtensionUtils;

using XAPI.Models;

using SOLLAVEX.Configuration;

namespace XAPI.Services;

public sealed class PurgeDbRecordsService
{
    private readonly ILongRunningOperations _operations;
    private readonly ILogger<PurgeDbRecordsService> _logger;
    private readonly IDbOperationAsync _db;
    private readonly NpgsqlDataSource _dataSource;
    private readonly IRequestAudit _auditLog;
    private readonly IPhoneSystem _phoneSystem;
    /// <summary>
    /// May return null for a subsystem; callers then skip remote cleanup, as they do when the
    /// service reports it is not configured.
    /// </summary>
    private readonly Func<RemoteStorageSubsystem, IRemoteStorageService?> _remoteStorageServiceFactory;

    public PurgeDbRecordsService(ILongRunningOperations operations, 
                                ILogger<PurgeDbRecordsService> logger, 
                                IDbOperationAsync _db, 
                                NpgsqlDataSource dataSource, 
                                IRequestAudit _auditLog,
                                IPhoneSystem _phoneSystem,
                                Func<RemoteStorageSubsystem, IRemoteStorageService?> _remoteStorageServiceFactory) {
        _operations = operations;
        _logger = logger;
        this._db = _db;
        this._dataSource = dataSource;
        this._auditLog = _auditLog;
        this._phoneSystem = _phoneSystem;
        this._remoteStorageServiceFactory = _remoteStorageServiceFactory;
    }

    /// <summary>
    /// The caller receives only TryStart's result; exceptions thrown inside the delegate are not
    /// caught here, and finally only logs the elapsed time.
    /// </summary>
    public bool PurgeCalls(XPurgeSettings period) => _operations.TryStart("PurgeCalls", async () => {
        // As part of python.conf, BRIVOLIA web server now uses UTC as time zone
        // All values for filtering saved as UTC
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try {
            await using var conn = await _dataSource.OpenConnectionAsync();
            // Use RepeatableRead SQL isolation level in order to be able to read data from received query (no auto update of data)
            await using var transaction = await conn.BeginTransactionAsync(IsolationLevel.RepeatableRead);
            // All == true truncates every call table, including the older layouts, inside the same
            // transaction; null or false falls through to the period delete.
            if (period.All == true) {
                // All calls are deleted. Delete all
                await _db.TruncateTablesAsync(conn,
                    "callcent_queuecalls", "callcent_ag_dropped_calls", "callcent_ag_queuestatus",  // pre-XAPI
                    "cl_segments", "cl_participants", "cl_party_info", "cl_quality", "cl_calls",  // XAPI
                    "myphone_callhistory_v14" // legacy
                );
            } else {
                // Delete specified period    
                if (await DeleteCallHistory(period, _db, conn) == false) {
                    // Throwing before commit leaves the transaction uncommitted, so disposing it
                    // rolls back whatever the function changed.
                    throw new InvalidOperationException("Purge calls: Could not delete call history from DB. Wrong result received. The operation is canceled.");
                }
            }
            await transaction.CommitAsync();
            // Reached only after a successful commit; any exception above skips the audit entry.
            _auditLog.AuditAction(AuditActionType.Deleted, AuditGenericType.CallFlows, PeriodToString(period));
        } finally {
            _logger.LogInformation("Purge calls: Finished. Time elapsed: {Elapsed}", sw.Elapsed);
        }
    });

    /// <summary>
    /// Uses the same TryStart wrapping as PurgeCalls, but here exceptions are caught and logged and
    /// end the delegate early, which skips remote cleanup, the parameter notification and the
    /// audit.
    /// </summary>
    public bool PurgeChatMessages(XPurgeSettings period) => _operations.TryStart("PurgeChatMessages", async () => {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var folder = System.IO.Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Chat");
        // Move the temp folder to the randomly named folder to prevent name collissions
        // The folder sits beside the chat folder, on the same volume, so the whole folder can be moved
        var folder_delete = System.IO.Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", System.IO.Path.GetRandomFileName());
        // Tells the catch block whether files were moved aside and must be restored; the period
        // branch overwrites it.
        var hasChatAttachmentFolder = Directory.Exists(folder);
        // Collects attachment names that were not found locally, so they can be deleted from
        // remote storage after commit.
        var archived = new System.Collections.Generic.List<string>();
        try {
            await using var conn = await _dataSource.OpenConnectionAsync();
            // Use RepeatableRead SQL isolation level in order to be able to read data from received query (no auto update of data)
            await using var transaction = await conn.BeginTransactionAsync(IsolationLevel.RepeatableRead);
            if (period.All == true) {
                // All chat messages are deleted. Delete all
                await _db.TruncateTablesAsync(conn,
                    "chat_participant", "chat_conversation_member", "chat_message", "chat_results", "chat_conversation"
                );
                if (hasChatAttachmentFolder) {
                    // Delete them sync to close all file handles
                    if (Directory.Exists(folder_delete)) {
                        Directory.Delete(folder_delete, recursive: true); // Remove, if older garbase stayed
                    }
                    // The whole attachment folder is moved aside and an empty one is recreated, so
                    // the chat folder still exists for later use.
                    Directory.Move(folder, folder_delete);
                    Directory.CreateDirectory(folder);
                }
            } else {
                // Delete specified period
                var files = new System.Collections.Generic.List<string>();
                _logger.LogInformation("Deleting chat messages");
                // A missing bound widens to the full DateTimeOffset range, so a null Start deletes
                // everything sent before Stop.
                var from = new NpgsqlParameter("from", period.Start?.ToUniversalTime() ?? DateTimeOffset.MinValue);
                var to = new NpgsqlParameter("to", period.Stop?.ToUniversalTime() ?? DateTimeOffset.MaxValue);
                _logger.LogInformation("from={From}, to={To}", from.Value, to.Value);

                // Both bounds are exclusive: with from at 10:00, a message sent exactly at 10:00
                // is kept. RETURNING yields the attachment name of each deleted row.
                await _db.ExecuteReaderAsync(
                    conn,
                    "delete from chat_message where time_sent > :from AND time_sent < :to returning internal_file_name;", new[] { from, to },
                    x => {
                        // Rows without an attachment return null or an empty name and are skipped.
                        if (x["internal_file_name"] is string fn && !string.IsNullOrEmpty(fn)) {
                            files.Add(fn);
                        }
                        return Task.CompletedTask;
                    });

                // The conversation delete runs after the message delete, so conversations emptied
                // by this purge are removed too.
                _logger.LogInformation("Deleting empty conversations");
                // Delete conversations without messages
                await _db.ExecuteScalarAsync("delete from chat_conversation where (select count(id_message)=0 from chat_message where fkid_chat_conversation = id);", conn: conn);
                // Restoring is needed only when there were attachment names to move.
                hasChatAttachmentFolder = files.Count > 0;
                if (hasChatAttachmentFolder) {
                    Directory.CreateDirectory(folder_delete);

                    _logger.LogInformation("Deleting {Cnt} chat files", files.Count);
                    foreach (var fn in files) {
                        // Names are trimmed before they are joined to the folder path, so stored
                        // names with surrounding whitespace still match the files on disk.
                        var src = System.IO.Path.Combine(folder, fn.Trim());
                        var dest = System.IO.Path.Combine(folder_delete, fn.Trim());
                        if (File.Exists(src)) {
                            // Overwrites any file with the same name already in the temporary
                            // folder.
                            File.Move(src, dest, true);
                        } else {
                            // A file missing locally is treated as stored remotely, and its
                            // untrimmed name is kept for the remote lookup.
                            archived.Add(fn);
                        }
                        // The preview file is moved even when the main file was missing locally.
                        var previewFile = src + ".preview";
                        if (File.Exists(previewFile)) {
                            File.Move(previewFile, dest + ".preview", true);
                        }
                    }
                }
            }
            await transaction.CommitAsync();
        } catch (Exception err) {
            _logger.LogError("Purge chat messages: {Message}", err.Message);
            _logger.LogInformation("Purge chat messages: DB delete operation was rolled back.");
            if (hasChatAttachmentFolder) {
                // Puts the moved files back; the transaction was disposed without commit, so the
                // deleted rows are rolled back as well.
                await RestoreChatFiles(folder, folder_delete);
            }
            return;
        } finally {
            // As soon as we exit, the connection opened here will be returned to pool
            _logger.LogInformation("Purge chat messages: Finished. Time elapsed: {Elapsed}", sw.Elapsed);
        }

        // Reached only after commit; the temporary folder is deleted without awaiting, and a
        // failure is only logged.
        DeleteFolderInBackground(folder_delete);
        // All chat files are deleted from remote storage
        if (period.All == true) {
            _logger.LogInformation("All chat files will be deleted from remote storage");
            var rs = _remoteStorageServiceFactory(RemoteStorageSubsystem.CHAT);
            if (rs != null && rs.IsConfigured()) {
                try {
                    // A remote failure is logged and does not undo the purge that was already
                    // committed.
                    await rs.DeleteFolder();
                } catch (Exception e) {
                    _logger.LogError(e, "Cannot delete remote folder");
                }
            }
        } else if (archived.Count > 0) {
            _logger.LogInformation("{Count} chat files will be deleted from remote storage", archived.Count);
            var target = await GetRemoteFolder();
            if (target != null) {
                // Non blocking background Task
                _ = Task.Run(async () => {
                    foreach (var file in archived) {
                        try {
                            if (await target.FileExistsAsync(file)) {
                                await target.DeleteFileAsync(file);
                            }
                        } catch (Exception e) {
                            _logger.LogError(e, "Cannot delete remote file `{File}`", file);
                        }
                    }
                });
            }
        }

        _logger.LogInformation("Purge chat messages: Finished. Time elapsed: {Elapsed}", sw.Elapsed);
        // Sent for period purges as well as full purges.
        _phoneSystem.NotifyParameterUpdate("CHAT_TRUNCATED");
        _auditLog.AuditAction(AuditActionType.Deleted, AuditGenericType.ChatMessages, PeriodToString(period));
    });

    /// <summary>
    /// Hands the ranged delete to the database function delete_call_history, sending a missing
    /// bound as SQL NULL. The result is true only when the scalar is true; false or null gives
    /// false.
    /// </summary>
    public async static Task<bool> DeleteCallHistory(
        XPurgeSettings period,
        IDbOperationAsync op,
        NpgsqlConnection conn
    ) => ((bool?)await op.ExecuteScalarAsync(
        "select public.delete_call_history(:period_from, :period_to);", new[] {
            new NpgsqlParameter("period_from", period.Start?.ToUniversalTime() ?? (object)DBNull.Value),
            new NpgsqlParameter("period_to", period.Stop?.ToUniversalTime() ?? (object)DBNull.Value),
        }, conn)) == true;


    /// <summary>
    /// Builds the audit object name: the all-records text key, null when Stop is missing, "&lt;
    /// stop" when only Stop is set, or "start - stop". Times are converted to server local time and
    /// formatted with the invariant culture.
    /// </summary>
    private static string? PeriodToString(XPurgeSettings period) {
        if (period.All == true) {
            return "REPOS.TEXT.ALL_RECORDS";
        }
        if (period.Stop == null) {
            return null; // Invalid request
        }
        var stop = period.Stop.Value.LocalDateTime;
        if (period.Start == null) {
            return "< " + stop.ToString(CultureInfo.InvariantCulture);
        }

        var start = period.Start.Value.LocalDateTime;
        return start.ToString(CultureInfo.InvariantCulture) + " - " + stop.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Deletes without awaiting, so the caller continues at once and a failure is only logged.
    /// </summary>
    private void DeleteFolderInBackground(string folder) {
        _ = Task.Run(() => { // Async completion will not be awaited
            try {
                Directory.Delete(folder, recursive: true);
            } catch (Exception err) {
                _logger.LogInformation("Purge failed to delete folder: `{Folder}`: {ExceptionMessage}", folder, err.Message);
            }
        });
    }

    private async Task<IFolder?> GetRemoteFolder() {
        var remoteService = _remoteStorageServiceFactory(RemoteStorageSubsystem.CHAT);
        // Null when the factory returns null or the service is not configured; otherwise opens the
        // remote chat folder.
        return remoteService?.IsConfigured() != true ? null : await remoteService.OpenFolderAsync();
    }

    // Moves files back to place and deletes temp folder
    private async Task RestoreChatFiles(string folder, string folder_delete) {
        // If the temporary folder was never created, no files were moved aside.
        if (!Directory.Exists(folder_delete)) {
            return;
        }
        await Task.Run(() => {
            try {
                // Moves back only top-level files, overwriting files with the same name; a file
                // that cannot be moved is logged and the temporary folder is kept.
                var failed = false;
                foreach (var f in Directory.EnumerateFiles(folder_delete)) {
                    try {
                        File.Move(f, Path.Combine(folder, Path.GetFileName(f)), true);
                    } catch (Exception err) {
                        failed = true;
                        _logger.LogError(err, "Purge chat messages: Cannot restore chat file `{File}`", f);
                    }
                }
                if (!failed) {
                    DeleteFolderInBackground(folder_delete);
                    _logger.LogInformation("Purge chat messages: Chat files were restored.");
                }
            } catch (Exception err) {
                _logger.LogError(err, "Purge chat messages: Cannot restore chat files from `{Folder}`", folder_delete);
            }
        });
    }
}
