/*
 * Keeps voicemail database records in step with the voicemail folders and drives one email
 * notification per message. RunIteration waits for a folder change signal or a timeout, has the
 * manager rescan the changed directories, and SynchronizeVMails creates missing records or
 * corrects their heard state. Record insert, update and delete events feed the scheduler and keep
 * per-extension sets of all and unheard message IDs, whose counts are pushed to each extension's
 * VoiceMailBox. The scheduler asks GetNextTime when each record is due; that method first starts
 * transcription and holds the record until it finishes or times out, then Trigger builds and sends
 * the email and marks the record delivered, failed or due for retry.
 */
using System.Collections.Concurrent;
using System.Globalization;
using _torreLin.OtherTasks;
using _BRIVOLIA.Mail;
using LoggerNet;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Exceptions;
using RenleLia;
using TCXVBM = VBMutils;
using ExtensionUtils;

namespace _torreLin.VoicemailBoxes;

internal class BoxesMonitor : IBoxesMonitor
{
    /// <summary>
    /// Watches mBasePath; its waiting event is signalled on changes, and GetUpdatedDirs adds the
    /// changed directories to toscan.
    /// </summary>
    readonly VMBoxWatcher watcher;
    readonly SimpleScheduler _scheduler;
    readonly IMailSenderService _mailSenderService;
    readonly IPhoneSystem _phoneSystem;
    /// <summary>
    /// Record names whose transcription has already been started, so GetNextTime starts it at most
    /// once per record; guarded by locking the set because scheduler callbacks and background tasks
    /// both touch it.
    /// </summary>
    readonly HashSet<string> _transcriptionStates = new();
    /// <summary>
    /// Keyed by callee extension number; HashSets of record IDs make repeated events for the same
    /// record count once, and their Count values become the extension's VMBInformation.
    /// </summary>
    readonly Dictionary<string, (HashSet<int> all, HashSet<int> unheard)> _totals = new();
    readonly ITranscriptionService _transcriptionService;
    readonly ILogger<BoxesMonitor> logger;
    /// <summary>
    /// Created on the first scan in RunIteration and saved and dropped in Dispose.
    /// </summary>
    TCXVBM.VoiceMailsMgr? mVoiceMailsMgr;
    readonly string mBasePath;
    /// <summary>
    /// Minutes between email attempts, at least 10; set by GetSMTPSettings.
    /// </summary>
    int retryAfter;
    /// <summary>
    /// Hours after created_time when delivery attempts stop, at least 1; set by GetSMTPSettings.
    /// </summary>
    int stopRetryAfter;
    /// <summary>
    /// Milliseconds RunIteration waits for a folder signal; shortened by 1000 after each good scan
    /// and lengthened by 1000 while the config server is not connected.
    /// </summary>
    readonly Delay mOMdelay;
    readonly BoxesMonitorFlow _boxesMonitorFlow;
    /// <summary>
    /// Transcription wait in minutes, default 10, used only for the engine-delivered path.
    /// </summary>
    readonly IntParameter _transcriptionTimeout;
    /// <summary>
    /// Directories still to scan; replaced after each scan by the set the manager reports as
    /// needing a rescan, so those are retried on the next timeout even without a new signal.
    /// </summary>
    HashSet<string> toscan = new();
    /// <summary>
    /// One completion source per record awaiting a transcription; completed by CheckNotifyReady
    /// when an update carries a result and removed by the task that awaits it.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource> _pendingTranscriptions = new();

    public BoxesMonitor(IMailSenderService mailSenderService, IPhoneSystem phoneSystem,
        ITranscriptionService transcriptionService, ILogger<BoxesMonitor> logger, BoxesMonitorFlow boxesMonitorFlow)
    {
        _boxesMonitorFlow = boxesMonitorFlow;
        _transcriptionService = transcriptionService;
        _transcriptionTimeout = new IntParameter("VMAIL_TRANSCRIBE_TIMEOUT", phoneSystem, 10);
        this.logger = logger;
        _phoneSystem = phoneSystem;
        _mailSenderService = mailSenderService;
        string vmPath = _phoneSystem.GetRequiredParameterValue("VOICEMAILBOX_PATH");
        mBasePath = Path.Combine(vmPath, "Extensions");
        logger.LogInformation("VMMonitor: Path={Value}", mBasePath);
        watcher = new VMBoxWatcher(mBasePath);
        mOMdelay = new Delay();
        mOMdelay.SetBounds(60000, 120000);
        // Must run before the scheduler starts: with stopRetryAfter still 0, GetNextTime would
        // give up on every record at once, since any past created_time is at least 0 hours old.
        GetSMTPSettings();

        // Events are subscribed before the scheduler starts so no record change made during
        // startup is missed.
        _phoneSystem.Updated += PhoneSystemRoot_UpdateOrInserted;
        _phoneSystem.Deleted += PhoneSystemRoot_Deleted;
        _phoneSystem.Inserted += PhoneSystemRoot_UpdateOrInserted;

        // The scheduler calls GetAllEntities for the initial set, GetNextTime for each record's
        // due time and Trigger when it is due.
        _scheduler = new SimpleScheduler(logger, GetNextTime, GetAllEntities, Trigger);
        _scheduler.Start();
    }

    /// <summary>
    /// Records created before this instance started are never transcribed, see TranscriptionNeeded.
    /// </summary>
    private readonly DateTime _startedAt = DateTime.UtcNow;

    /// <summary>
    /// Ends delivery for good: notify_failed makes GetNextTime, Trigger and GetAllEntities skip the
    /// record. The attempt count is read before clearall, so it survives; a missing or unparsable
    /// value counts as 0 and becomes 1.
    /// </summary>
    void SetFailed(Statistics stat, string reason)
    {
        lock (_transcriptionStates)
            _transcriptionStates.Remove(stat.GetName());

        int attempts = int.TryParse(stat["attempts"], out int x) ? x : 0;
        stat.clearall();
        stat["lasterror"] = reason;
        stat["attempts"] = (attempts + 1).ToString();
        stat["notify_failed"] = "1";
        stat.update(true);
    }

    /// <summary>
    /// notification_sent set to 1 stops scheduling; the time uses the same format ParseDateTime
    /// reads.
    /// </summary>
    void SetDelivered(Statistics stat)
    {
        lock (_transcriptionStates)
            _transcriptionStates.Remove(stat.GetName());

        stat.clearall();
        stat["notification_sent"] = "1";
        stat["notified_time"] = DateTime.UtcNow.ToString("yyyyMMddHHmmss.ff");
        stat.update(true);
    }

    /// <summary>
    /// Expects exactly two fraction digits and treats the text as UTC; a missing or malformed value
    /// throws FormatException to the caller.
    /// </summary>
    static DateTime ParseDateTime(string str)
    {
        return DateTime.ParseExact(str, "yyyyMMddHHmmss.ff", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).ToUniversalTime();
    }

    /// <summary>
    /// by3cx is true when the engine name is BRIVOLIA; GetNextTime then waits for the result to
    /// arrive in a record update instead of calling Transcribe itself.
    /// </summary>
    bool TranscriptionNeeded(Statistics vmail, out bool by3cx)
    {
        by3cx = _transcriptionService.EngineName == "BRIVOLIA";

        // Without ability to check if an extension is subscribed to the S_VOICEMAIL group
        // We don't want to transcribe old voicemails
        if (ParseDateTime(vmail["created_time"]) < _startedAt)
        {
            Log.Debug("VMMonitor: skipping old vm {0}", vmail["wav_file"]);
            return false;
        }

        // Asks at Simple level whether the callee extension needs transcription.
        return _transcriptionService.TranscribeRequired(RenleLia.TranscriptionService.Level.Simple, vmail["callee"], null);
    }

    /// <summary>
    /// Returns null to leave a record unscheduled, or its due time. Delivered or failed records
    /// drop out; records past the stop limit are failed; records needing transcription start it and
    /// stay unscheduled until it ends; otherwise the due time is last_attempt_time plus retryAfter,
    /// or now if no attempt was made yet. Example: last attempt 10:00 UTC with retryAfter 10 gives
    /// 10:10 UTC.
    /// </summary>
    DateTime? GetNextTime(string entity, DateTime now)
    {
        using var stat = _phoneSystem.CreateStatistics("S_VOICEMAIL", entity);
        if (stat.ID == 0 || stat["notification_sent"] == "1" || stat["notify_failed"] == "1")
        {
            return default;
        }
        // Example: created at 00:00 UTC with stopRetryAfter 24; at 00:00 the next day TotalHours
        // is 24, so the record is failed.
        TimeSpan delay = now - ParseDateTime(stat["created_time"]);
        if (delay.TotalHours >= stopRetryAfter)
        {
            Log.Error("VMMonitor: Giving up, Voicemail " + stat["wav_file"] + " to " + stat["callee"] + " Could not be delivered for " + stopRetryAfter + " hours.");
            SetFailed(stat, "E-mail delivery stopped after " + stopRetryAfter + " hours of retries");

            lock (_transcriptionStates)
                _transcriptionStates.Remove(entity);

            return default;
        }

        var statName = stat.GetName();
        var fileName = Path.Combine(mBasePath, stat["callee"], stat["wav_file"] + ".wav");
        // A transcription starts only when the wav file exists, no successful result ("1") is
        // stored and the callee needs one.
        if (File.Exists(fileName) && stat["result"] != "1"
                && TranscriptionNeeded(stat, out bool by3cx))
        {
            bool added;
            lock (_transcriptionStates)
                added = _transcriptionStates.Add(statName);

            // When the run was started earlier, added is false and control falls through to the
            // pending check below.
            if (added)
            {
                // TryAdd keeps any source already present, so the awaited task is the one
                // CheckNotifyReady will complete.
                _pendingTranscriptions.TryAdd(statName, new TaskCompletionSource());
                var ready = _pendingTranscriptions[statName].Task;
                if (by3cx)
                {
                    // Waits until CheckNotifyReady completes the source or the timeout passes,
                    // whichever comes first, then reschedules the record; the name stays in
                    // _transcriptionStates, so the next GetNextTime goes straight to the due time.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await Task.WhenAny(ready, Task.Delay(TimeSpan.FromMinutes(_transcriptionTimeout.GetValue())));
                            logger.LogInformation("brivolia transcription is ready for {Value}", statName);
                        }
                        catch (Exception e)
                        {
                            Log.Exception(e);
                        }
                        finally
                        {
                            _pendingTranscriptions.Remove(statName, out _);
                        }

                        _scheduler.UpdateOrInsert(statName);
                    });
                }
                else
                {
                    // Runs the transcription here and writes it to a freshly loaded record; result
                    // becomes "1" for a text and "0" for null, and the name stays in
                    // _transcriptionStates, so a "0" is not retried.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            var transctiption = await _transcriptionService.Transcribe(fileName);

                            // open a new stats, may be bd was updated while callruler wad awaiting for transcribe result
                            using var stat_after_transcription = _phoneSystem.CreateStatistics("S_VOICEMAIL", statName);
                            stat_after_transcription.clearall();
                            stat_after_transcription["transcription"] = transctiption ?? "";
                            stat_after_transcription["result"] = transctiption == null ? "0" : "1";

                            stat_after_transcription.update(true);
                            logger.LogInformation("transcription has been set to {Value}", statName);
                        }
                        catch (Exception e)
                        {
                            Log.Exception(e);
                        }
                        finally
                        {
                            _pendingTranscriptions.Remove(statName, out _);
                        }

                        _scheduler.UpdateOrInsert(statName);
                    });
                }

                // The record stays unscheduled until the background task calls UpdateOrInsert.
                return default;
            }
        }
        if (_pendingTranscriptions.TryGetValue(statName, out _))
        {
            logger.LogTrace("Transcription is still pending");
            return default;
        }

        // Retry time from last_attempt_time; a missing or unparsable value makes the record due
        // now.
        return DateTime.TryParseExact(stat["last_attempt_time"], "yyyyMMddHHmmss.ff", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTime lastAttemptTime)
            ? lastAttemptTime.ToUniversalTime().AddMinutes(retryAfter) : now;
    }

    /// <summary>
    /// Rebuilds _totals from every record, writes each extension's counts to its DN and returns the
    /// names of records still awaiting notification. Example: extension 101 with records 5, 6 and
    /// 7, where only 6 is heard, gets VMBInformation(3, 2). The disposer is disposed in finally
    /// even if a DN lookup throws.
    /// </summary>
    string[] GetAllEntities()
    {
        var stats = _phoneSystem.InitializeStatistics("S_VOICEMAIL").GetDisposer();

        try
        {
            _totals.Clear();
            foreach (Statistics vm in stats)
            {
                if (!_totals.TryGetValue(vm["callee"], out (HashSet<int> all, HashSet<int> unheard) t))
                {
                    t = (new(), new());
                    _totals[vm["callee"]] = t;
                }

                t.all.Add(vm.ID);
                if (vm["heard"] != "1")
                    t.unheard.Add(vm.ID);
            }

            // Only extensions that still have records appear in _totals, so a DN with none is not
            // updated here.
            foreach (var item in _totals)
            {
                using var dn = _phoneSystem.GetDNByNumber(item.Key);
                if (dn != null)
                {
                    dn.VoiceMailBox = new VMBInformation(item.Value.all.Count, item.Value.unheard.Count);
                }
            }

            return stats.Where(x => x["notification_sent"] != "1" && x["notify_failed"] != "1")
                        .Select(x => x.GetName()).ToArray();
        }
        finally
        {
            stats.Dispose();
        }
    }

    /// <summary>
    /// State is checked again because the record may have changed since it was scheduled. A missing
    /// DN or empty address fails it for good, the no-email option marks it delivered without
    /// sending, and a send failure records an attempt so GetNextTime retries after retryAfter
    /// minutes.
    /// </summary>
    void Trigger(string entity)
    {
        using var vm = _phoneSystem.CreateStatistics("S_VOICEMAIL", entity);
        if (vm.ID == 0 || vm["notification_sent"] == "1" || vm["notify_failed"] == "1")
        {
            return;
        }

        string ext = vm["callee"];
        using var om = _phoneSystem.GetDNByNumber(ext);
        if (om == null)
        {
            Log.Error("VMMonitor: OM Extension {0} not available", ext);
            SetFailed(vm, "Extension doesn't exist " + ext);
            return;
        }

        var options = new ExtInfo(om);
        if (options.Options == VMEmailOptionsType.VMEmailNone)
        {
            SetDelivered(vm);
            return;
        }

        if (string.IsNullOrEmpty(options.MailTo))
        {
            logger.LogInformation("VMMonitor: No email set for Ext. {Value}", ext);
            SetFailed(vm, "No email address is specified for extension.");
            return;
        }

        logger.LogInformation("VMMonitor: Creating email notification for {Value}", ext);
        var createdTime = ParseDateTime(vm["created_time"]);
        // The template gets the creation time in local time.
        EmailNotif? notif = CreateEmailNotif(options, vm, createdTime.ToLocalTime());
        if (notif == null)
        {
            logger.LogInformation("VMMonitor: CreateEmailNotif returns null");
            // The record is left unchanged, so no attempt is counted.
            return;
        }

        logger.LogInformation("VMMonitor: Sending email notification to {Value}", notif.MailTo);
        bool emailSent = false;
        try
        {
            notif.SendMail(_mailSenderService);
            emailSent = true;
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
        }

        if (emailSent)
        {
            SetDelivered(vm);
            logger.LogInformation("VMMonitor: Email sent to {Value}", notif.MailTo);
            notif = null;
            // With this option the record is deleted right after a successful delivery.
            if (options.Options == VMEmailOptionsType.VMEmailAndSoftDelete)
            {
                // Update Mail Box DB: Delete voice messages immediately
                logger.LogInformation("VMMonitor: To be deleted:{Path}\\{Dn}\\{Value}", mBasePath, ext, vm["wav_file"]);
                vm.Delete();
            }
        }
        else
        {
            logger.LogInformation("VMMonitor: Email to {Value} failed", notif.MailTo);
            // The record is not failed here; retries continue until GetNextTime reaches
            // stopRetryAfter hours.
            int attempts = int.TryParse(vm["attempts"], out int x) ? x : 0;
            vm.clearall();
            vm["lasterror"] = "Failed to deliver email. Will be retried after some time";
            vm["attempts"] = (attempts + 1).ToString();
            // GetNextTime adds retryAfter minutes to this time to get the next attempt.
            vm["last_attempt_time"] = DateTime.UtcNow.ToString("yyyyMMddHHmmss.ff");
            vm.update(true);

        }
    }

    /// <summary>
    /// For voicemail records it completes a pending transcription, reschedules the record and
    /// updates the extension's sets one ID at a time. The DN is written only when a set really
    /// changed. Example: record 7 of extension 101 becomes heard; all.Add returns false,
    /// unheard.Remove returns true, so the counts become 3 and 1. A config server update makes the
    /// scheduler recompute every due time.
    /// </summary>
    void PhoneSystemRoot_UpdateOrInserted(object? sender, NotificationEventArgs e)
    {
        if (e.EntityName == "S_VOICEMAIL")
        {
            // A payload that is not Statistics throws to whoever raised the event.
            Statistics? stat = e.ConfObject as Statistics ?? throw new Exception("Stat not found");
            CheckNotifyReady(stat);
            _scheduler.UpdateOrInsert(stat.GetName());
            if (!_totals.TryGetValue(stat["callee"], out (HashSet<int> all, HashSet<int> unheard) t))
            {
                t = (new(), new());
                _totals[stat["callee"]] = t;
            }

            bool changed = t.all.Add(stat.ID);
            if (stat["heard"] != "1")
                changed |= t.unheard.Add(stat.ID);
            else
                changed |= t.unheard.Remove(stat.ID);

            if (changed)
            {
                using var dn = _phoneSystem.GetDNByNumber(stat["callee"]);
                if (dn != null)
                {
                    dn.VoiceMailBox = new VMBInformation(t.all.Count, t.unheard.Count);
                    logger.LogInformation("{Number}.VoiceMailBox has been updated: {Count}/{Max}",
                                           dn.Number, t.all.Count, t.unheard.Count);
                }
            }
        }
        else if (e.EntityName == "CFGSERVER")
        {
            if (e.Operation == UpdateOperation.Updated)
            {
                _scheduler.RescheduleAll();
            }
        }
    }

    /// <summary>
    /// Any non-empty result, including "0", completes the wait that GetNextTime set up.
    /// </summary>
    private void CheckNotifyReady(Statistics stat)
    {
        if (!string.IsNullOrEmpty(stat["result"])
            && _pendingTranscriptions.TryGetValue(stat.GetName(), out var res))
        {
            res.TrySetResult();
        }
    }

    /// <summary>
    /// Unschedules the record, deletes its wav and xml files and removes its ID from the
    /// extension's sets. Each file delete has its own try, so a failure on one still lets the other
    /// run; the outer catch keeps any exception from reaching the event source.
    /// </summary>
    void PhoneSystemRoot_Deleted(object? sender, NotificationEventArgs e)
    {
        if (e.EntityName == "S_VOICEMAIL")
        {
            try
            {
                Statistics? stat = e.ConfObject as Statistics ?? throw new Exception("Stat not found");
                CheckNotifyReady(stat);
                _scheduler.RemoveEntity(stat.GetName());

                var fileName = Path.Combine(mBasePath, stat["callee"], stat["wav_file"] + ".wav");
                try
                {
                    if (File.Exists(fileName))
                    {
                        File.Delete(fileName);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
                var transcriptionFileName = Path.Combine(mBasePath, stat["callee"], stat["wav_file"] + ".xml");
                try
                {
                    if (File.Exists(transcriptionFileName))
                    {
                        File.Delete(transcriptionFileName);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }

                if (_totals.TryGetValue(stat["callee"], out (HashSet<int> all, HashSet<int> unheard) t))
                {
                    bool changed = t.all.Remove(stat.ID);
                    changed |= t.unheard.Remove(stat.ID);
                    if (changed)
                    {
                        using var dn = _phoneSystem.GetDNByNumber(stat["callee"]);
                        if (dn != null)
                        {
                            dn.VoiceMailBox = new VMBInformation(t.all.Count, t.unheard.Count);
                            logger.LogInformation("{Number}.VoiceMailBox has been updated: {Count}/{Max}",
                                                    dn.Number, t.all.Count, t.unheard.Count);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
    }

    /// <summary>
    /// Events are detached before the scheduler stops so no handler reaches a stopped scheduler;
    /// the manager's cached changes are saved before it is dropped.
    /// </summary>
    public void Dispose()
    {
        _phoneSystem.Updated -= PhoneSystemRoot_UpdateOrInserted;
        _phoneSystem.Deleted -= PhoneSystemRoot_Deleted;
        _phoneSystem.Inserted -= PhoneSystemRoot_UpdateOrInserted;

        _scheduler.Stop();

        if (mVoiceMailsMgr != null)
        {
            mVoiceMailsMgr.SaveAllChanges();
            mVoiceMailsMgr = null;
        }

        watcher.Dispose();
        _transcriptionTimeout.Dispose();
    }

    /// <summary>
    /// An ID of 0 means no record exists under the manager's unique name, so one is created from
    /// the cached info. Dates equal to MinValue are left unset, and only the first forward entry is
    /// copied. Existing records are only checked for a heard state that differs from the manager's.
    /// </summary>
    internal void SynchronizeVMails(List<TCXVBM.VoiceMailInfo> vms)
    {
        foreach (var vm in vms)
        {
            string key = vm.UniqueName;
            using var stat = _phoneSystem.CreateStatistics("S_VOICEMAIL", key);
            if (stat.ID == 0)
            {
                // state was removed from db, but mgr still has it cached. Create it again
                try
                {
                    stat["wav_file"] = vm.Filename;
                    stat["callee"] = vm.Extension;
                    stat["caller"] = vm.CallerId;
                    stat["caller_name"] = vm.CallerName;
                    stat["duration"] = vm.Duration.ToString();
                    if (vm.DateCreated != DateTime.MinValue)
                        stat["created_time"] = vm.DateCreated.ToString("yyyyMMddHHmmss.ff");
                    if (vm.DateHeard != DateTime.MinValue)
                        stat["heard_time"] = vm.DateHeard.ToString("yyyyMMddHHmmss.ff");
                    if (vm.DateRemoved != DateTime.MinValue)
                        stat["removed_time"] = vm.DateRemoved.ToString("yyyyMMddHHmmss.ff");
                    if (vm.DateNotified != DateTime.MinValue)
                        stat["notified_time"] = vm.DateNotified.ToString("yyyyMMddHHmmss.ff");
                    stat["heard"] = vm.IsHeard ? "1" : "0";
                    stat["notification_sent"] = vm.IsNotificationSent ? "1" : "0";
                    stat["removed"] = vm.IsRemoved ? "1" : "0";
                    stat["notify_failed"] = vm.IsNotifyFailed ? "1" : "0";
                    stat["attempts"] = vm.NotificationAttemptsCount.ToString();
                    if (vm.DateLastNotifyAttempt != DateTime.MinValue)
                        stat["last_attempt_time"] = vm.DateLastNotifyAttempt.ToString("yyyyMMddHHmmss.ff");
                    stat["lasterror"] = vm.LastFailedNotificationError;
                    stat["transcription"] = vm.Transcription;
                    TCXVBM.ForwardInfo fi = vm.GetForwardedInfo(0);
                    if (fi != null)
                    {
                        stat["forwarded_by"] = fi.fwdBy;
                        stat["forwarded_to"] = fi.fwdTo;
                        if (fi.fwdDate != DateTime.MinValue)
                            stat["forwarded_time"] = fi.fwdDate.ToString("yyyyMMddHHmmss.ff");
                    }

                    stat.update();
                    logger.LogInformation("new s_voicemail record created: {Key}", key);
                }
                catch (Exception ex)
                {
                    LoggerNet.Log.Exception(ex);
                }
                continue;
            }

            if (stat["heard"] == "1" != vm.IsHeard)
            {
                DateTime heard = DateTime.MinValue;
                // Updates only when heard_time is empty, or parses with two or three fraction
                // digits and the manager's time is over 100 ms later. Example: stored 10:00:00.00
                // and manager 10:00:00.05 differ by 50 ms, so nothing changes; an unparsable value
                // also blocks the update.
                if ((string.IsNullOrEmpty(stat["heard_time"]) || DateTime.TryParseExact(stat["heard_time"], ["yyyyMMddHHmmss.ff", "yyyyMMddHHmmss.fff"], CultureInfo.InvariantCulture,
                                    DateTimeStyles.AssumeUniversal, out heard))
                                    && (vm.DateHeard - heard.ToUniversalTime()).TotalMilliseconds > 100)
                {
                    stat["heard_time"] = vm.DateHeard.ToString("yyyyMMddHHmmss.ff");
                    stat["heard"] = vm.IsHeard ? "1" : "0";
                    stat.update(true);
                    logger.LogInformation("s_voicemail record changed: {Key}, heard={Value}", key, vm.IsHeard);
                }
            }
        }
    }

    /// <summary>
    /// Waits for a folder signal, the mOMdelay timeout or cancellation, then takes the
    /// BoxesMonitorFlow permit without blocking. If another holder has it, the iteration sleeps one
    /// second and returns with toscan kept intact. Every path after the permit is taken, including
    /// the early return, releases it in finally.
    /// </summary>
    public async Task RunIteration(CancellationToken waitingEvent)
    {
        Log.Debug("WaitingEvent for updates:" + mOMdelay.Get());

        var bl = await watcher.GetWaitingEvent().WaitOneAsync(mOMdelay.Get(), waitingEvent);
        if (!_boxesMonitorFlow.Wait(0))
        {
            await Task.Delay(1000, waitingEvent);
            return;
        }

        try
        {
            if (bl)
            {
                // The one-second pause before collecting directories gives files time to settle.
                await Task.Delay(1000, waitingEvent);
                // Changes are detected
                watcher.GetUpdatedDirs(toscan);
            }
            else if (toscan.Count == 0)
            {
                return;
            }

            // Retry settings are reloaded on every scan, so parameter changes take effect without
            // a restart.
            GetSMTPSettings();

            if (mVoiceMailsMgr == null)
            {
                mVoiceMailsMgr = new TCXVBM.VoiceMailsMgr(mBasePath);
            }

            var newSetOfDirsToRescan = new HashSet<string>();
            // The manager reports directories it could not finish in newSetOfDirsToRescan, which
            // becomes the next toscan.
            List<TCXVBM.VoiceMailInfo> list = mVoiceMailsMgr.Scan(true, toscan, newSetOfDirsToRescan);
            toscan.Clear();
            toscan = newSetOfDirsToRescan;

            SynchronizeVMails(list);

            if (toscan.Count > 0)
            {
                Log.Debug("VMMonitor: Directories require rescanning: {0}", string.Join(",", toscan));
            }

            mOMdelay.Modify(-1000);
        }
        catch (PhoneSystemException ex)
        {
            // Only this exact message is treated as a lost config server, lengthening the wait
            // instead of logging an exception.
            if (string.CompareOrdinal(ex.Message, "Config server is not connected") == 0)
            {
                // No connection to config server
                logger.LogInformation("- VMMonitor: No connection to object model");
                mOMdelay.Modify(1000);
            }
            else
            {
                Log.Exception(ex);
            }
        }
        catch (Exception ex)
        {
            logger.LogInformation("-VMMonitor: RunIteration exception-----");
            Log.Exception(ex);
        }
        finally
        {
            _boxesMonitorFlow.Release();
        }
    }

    /// <summary>
    /// Builds the email from the extension's template; the body is told whether transcription is
    /// needed, and the wav is attached for the attachment and soft-delete options. Any exception
    /// gives null, which Trigger treats as leave the record unchanged.
    /// </summary>
    EmailNotif? CreateEmailNotif(ExtInfo omext, Statistics stat, DateTime dt)
    {
        NotificationTemplate temp = new(omext.MailTemplate);
        try
        {

            EmailNotif res = new EmailNotif
            {
                From = temp.GetFromDisplayName(omext, stat, dt),
                Subject = temp.GetSubject(omext, stat, dt),
                Message = temp.GetBody(omext, stat, dt, TranscriptionNeeded(stat, out _)),
                MailTo = omext.MailTo,
                GroupNumber = omext.GroupNumber
            };

            if (omext.Options == VMEmailOptionsType.VMEmailAndAttachment ||
                omext.Options == VMEmailOptionsType.VMEmailAndSoftDelete)
            {
                logger.LogInformation("VMMonitor: Attaching {Value} to email", stat["wav_file"]);
                res.AttachmentFile = Path.Combine(mBasePath, stat["callee"], stat["wav_file"] + ".wav");
            }

            return res;
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
            return null;
        }
    }

    /// <summary>
    /// Starts from 24 hours and 10 minutes each time. Example: VMN_RETRY_MINUTES of 5 gives 10,
    /// "abc" falls back to 10, and VMN_STOP_RETRY_HOURS of 0 gives 1.
    /// </summary>
    void GetSMTPSettings()
    {
        if (_phoneSystem == null)
        {
            return;
        }

        int stop = 24;
        retryAfter = 10;
        try
        {
            var str = _phoneSystem.GetParameterValue("VMN_RETRY_MINUTES");
            if (!string.IsNullOrEmpty(str))
            {
                retryAfter = int.Parse(str);
            }

            if (retryAfter < 10)
            {
                retryAfter = 10;
            }
        }
        catch
        {
            retryAfter = 10;
        }

        try
        {
            var stopRetryHours = _phoneSystem.GetParameterValue("VMN_STOP_RETRY_HOURS");
            if (!string.IsNullOrEmpty(stopRetryHours))
            {
                stop = int.Parse(stopRetryHours);
            }

            if (stop < 1)
            {
                stop = 1;
            }
        }
        catch
        {
            stop = 24;
        }

        stopRetryAfter = stop;

        Log.Debug("VMMonitor: retrytime=" + retryAfter + " minutes. Don't send notification after " + stopRetryAfter + " hours");
    }
}

/// <summary>
/// One permit gates folder scans: RunIteration holds it during a scan, and any other holder blocks
/// scanning until it releases. Each successful wait needs exactly one Release, because
/// SemaphoreSlim created this way has no maximum of one, and an extra Release would let two holders
/// in.
/// </summary>
internal class BoxesMonitorFlow
{
    private readonly SemaphoreSlim _suspend = new(1);

    public Task<bool> WaitAsync(int millisecondsTimeout)
        => _suspend.WaitAsync(millisecondsTimeout);

    /// <summary>
    /// A timeout of 0 tests and takes the permit without blocking, as RunIteration does.
    /// </summary>
    public bool Wait(int millisecondsTimeout)
        => _suspend.Wait(millisecondsTimeout);

    public Task<bool> WaitAsync(int millisecondsTimeout, CancellationToken cancellationToken)
        => _suspend.WaitAsync(millisecondsTimeout, cancellationToken);

    public void Release()
    {
        _suspend.Release();
    }
}
