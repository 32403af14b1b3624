/*
 * Runs bulk delete and archive jobs over call recordings, reading them through one pooled database
 * connection per job. Whole-store jobs go through the long-running-operations service and start
 * only when TryStart accepts them; archiving a chosen list runs as a detached task instead. Each
 * job logs errors for single recordings and keeps going, then writes one audit entry for what
 * actually succeeded. The whole-store jobs then trigger the RECORDINGS_USED_SPACE job so the
 * stored size is recalculated.
 */
using _BRIVOLIA.AuditLog;
using _BRIVOLIA.Recordings;
using ExtensionUtils;
using GenericUtilsNet;
using Npgsql;
using Quartz;
using System.Collections.Generic;
using System.Diagnostics;
using SOLLAVEX.Configuration;
using XAPI;
using XAPI.Extensions;
using XAPI.Services;

namespace ManagementConsoleJS.Services
{
    /// <summary>
    /// Implement XAPI recording related long running operations
    /// </summary>
    /// <param name="operations">A long running operations singleton service</param>
    /// <param name="scheduler">To trigger recording service to recalc size</param>
    /// <param name="dataSource">Pool to the database</param>
    /// <param name="phoneSystem">BRIVOLIA configuration</param>
    /// <param name="recordings">Recording service</param>
    /// <param name="logger"></param>
    /// <param name="auditLog"></param>
    internal class RecordingsOperationsService( ILongRunningOperations operations, IScheduler scheduler, NpgsqlDataSource dataSource,
                                                IPhoneSystem phoneSystem, IRecordings recordings, ILogger<RecordingsOperationsService> logger, IRequestAudit auditLog ) : IRecordingOperationsService
    {
        /// <summary>
        /// Read once at construction; when false, Archive does nothing and ArchiveAll returns false
        /// without starting a job.
        /// </summary>
        private readonly bool _isArchiveEnabled = recordings.IsArchiveEnabled;

        // Internal method to perform bulk deletion with progress to central service
        private bool DeleteRecordingsBulk( string title, bool? archived )
        {
            // Label used in logs and the audit: null covers both stores, true the archive and
            // false local recordings.
            string type = "Local & Archive";
            if (archived != null)
                type = (bool)archived ? "Archive" : "Local";
            return operations.TryStart(title, async () =>
            {
                int deleted = 0;
                var timer = Stopwatch.StartNew();
                try
                {
                    await using var conn = await dataSource.OpenConnectionAsync(CancellationToken.None);
                    // Check how may items we have to delete to allow progress bar
                    int count = (int)await recordings.BulkCountRecordings(conn, archived);
                    int progress = 0;

                    // progress counts rows handled, not rows deleted, so the loop ends once as
                    // many rows as the first count have been processed, even when some deletions
                    // keep failing. For example, with 250 recordings it makes at most three
                    // fetches of 100 before progress reaches 300; an empty chunk ends it sooner.
                    while (progress < count)
                    {
                        // Each pass makes the same call and asks for up to 100 rows.
                        var chunk = await recordings.BulkFetchRecordings(conn, archived, null, 100);
                        if (chunk.Count == 0)
                            break;
                        foreach (var r in chunk)
                        {
                            // A failure on one recording is logged and skipped, so the rest of the
                            // chunk is still processed.
                            try
                            {
                                await r.Delete(conn);
                                deleted++;
                            }
                            catch (Exception ex)
                            {
                                logger.LogError("Can't delete recording {Id}: {Message}", r.Id, ex.Message);
                            }
                        }
                        progress += chunk.Count;
                    }
                }
                catch (Exception e)
                {
                    logger.LogError("Failed archive recordings: {Message}", e.Message);
                }
                finally
                {
                    // Sits in finally so that a run ending in an error is still logged and audited
                    // with the number deleted so far; nothing is audited when none were deleted.
                    if (deleted > 0)
                    {
                        logger.LogInformation("Deleted {Deleted} {Type} records in total, elapsed {Elapsed}", deleted, type, timer.Elapsed);
                        auditLog.AuditAction(AuditActionType.Delete, CfgItemType.RECORDING, type, null, deleted, null);
                    }
                }

                // Sits outside the try, and the catch above keeps errors from escaping, so the
                // size recalculation is triggered after every run, including failed ones.
                await TriggerCalcSize();
            });
        }

        #region Implementation IRecordingOperationsService
        /// <summary>
        /// Delete all recording records from archived recordings registry. This operation triggers the recalculate used size in background
        /// </summary>
        /// <returns>True if operation accepted</returns>
        public bool DeleteArchived()
        {
            return DeleteRecordingsBulk("Recordings.DeleteArchived", true);
        }

        /// <summary>
        /// Delete all local recordings. This operation triggers to the recalculate in background
        /// </summary>
        /// <returns>Return false if operation already initiated by someone or accepted</returns>
        public bool DeleteLocal()
        {
            return DeleteRecordingsBulk("Recordings.DeleteLocal", false);
        }

        public void Archive( int[] recordingIds, CancellationToken cancellationToken )
        {
            if (!_isArchiveEnabled)
                return;

            // Not awaiting this is intentional: the HTTP response returns immediately,
            // while the fire-and-forget task continues executing on a background thread.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Collects audit names only for recordings that ArchiveIfReady actually moved,
                    // shown by a non-null destination.
                    var archived = new List<string>();
                    // Only the last failure is kept, so however many recordings fail, at most one
                    // error event is reported, carrying the last exception's text.
                    Exception? lastError = null;
                    await using var conn = await dataSource.OpenConnectionAsync(cancellationToken);
                    // Ids that are not found come back null and are skipped silently; an empty
                    // array produces no audit and no event.
                    foreach (var id in recordingIds)
                    {
                        if (cancellationToken.IsCancellationRequested)
                            break;
                        try
                        {
                            var recording = await recordings.GetRecordingById(id, conn, cancellationToken);
                            if (recording != null)
                            {
                                var dst = await recording.ArchiveIfReady(phoneSystem);
                                if (dst != null)
                                    archived.Add(recording.AuditName());
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // Shutdown in progress — no more DB calls, but fall through
                            // so the audit is logged for operations that already completed.
                        }
                        catch (Exception ex)
                        {
                            logger.LogError("Can't archive {Id}: {Message}", id, ex.Message);
                            lastError = ex;
                        }
                    }

                    if (lastError != null)
                        phoneSystem.ReportLogEvent(PhoneSystem.LogEventEntryType.Error, Component.WebManager, 50023, [lastError.ToString()]);

                    // One audit entry lists the names of all archived recordings, joined by
                    // commas.
                    if (archived.Count > 0)
                        auditLog.AuditAction(AuditActionType.Update, CfgItemType.RECORDING, string.Join(",", archived));
                }
                catch (Exception ex)
                {
                    logger.LogError("Unexpected: {Message}", ex.Message);
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Schedule archiving process. Return false if operation already started
        /// </summary>
        /// <returns>Return false if operation already initiated by someone or accepted</returns>
        public bool ArchiveAll()
        {
            if (!_isArchiveEnabled)
                return false;

            return operations.TryStart("Recordings.ArchiveAll", async () =>
            {
                // Counts only recordings for which ArchiveIfReady returned a destination; the rest
                // were not ready and stay where they are.
                int moved = 0;
                var timer = Stopwatch.StartNew();
                try
                {
                    await using var conn = await dataSource.OpenConnectionAsync( CancellationToken.None );
                    // false selects the same set that DeleteLocal uses, the recordings not yet
                    // archived, and they are fetched in one call rather than in chunks.
                    var list = await recordings.BulkFetchRecordings(conn, false);

                    Exception? lastError = null;
                    foreach (var recording in list)
                    {
                        try
                        {
                            var dst = await recording.ArchiveIfReady(phoneSystem);
                            if (dst != null)
                                moved++;
                        }
                        catch (Exception ex)
                        {
                            logger.LogError("Can't archive {Id}: {Message}", recording.Id, ex.Message);
                            lastError = ex;
                        }
                    }

                    // As in Archive, one error event carries the last failure's text.
                    if (lastError != null)
                        phoneSystem.ReportLogEvent( PhoneSystem.LogEventEntryType.Error, Component.WebManager, 50023, [lastError.ToString()]);

                }
                catch (Exception ex)
                {
                    logger.LogError("Failed to fetch recordings: {Message}", ex.Message);

                }
                finally
                {
                    // Sits in finally so that a run interrupted after some moves is still logged
                    // and audited with the moved count.
                    if (moved > 0)
                    {
                        logger.LogInformation("Archived {Moved} records in total, elapsed {Elapsed}", moved, timer.Elapsed);
                        auditLog.AuditAction( AuditActionType.Delete, CfgItemType.RECORDING, "Move to Archive", null, moved, null );
                    }
                }

                await TriggerCalcSize();
            });
        }
        #endregion

        /// <summary>
        /// Trigger used size recalculator job.
        /// </summary>
        private Task TriggerCalcSize()
        {
            // Only asks Quartz to fire the job with this key now; the task completes once the
            // trigger is submitted, not when the recalculation ends.
            return scheduler.TriggerJob(new JobKey("RECORDINGS_USED_SPACE"));
        }
    }
}
