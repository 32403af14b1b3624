/*
 * Detects jumps in the local clock and reports them to TimeChanged subscribers. Adding the first
 * handler subscribes to parameter changes and, unless TIME_SHIFT_DETECTION is "0", starts a loop
 * that sleeps CheckEvery and compares the time that actually passed against the requested delay.
 * Removing the last handler unsubscribes and cancels the loop, and while subscribed, changes to
 * TIME_SHIFT_DETECTION start or cancel it. Subscription state, the handler list and the
 * cancellation source are guarded by _syncRoot, and handlers are invoked under that lock.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;
using _torreLin.ObjectModelManager;

namespace _torreLin
{
    /// <summary>
    /// check local time
    /// </summary>
    internal class LocalTimeWatcher
    {
        private readonly object _syncRoot;
        private readonly IObjectModelManager _objectModelManager;
        /// <summary>
        /// whether to use time shift detection
        /// </summary>
        private bool _running;
        /// <summary>
        /// True from the first handler added until the last one is removed; both Start and the
        /// parameter handler check it.
        /// </summary>
        private bool _subscribed;
        private CancellationTokenSource _cancel;
        private EventHandler<TimeSpan> _timeChanged;

        /// <summary>
        /// Static, so the interval and threshold apply to every instance.
        /// </summary>
        public static TimeSpan CheckEvery { get; set; } = TimeSpan.FromMinutes(1);
        public static TimeSpan TriggerIfMoreThan { get; set; } = TimeSpan.FromSeconds(10);

        private Task _watcherTask;
        private readonly ILogger<LocalTimeWatcher> logger;
        private readonly IPhoneSystem phoneSystem;

        public LocalTimeWatcher(IObjectModelManager objectModelManager, IPhoneSystem phoneSystem, ILogger<LocalTimeWatcher> logger)
        {
            _syncRoot = new object();
            _objectModelManager = objectModelManager;
            this.phoneSystem = phoneSystem;
            this.logger = logger;
            this._cancel = new CancellationTokenSource();
        }

        /// <summary>
        /// Called under _syncRoot from the add accessor. A cancellation source already used by an
        /// earlier run is replaced, so the new loop is not cancelled from the start.
        /// </summary>
        private void Start()
        {
            if (_subscribed)
            {
                return;
            }

            _subscribed = true;
            this._objectModelManager.ParameterChanged += Instance_ParameterChanged;

            if (this.phoneSystem.GetParameterValue("TIME_SHIFT_DETECTION") == "0")
            {
                return;
            }
            this._running = true;
            if (_cancel.IsCancellationRequested)
            {
                _cancel = new CancellationTokenSource();
            }
            _watcherTask = StartWatcher(_cancel.Token);
        }

        private void Instance_ParameterChanged(NotificationEventArgs args, UpdateOperation op)
        {
            // Every changed parameter reaches this handler, and the cast expects the notification
            // to carry a Parameter.
            var parameter = (Parameter)args.ConfObject;
            if (!this._subscribed || !parameter.Name.Equals("TIME_SHIFT_DETECTION"))
            {
                return;
            }

            // The local is true when detection is switched off ("0"). A running loop is cancelled
            // only in that case, and a stopped loop is restarted for any other value.
            var running = this.phoneSystem.GetParameterValue("TIME_SHIFT_DETECTION") == "0";
            lock (_syncRoot)
            {
                // Checked again under the lock because Stop may have unsubscribed after the first
                // check.
                if (!_subscribed)
                {
                    return;
                }

                if (_running)
                {
                    if (!running)
                    {
                        return;
                    }
                    _running = false;
                    _cancel.Cancel();
                    return;
                }

                if (running)
                {
                    return;
                }

                this._running = true;
                _cancel = new CancellationTokenSource();
                _watcherTask = StartWatcher(_cancel.Token);
            }
        }

        private void Stop()
        {
            if (!_subscribed)
            {
                return;
            }

            // Returns while any handler remains, so the loop keeps going until the last subscriber
            // leaves.
            if (_timeChanged != null)
            {
                return;
            }

            this._subscribed = false;
            this._objectModelManager.ParameterChanged -= Instance_ParameterChanged;
            this._running = false;
            // The loop sees _running false and the cancelled token, and exits once its current
            // delay is cut short.
            this._cancel.Cancel();
        }

        private async Task StartWatcher(CancellationToken token)
        {
            this.logger.LogInformation("Time shift detection thread is started");
            while (_running && !token.IsCancellationRequested)
            {
                // The catch below swallows both the cancellation thrown by Task.Delay and any
                // exception from a handler, so the loop continues until its condition fails.
                try
                {
                    var dt = DateTime.Now;
                    await Task.Delay(CheckEvery, token);
                    // Subtracting the requested delay leaves only the unexpected part. A
                    // one-minute wait that reads 1:15 gives +15 s, and one that reads 0:45 gives
                    // −15 s; both exceed the default 10 s threshold.
                    var TimeShift = DateTime.Now - dt - CheckEvery;
                    if (TimeShift > TriggerIfMoreThan || TimeShift < -TriggerIfMoreThan)
                    {
                        this.logger.LogWarning("Time shift is detected! Difference is: {Value}", TimeShift);
                        lock (_syncRoot)
                        {
                            // Handlers are called with a null sender while _syncRoot is held,
                            // which blocks subscription changes until they return.
                            _timeChanged?.Invoke(null, TimeShift);
                        }
                    }
                }
                catch
                {

                }
            }
            this.logger.LogInformation("Time shift detection thread is exited");
        }

        public event EventHandler<TimeSpan> TimeChanged
        {
            add
            {
                lock (_syncRoot)
                {
                    _timeChanged += value;
                    // Called on every add, but only the first subscriber's call does anything.
                    Start();
                }
            }

            remove
            {
                lock (_syncRoot)
                {
                    _timeChanged -= value;
                    Stop();
                }
            }
        }
    }
}
