/*
 * Runs a job repeatedly, recomputing the delay after each run. StartAfter launches a single
 * background loop that waits, runs the job, and then asks the period function for the next delay.
 * Stop and the time-change handler cancel the shared token and await that loop. When time shifting
 * is not ignored, a local time change during the wait restarts the loop with a newly computed
 * delay. The loop ends on cancellation or when the period function returns
 * Timeout.InfiniteTimeSpan.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace _torreLin
{
    class DelayedTask : IDelayedTask
    {
        /// <summary>
        /// This is the longest single Task.Delay that LongWait issues, about 24.8 days; longer
        /// delays are split into chunks of this size.
        /// </summary>
        static readonly TimeSpan MaxTimeSpan = TimeSpan.FromMilliseconds(Int32.MaxValue);

        private readonly Func<TimeSpan> _period;
        private readonly Func<CancellationToken, Task> _doJob;
        /// <summary>
        /// The token source is shared by the loop, Stop, SafeJob and the time-change handler. It is
        /// replaced each time the loop exits, so a later start does not begin already cancelled.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private volatile bool _running;
        Task? _runningTask = null;

        ILogger<DelayedTask> _logger;
        LocalTimeWatcher _localTimeWatcher;

        //  Define properties
        public string Name { get; set; }
        public bool IgnoreTimeShifting { get; private set; }

        public DelayedTask(ILogger<DelayedTask> logger, LocalTimeWatcher localTimeWatcher,Func<TimeSpan> period, Func<CancellationToken, Task> doJob, string name, bool ignoreTimeShifting = true, bool enableLogging = true)
        {
            _logger = logger;
            _localTimeWatcher = localTimeWatcher;
            _cancellationTokenSource = new CancellationTokenSource();

            _period = period ?? throw new ArgumentNullException(nameof(period));
            _doJob = doJob ?? throw new ArgumentNullException(nameof(doJob));
            Name = name;
            IgnoreTimeShifting = ignoreTimeShifting;
            _enableLogging = enableLogging;
        }

        /// <summary>False: the task's schedule and starts are not logged.</summary>
        private readonly bool _enableLogging;



        public void StartNow()
        {
            StartAfter(TimeSpan.Zero);
        }

        public void StartAsScheduled()
        {
            StartAfter(_period());
        }

        public void StartAfter(TimeSpan delay)
        {
            // Only one loop runs at a time. A start while running is ignored, which is why
            // rescheduling has to stop and await first.
            if (_running)
                return;

            _running = true;


            _runningTask = Task.Run(async () =>
            {
                try
                {
                    while ((delay != Timeout.InfiniteTimeSpan) && (!_cancellationTokenSource.IsCancellationRequested))
                    {

                        if (_enableLogging) _logger.LogInformation("DelayedTask '{Name}' will be triggered at: {ScheduledAt}", Name, DateTimeOffset.Now + delay);

                        try
                        {
                            // The handler is attached only during the wait, so a clock change
                            // while the job runs does not cancel the job.
                            if (!IgnoreTimeShifting)
                                _localTimeWatcher.TimeChanged += LocalTimeWatcher_TimeChanged;
                            await LongWait(delay, _cancellationTokenSource.Token);
                        }
                        finally
                        {
                            if (!IgnoreTimeShifting)
                                _localTimeWatcher.TimeChanged -= LocalTimeWatcher_TimeChanged;
                        }

                        // LongWait swallows the cancellation exception, so cancellation has to be
                        // detected here instead.
                        if (_cancellationTokenSource.IsCancellationRequested)
                            break;

                        if (_enableLogging) _logger.LogInformation("DelayedTask '{Name}' starting job", Name);

                        await SafeJob();

                        // SafeJob has already logged any failure, so the loop carries on with the
                        // next delay.
                        delay = _period();
                    }
                }
                catch(Exception e)
                {
                    LoggerNet.Log.Exception(e);
                }
                finally
                {
                    // This runs on every exit, so Stop and the time-change handler can restart the
                    // task once they have awaited the loop.
                    var oldTokenSource = _cancellationTokenSource;
                    _cancellationTokenSource = new CancellationTokenSource();
                    oldTokenSource.Dispose();
                    _running = false;
                }
            });
        }

        private async void LocalTimeWatcher_TimeChanged(object? sender, TimeSpan e)
        {
            _logger.LogInformation("DelayedTask '{Name}' got TimeChanged event", Name);
            try
            {
                // The handler cancels, waits for the loop's finally block to clear _running, and
                // only then restarts. A restart issued before the await would be dropped by the
                // running check.
                _cancellationTokenSource.Cancel();
                if (_runningTask != null)
                    await _runningTask;
                StartAsScheduled();
            }
            catch (Exception ex)
            {
                LoggerNet.Log.Exception(ex);
            }
        }

        public async Task Stop()
        {
            try
            {
                // Stop does nothing when idle, and exceptions while awaiting the loop are
                // swallowed.
                if (!_running)
                    return;
                _cancellationTokenSource.Cancel();
                if (_runningTask != null)
                    await _runningTask;
            }
            catch
            {
            }
        }

        static async Task LongWait(TimeSpan ts, CancellationToken token)
        {
            try
            {
                // A zero or negative delay returns at once, so an overdue start runs the job
                // immediately.
                if (ts <= TimeSpan.Zero)
                    return;
                // Wait for no more than MaxTimeSpan at a time
                while (ts > MaxTimeSpan)
                {
                    await Task.Delay(MaxTimeSpan, token);
                    ts -= MaxTimeSpan;
                }
                await Task.Delay(ts, token);
            }
            catch { }
        }

        async Task SafeJob()
        {
            try
            {
                await _doJob(_cancellationTokenSource.Token);
            }
            catch (Exception e)
            {
                LoggerNet.Log.Exception(e);
            }
        }
    }
}
