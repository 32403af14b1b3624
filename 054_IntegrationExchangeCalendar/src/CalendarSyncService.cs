/*
 * Keeps one calendar notifier per group of mailbox users and rebuilds that set on each resync
 * signal. The constructor starts a background loop. On each signal the loop completes and drops
 * the current notifiers. Then, if the license is professional and the enabled setting is "1", it
 * gets fresh credentials and creates a notifier for each group, passing Resync so a notifier can
 * ask for another rebuild. Complete cancels the shared token, which ends the loop, clears the
 * notifiers and completes the returned task.
 */
using GenericUtilsNet;
using Microsoft.Exchange.WebServices.Autodiscover;
using Quartz;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuareZa;
using static Integration.Exchange.Calendar.EnumerableExtensions;


namespace Integration.Exchange.Calendar
{
    public sealed partial class CalendarSyncService : ICalendarSyncService, IDisposable
    {
        #region Private

        private readonly IScheduler _scheduler;
        /// <summary>
        /// The setting is read on every pass, so a change takes effect at the next resync.
        /// </summary>
        private static bool IsCalendarEnabled => Util.GetStringParameter("CDM_EX_CAL_ENABLED", "") == "1";
        private readonly Func<IExchangeCredentials> _credentialFactory;
        private readonly List<UserFreeBusyStatusNotifier> _groups = new();
        /// <summary>
        /// One token both ends the loop and is handed to every notifier, so cancelling stops them
        /// together.
        /// </summary>
        private readonly CancellationTokenSource _tokenSource = new CancellationTokenSource();
        private readonly AsyncAutoResetEvent _syncEvent = new(false);
        private readonly TaskCompletionSource<bool> _complete = new TaskCompletionSource<bool>();
        private readonly ILicenseService _license;

        /// <summary>
        /// Fire and forget listener creation loop
        /// </summary>
        private async void WaitForSynchronization()
        {
            try
            {
                while (!_tokenSource.IsCancellationRequested)
                {
                    // Nothing is built until the first signal. Once Complete cancels the token,
                    // this wait throws TaskCanceledException.
                    await _syncEvent.WaitAsync(_tokenSource.Token).ConfigureAwait(false);
                    try
                    {
                        // Old notifiers are completed before new ones are made, so a group is
                        // never watched twice.
                        await Clear().ConfigureAwait(false);
                        if (_license.IsProfessional && IsCalendarEnabled)
                        {
                            var credentials = _credentialFactory();
                            foreach (string[] group in GetGroups(credentials))
                            {
                                _groups.Add(new UserFreeBusyStatusNotifier(_scheduler, credentials, group, Resync, _tokenSource.Token));
                            }
                        }
                    }
                    catch (TaskCanceledException)
                    { }
                    catch (Exception ex)
                    {
                        // Other errors are logged and the loop waits for the next signal, keeping
                        // any notifiers added before the failure.
                        LoggerNet.Log.Exception(ex);
                    }
                }
            }
            catch (TaskCanceledException)
            { }
            await Clear().ConfigureAwait(false);
            _complete.TrySetResult(true);
        }

        private async Task Clear()
        {
            try
            {
                await Task.WhenAll(_groups.Select(x => x.Complete())).ConfigureAwait(false);
            }
            catch { }
            // This runs even if a notifier's completion throws, so the list is always emptied.
            _groups.Clear();
        }

        #endregion

        #region Public

        public CalendarSyncService(ILicenseService license, IScheduler scheduler, Func<IExchangeCredentials> credentialFactory)
        {
            _license = license;
            _credentialFactory = credentialFactory;
            _scheduler = scheduler;
            WaitForSynchronization();
        }


        /// <summary>
        /// Stops the service and returns a task that completes when it has stopped
        /// </summary>
        public Task Complete()
        {
            _tokenSource.Cancel();
            return _complete.Task;
        }


        public void Dispose()
        {
            _tokenSource.Dispose();
        }

        public void Resync()
        {
            // The event is set on a thread pool thread, so callers, including notifiers, return
            // without waiting.
            Task.Run(() => _syncEvent.Set());
        }

        #endregion
    }
}
