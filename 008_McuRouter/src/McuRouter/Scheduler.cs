/*
 * Runs a background loop that wakes at each UTC minute boundary and calls OnSchedulerTimer.
 * OnSchedulerTimer only queues fire-and-forget tasks, so slow work does not shift the loop's
 * timing. Each minute those tasks clear expired webinar sessions and inactive router entries, and
 * after a grace period they purge idle or dead cloud MCUs. When the UTC hour changes, over-long
 * meetings are force-closed. NextSetPbxParameterTime, guarded by schedulerLock, holds a randomized
 * time for the next SetPbxParameters request: a tick draws one when none is set, and
 * SendSetPbxParameters clears it so that a new one is drawn.
 */
using NLog;
using Newtonsoft.Json.Linq;
using WebMeetingBridge.ApiHandler;

namespace McuRouter
{
    public static class Scheduler
    {
        private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();
        private const int SETPBXPARAMETERS_INTERVAL_MINUTES = 60;
        /// <summary>
        /// Half-width of the random spread, so a request lands between 10 minutes before and 9
        /// minutes after the nominal hour; see OnSchedulerTimer.
        /// </summary>
        private const int SETPBXPARAMETERS_SKEW_MINUTES = 10;
        /// <summary>
        /// UTC time of the next SetPbxParameters request. The default DateTime value means none is
        /// scheduled, and it is set and cleared under schedulerLock.
        /// </summary>
        private static DateTime NextSetPbxParameterTime;

        private static readonly SemaphoreSlim schedulerLock = new SemaphoreSlim(1, 1);

        private static DateTime LastRun;
        private static DateTime StartTime;

        private static Task? SchedulerTask;
        private static CancellationTokenSource? TokenSource;

        /// <summary>
        /// Creates the token that Stop cancels and seeds LastRun and StartTime with the same
        /// instant. Because of this, the first hourly cleanup waits for the first UTC hour boundary
        /// after start instead of running on the first tick.
        /// </summary>
        public static void Start()
        {
            TokenSource = new CancellationTokenSource();

            LastRun = DateTime.UtcNow;
            StartTime = LastRun;

            SchedulerTask = Task.Run(async () =>
            {
                while (!TokenSource.IsCancellationRequested)
                {
                    // Waits (60 − current second) seconds and ignores milliseconds, so from
                    // 12:00:15.4 the wait is 45000 ms. Cancellation from Stop ends the loop
                    // through the empty catch, while any other error is logged and the loop goes
                    // on to the next minute.
                    try
                    {
                        //Wait until the start of the next minute
                        await Task.Delay((1000 * (SETPBXPARAMETERS_INTERVAL_MINUTES - DateTime.UtcNow.Second)), TokenSource.Token);

                        if (!TokenSource.IsCancellationRequested)
                        {
                            OnSchedulerTimer();
                            // The one-second pause keeps a wake-up that lands at second 59 from
                            // computing a one-second wait and ticking twice around the same
                            // boundary.
                            await Task.Delay(1000, TokenSource.Token);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                        MyLog.Error(ex.Message);
                    }
                }

            }, SM.TokenSource.Token);
        }

        /// <summary>
        /// Clears NextSetPbxParameterTime before sending, so the next tick of OnSchedulerTimer
        /// draws a new randomized time. Errors are logged and not rethrown.
        /// </summary>
        internal static async Task SendSetPbxParameters()
        {
            await schedulerLock.WaitAsync();

            try
            {
                NextSetPbxParameterTime = new DateTime();
				
                MyLog.Debug("Appending SetPbxParameters...");
                await ApiHandler.TryAppendSetPbxParameters(false);
            }
            catch (Exception ex)
            {
                MyLog.Error("SendSetPbxParameters: " + ex.Message);
            }
            finally
            {
                schedulerLock.Release();
            }
        }

        public static void Stop()
        {
            if (TokenSource != null)
            {
                TokenSource.Cancel();
                SchedulerTask?.Wait();
            }
        }

        /// <summary>
        /// Queues the hourly task only when the UTC hour differs from the previous tick, for
        /// example 13:59 then 14:00. It then queues the per-minute maintenance task. Neither task
        /// is awaited.
        /// </summary>
        private static void OnSchedulerTimer()
        {
            DateTime previousLastRun = LastRun;

            MyLog.Debug("Scheduler run (last run was " + LastRun.ToLongTimeString() + ")");
            LastRun = DateTime.UtcNow;

            int hourPrev = previousLastRun.Hour;
            int hourNow = DateTime.UtcNow.Hour;

            if (hourPrev != hourNow)
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        MyLog.Debug("Scheduler: hourly task started at " + DateTime.UtcNow.ToLongTimeString());
                        await MeetingUsageCleanupAsync(Config.MaxMeetingDurationHours).ConfigureAwait(false);
                        MyLog.Debug("Scheduler: hourly task finished at " + DateTime.UtcNow.ToLongTimeString());
                    }
                    catch (Exception ex)
                    {
                        MyLog.Error(ex);
                    }
                }, TokenSource.Token);
            }
            _ = Task.Run(async () =>
            {
                try
                {
                    await MeetingEventQueue.GetStatus().ConfigureAwait(false);

                    _ = DataLayer.DataLayerFactory.Create(SM.TokenSource.Token);
                }
                catch (Exception ex)
                {
                    MyLog.Error(ex);
                }
                try
                {
                    await schedulerLock.WaitAsync();

                    try
                    {
                        if (NextSetPbxParameterTime == new DateTime())
                        {
                            //Spread the requests so that different MCUs don't hit the PBX at the same time
                            NextSetPbxParameterTime = DateTime.UtcNow;
                            // Next(20) yields 0 to 19, so the offset is 60 + 0..19 − 10 = 50 to 69
                            // minutes, and the next line adds 0 to 59 seconds. For example, at
                            // 12:00:30 with draws 7 and 42, the time becomes 12:58:12.
                            NextSetPbxParameterTime = NextSetPbxParameterTime.AddMinutes(SETPBXPARAMETERS_INTERVAL_MINUTES + System.Random.Shared.Next(20) - SETPBXPARAMETERS_SKEW_MINUTES);
                            NextSetPbxParameterTime = NextSetPbxParameterTime.AddSeconds(System.Random.Shared.Next(SETPBXPARAMETERS_INTERVAL_MINUTES));
                            MyLog.Info("Next SetPbxParameters update at {0}", NextSetPbxParameterTime.ToLocalTime());
                        }
                    }
                    catch (Exception ex)
                    {
                        MyLog.Error("SendSetPbxParameters: " + ex.Message);
                    }
                    finally
                    {
                        schedulerLock.Release();
                    }

                    // Compares against the scheduled time truncated to its minute, since ticks
                    // arrive on minute boundaries, and the queued task then waits out the
                    // remaining seconds. For 12:58:12 the check first passes at the 12:58:00 tick
                    // and the task waits 12 s. SendSetPbxParameters then clears the time, so later
                    // ticks draw a new time.
                    if (DateTime.UtcNow >= NextSetPbxParameterTime.Subtract(new TimeSpan(0, 0, NextSetPbxParameterTime.Second)))
                    {
                        _ = Task.Run(async () =>
                         {
                             MyLog.Debug("Waiting {0} seconds before queuing SetPbxParameters", NextSetPbxParameterTime.Second);
                             await Task.Delay(NextSetPbxParameterTime.Second * 1000, SM.TokenSource.Token);
                             MyLog.Debug("Queuing SetPbxParameters...");
                             await SendSetPbxParameters();
                             MyLog.Debug("SetPbxParameters Queued");
                         });
                    }

                    await ApiWebinarSessionList.CleanupExpiredSessionsAsync().ConfigureAwait(false);

                    await SM.Router.PurgeInactive().ConfigureAwait(false);

                    // PurgeInactive and PurgeEmpty are skipped until the process has run longer
                    // than Config.WebSocketServiceTimeout, read here as milliseconds. With 120000,
                    // ticks in the first two minutes purge no MCUs.
                    if ((DateTime.UtcNow.Subtract(StartTime).TotalMilliseconds > Config.WebSocketServiceTimeout))
                    {
                        await SM.Mcus.PurgeInactive().ConfigureAwait(false);
                        await SM.Mcus.PurgeEmpty().ConfigureAwait(false);
                    }
                    foreach (IRemoteService RemoteService in await SM.McuManager.GetActiveList())
                    {
                        MyLog.Info(RemoteService.ToLogString());
                    }

                    int n = await SM.Meetings.Count().ConfigureAwait(false);
                    MyLog.Trace("Running Meetings Count:" + n.ToString());

                    n = await SM.Router.Count().ConfigureAwait(false);
                    MyLog.Trace("Associated Router Count:" + n.ToString());
                }
                catch (Exception ex)
                {
                    MyLog.Error(ex);
                }
            }, TokenSource.Token).ConfigureAwait(false);
        }

        /// <summary>
        /// Takes the session ids that SM.MeetingUsage reports as unprocessed for the given hours
        /// and handles them in order. A session still in SM.Meetings is force-closed, while one no
        /// longer there only has its usage record deleted.
        /// </summary>
        private static async Task MeetingUsageCleanupAsync(int maxMeetingDurationHours)
        {
            List<string> sidlist = new List<string>();

            sidlist = await SM.MeetingUsage.GetUnprocessed(maxMeetingDurationHours);

            if (sidlist.Count > 0)
            {
                foreach (string sessionId in sidlist)
                {
                    MeetingData? mdata = await SM.Meetings.Get(sessionId);
                    if (mdata != null)
                    {
                        MyLog.Info("Force close WebMeeting after {0} hours sid={1} mid={2}", maxMeetingDurationHours, mdata.SessionId, mdata.Meeting.MeetingId);
                        await SM.Meetings.ForceCloseMeeting(mdata).ConfigureAwait(false);
                    }
                    else
                    {
                        MyLog.Info("Cleanup deleted WebMeeting after {0} hours sid={1}", maxMeetingDurationHours, sessionId);
                        await SM.MeetingUsage.DeleteBySessionId(sessionId).ConfigureAwait(false);
                    }
                }
            }
        }

        /// <summary>
        /// Ages each meeting in minutes since MeetingStartTime. At or above maxMinutes it queues a
        /// separate, unawaited task that sends a close indication to the hosting MCU. For example,
        /// with 240 a meeting at 245 minutes is closed and one at 239 is left.
        /// </summary>
        private static async Task CheckMeetingDurationAsync(int maxMinutes)
        {
            try
            {
                List<MeetingData>? meetings = await SM.Meetings.GetAll().ConfigureAwait(false);

                if (meetings != null)
                {
                    foreach (MeetingData mdata in meetings)
                    {

                        var minutes = DateTime.UtcNow.Subtract(mdata.MeetingStartTime).TotalMinutes;

                        MyLog.Debug("Meeting " + mdata.Meeting.MeetingId + " running for " + minutes.ToString() + " minutes");

                        // If we need to close a meeting we send it to the mcu it's ongoing on.
                        if (minutes >= maxMinutes)
                        {
                             _ = Task.Run(async () =>
                             {
                                 try
                                 {
                                     var Meetings = JArray.Parse("[]");

                                     MyLog.Info("Meeting " + mdata.Meeting.MeetingId + " from portal " + Portal.PbxFqdn + " on MCU " + mdata.McuFqdn + " will be terminated, running for " + minutes.ToString() + " hours");
                                     Meetings.Add(new JObject { { "meetingid", mdata.Meeting.MeetingId }, { "reason", "" } });

                                     //Search for the relevant MCU
                                     McuData? MD = await SM.Mcus.Get(mdata.McuFqdn).ConfigureAwait(false);

                                     // When the hosting MCU's fqdn is no longer in SM.Mcus,
                                     // nothing is sent and only a warning is logged.
                                     if (MD != null)
                                     {
                                         JObject CloseRequest = await RemoteServiceRequest.CreateCloseIndicationAsync(Meetings);
                                         await MD.Mcu.TrySendAsync(CloseRequest).ConfigureAwait(false);

                                         MyLog.Info("Meeting " + mdata.Meeting.MeetingId + " on MCU " + mdata.McuFqdn + " terminated");
                                     }
                                     else
                                     {
                                         MyLog.Warn("MCU fqdn not found: " + mdata.McuFqdn);
                                     }
                                 }
                                 catch (Exception ex)
                                 {
                                     MyLog.Error(ex);
                                 }

                             }, SM.TokenSource.Token).ConfigureAwait(false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MyLog.Error(ex);
            }
        }
    }
}
