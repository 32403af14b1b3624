/*
 * Archives old call recordings to remote storage as a Quartz job. While a run is in progress, it
 * keeps a copy of each recording's processing state, taken from S_RECORDINGDATA statistics and
 * kept current through change events. Recordings that are still being processed are put off until
 * a later run. The calls go in a fixed order: subscribe and load the states, archive, then
 * unsubscribe and dispose the copies.
 */
using System.Collections.Concurrent;
using _torreLin.ObjectModelManager;
using LoggerNet;
using Microsoft.Extensions.Logging;
using Quartz;
using SOLLAVEX.Configuration;
using _BRIVOLIA.Filesystem;
using _BRIVOLIA.Recordings;

namespace _torreLin;

internal class RecordingCleanup(SOLLAVEX.Configuration.IPhoneSystem phoneSystem, IRecordingsFactory recordingsFactory, IObjectModelManager objectModelManager, ILogger<RecordingCleanup> logger,
    Func<RemoteStorageSubsystem, IRemoteStorageService> remoteStorageServiceFactory) : CleanupJobBase(remoteStorageServiceFactory, RemoteStorageSubsystem.REC, logger), IJob
{
    /// <summary>
    /// Keyed by statistic name, which is matched against each recording's RecordingUrl. The
    /// dictionary owns the clones it holds and disposes them when they are replaced or when the run
    /// ends.
    /// </summary>
    private readonly ConcurrentDictionary<string, Statistics> RecordingData = new();

    private readonly object RecordingDataLock = new();

    protected override async Task Cleanup(IRemoteStorageService storage, bool manual, CancellationToken cancellationToken)
    {
        if (storage.IsConfigured())
        {
            InitRecordingData();
            // A manual run uses 0 days, which archives everything up to now. A scheduled run uses
            // the storage's day count, with 7 passed as the default.
            await ArchiveJobAsync(manual ? 0 : storage.GetDaysSchedule(7), cancellationToken);
            DeinitRecordingData();
        }
    }

    private void InitRecordingData()
    {
        // The handler is subscribed before the snapshot is read, so no update is lost during
        // loading. TryAdd keeps an entry if an event has already stored a newer one.
        objectModelManager.StatisticsChanged += StatisticsChanged;
        using var stats = phoneSystem.InitializeStatistics("S_RECORDINGDATA").GetDisposer(stat => stat["state"] != "empty");
        foreach (var stat in stats)
        {
            RecordingData.TryAdd(stat.GetName(), (Statistics)stat.Clone());
        }
    }

    private void DeinitRecordingData()
    {
        objectModelManager.StatisticsChanged -= StatisticsChanged;
        var values = RecordingData.Values;
        foreach (var stat in values)
        {
            stat.Dispose();
        }
    }

    private void StatisticsChanged(NotificationEventArgs args, UpdateOperation op)
    {
        // Removal events are ignored, so the last known state stays in the dictionary.
        if (args.EntityName != "S_RECORDINGDATA" || op == UpdateOperation.Remove)
        {
            return;
        }

        var stat = (Statistics)args.ConfObject;
        if (stat["state"] == "empty")
        {
            return;
        }

        var eventHistoryItem = (Statistics)stat.Clone();
        // When a newer state replaces an entry, the clone it replaces is disposed.
        lock (RecordingDataLock)
        {
            RecordingData.AddOrUpdate(stat.GetName(),
                _ => eventHistoryItem,
                (_, data) =>
                {
                    data.Dispose();
                    return eventHistoryItem;
                });
        }
    }

    private bool StillProcessing(RecordingData rec)
    {
        lock (RecordingDataLock)
        {
            if (RecordingData.TryGetValue(rec.RecordingUrl, out var stat))
            {
                var state = stat["state"];
                // Any state other than "success" or "failed" postpones the recording. A recording with
                // no statistic entry is archived.
                if (state is not "success" and not "failed")
                {
                    logger.LogInformation("Postpone archiving of rec.{Id}: '{State}'", rec.Id, state);
                    return true;
                }
            }
        }

        return false;
    }

    private async Task ArchiveJobAsync(int olderThanDays, CancellationToken cancellationToken)
    {
        logger.LogInformation("Starting auto archiving of recordings older than {Value}...", olderThanDays);

        Exception exceptionOccured;

        try
        {
            exceptionOccured = await ArchiveRecordings(olderThanDays, cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Archiving recordings has been failed");
            exceptionOccured = ex;
        }

        // Sent whether or not archiving failed, so the space used by recordings is recalculated
        // after every run.
        phoneSystem.NotifyParameterUpdate("RECORDINGS_USED_SPACE_TRIGGER", null);

        if (exceptionOccured != null)
        {
            phoneSystem.ReportLogEvent(PhoneSystem.LogEventEntryType.Error, "System Manager", 50023, new string[] { exceptionOccured.ToString() }, false);
        }
        logger.LogInformation("Finished recordings auto archiving...");
    }

    private async Task<Exception> ArchiveRecordings(int olderThanDays, CancellationToken cancellationToken)
    {
        var recs = recordingsFactory.CreateRecordings();
        if (!recs.IsArchiveEnabled)
        {
            return new Exception("Recording archive storage is not configured (not valid anymore)");
        }

        // Example: with 7 days, a recording whose time is before the current UTC time minus 7 days
        // is selected.
        var endDate = DateTimeOffset.UtcNow.AddDays(-olderThanDays);
        Exception error = null;
        var recordings = await recs.GetAllRecordings(null, endDate, false, null, null);

        foreach (var rec in recordings)
        {
            // Cancellation is checked only between recordings, so an archive that has started runs
            // to completion.
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            try
            {
                if (!StillProcessing(rec))
                {
                    await rec.Archive(false);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error archiving recording rec.{Id}", rec.Id);
                // The loop goes on after a failure. Only the last error is returned, and that one
                // is reported as the log event.
                error = ex;
            }
        }

        return error;
    }
}
