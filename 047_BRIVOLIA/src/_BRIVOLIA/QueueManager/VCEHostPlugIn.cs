/*
 * Hosts the queue service. Start checks the configuration manager and launches one dedicated
 * thread, which loads queues and starts polling and call tracking. The thread then loops: it runs
 * scheduler work, prints statistics on a timer, and sleeps until new work, a due task or exit
 * arrives. Queue configuration changes reach On_DN_Event through per-queue monitors and through
 * the configuration manager's unprocessed-update event. A phone system error clears every queue,
 * and the next pass reloads them because UpdateQueues only loads when none exist. Stop signals the
 * thread through mExit and waits for it before disconnecting.
 */
using System.Text;
using _BRIVOLIA.QueueManager.Misc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;
using ExtensionUtils;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Exceptions;

namespace _BRIVOLIA.QueueManager;

public class VCEHostPlugIn : IHostedService
{
    private readonly Thread _thread;
    private readonly EventWaitHandle mExit;
    private readonly ILogger<VCEHostPlugIn> logger;
    private readonly IOmCallsManager omCallsManager;
    private readonly IPhoneSystem phoneSystem;
    private readonly ApplicationConfiguration appConfig;
    private readonly IScheduler scheduler;
    private readonly IQCfgMgr cfgMgr;
    private readonly IDbWriter dbWriter;
    private readonly IGlobals globals;
    private readonly IPollProcessor pollProcessor;
    private int stopped = 0;

    public Func<string> GetThreads { get; set; }

    /// <summary>
    /// Ctr of plugin
    /// </summary>
    public VCEHostPlugIn(ILogger<VCEHostPlugIn> logger, IOmCallsManager omCallsManager, IPhoneSystem phoneSystem,
        ApplicationConfiguration appConfig, IScheduler scheduler, IQCfgMgr cfgMgr,
        IDbWriter dbWriter, IGlobals globals, IPollProcessor pollProcessor)
    {
        this.logger = logger;
        this.omCallsManager = omCallsManager;
        this.phoneSystem = phoneSystem;
        this.appConfig = appConfig;
        this.scheduler = scheduler;
        this.cfgMgr = cfgMgr;
        this.dbWriter = dbWriter;
        this.globals = globals;
        this.pollProcessor = pollProcessor;

        _thread = new Thread(ThreadFunc);
        mExit = new EventWaitHandle(false, EventResetMode.ManualReset);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Throwing here fails host startup, so the processing thread is never started.
        if (!cfgMgr.Initialize())
        {
            LogMessages.FailedToInit(logger);
            throw new Exception("Failed to start because of QCfgMgr init");
        }

        // Start the main thread
        _thread.Start();
        return Task.CompletedTask;
    }

    private void QCfgMgr_OnDnUpdateNotProcessed(OMNotificationRecord record)
    {
        // Only queue objects are forwarded; other configuration records are ignored.
        if (record.ConfObject is Queue queue)
        {
            On_DN_Event(record.Action, queue.ID);
        }
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // The first call sets the flag to 1, and later or concurrent calls see 1 and return at
        // once, so shutdown runs only once.
        if (Interlocked.Exchange(ref stopped, 1) != 0)
        {
            return Task.CompletedTask;
        }

        logger.LogTrace("Stopping Queue Manager service...");
        // Unhooked first, so later unprocessed notifications no longer reach On_DN_Event.
        cfgMgr.OnDnUpdateNotProcessed -= QCfgMgr_OnDnUpdateNotProcessed;
        cfgMgr.Stop();
        // Stop all queues to ensure the final action is taken for each
        try
        {
            LogMessages.PluginStop(logger);
            // A failure to stop one queue is logged, and the remaining queues are still stopped.
            foreach (var item in globals.GetAllQueues())
            {
                try
                {
                    item.Stop();
                }
                catch (Exception e)
                {
                    LogMessages.Exception(logger, "Plugin:Stop", e);
                }
            }
        }
        catch
        {
        }

        // Shutdown the main thread
        logger.LogTrace("Stopping main processing thread");
        if (_thread.IsAlive)
        {
            mExit.Set();
            // Waits at most 10 seconds; shutdown goes on even if the thread has not ended.
            _thread.Join(10000);
        }

        if (GetThreads != null)
            {
            logger.LogTrace("{Threads}", GetThreads.Invoke());
        }

        try
        {
            logger.LogTrace("Disconnecting Object Model");
            appConfig?.Disconnect();
            logger.LogTrace("Object Model disconnected");
        }
        catch (Exception e)
        {
            LogMessages.Exception(logger, "VCEHostPlugin.Stop()", e);
        }

        logger.LogTrace("Queue Manager Service stopped");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Seconds between reports, taken from the QM_PRINTSTATS parameter; a missing or non-numeric
    /// value gives 30. It is read once when the thread starts, so a change takes effect only after
    /// a restart.
    /// </summary>
    private int PrintReportDelay => int.TryParse(phoneSystem.GetParameterValue("QM_PRINTSTATS"), out int delay) ? delay : 30;

    private void ThreadFunc()
    {
        cfgMgr.OnDnUpdateNotProcessed += QCfgMgr_OnDnUpdateNotProcessed;
        // First load happens before polling starts and before the subscription, so queues already
        // exist when events begin.
        UpdateQueues();
        LogMessages.ThreadStarts(logger, "Main processing");
        pollProcessor.Start();
        omCallsManager.Init();
        cfgMgr.Subscribe();
        Waiter waiter = new(mExit);
        var last_report = DateTime.UtcNow;
        int print_report_delay = PrintReportDelay;
        while (!mExit.WaitOne(0))
        {
            try
            {
                // Loads queues only while none exist, which is the case after a failed first load
                // or after Cleanup.
                UpdateQueues();

                scheduler.ProcessTasks(mExit);

                // Example: with a 30 s delay, a report prints on the first pass more than 30 s
                // after the last one. A long wait can push it later, because the check runs once
                // per pass.
                if ((DateTime.UtcNow - last_report).TotalSeconds > print_report_delay)
                {
                    last_report = DateTime.UtcNow;
                    PrintReport();
                }

                // Add waiters for imm tasks, for scheduled tasks, and set TO = 10 sec
                waiter.WaitTime = 10000;
                // The 10 s cap is shortened to the next scheduled fire time, and the scheduler's
                // events are added so that new work ends the wait early.
                scheduler.SetWaiter(waiter);

                // Wait
                waiter.Wait();
            }
            catch (PhoneSystemException e)
            {
                LogMessages.Exception(logger, "MainThread - OM", e);
                // Stops and drops all queues, so the next pass reloads them from configuration.
                Cleanup();
            }
            catch (Exception e)
            {
                LogMessages.Exception(logger, "MainThread", e);
            }
        }
        pollProcessor.Stop();
        LogMessages.ThreadStops(logger, "Main processing");
    }
    private void Cleanup()
    {
        try
        {
            LogMessages.FailedToConnectOM(logger, "Stopping all queues");
            foreach (var item in globals.GetAllQueues())
            {
                // Errors are ignored per queue, so every queue still gets a stop call.
                try
                {
                    item.Stop();
                }
                catch (Exception)
                {
                }
            }
            globals.Cleanup();
        }
        catch (Exception)
        {
            return;
        }
    }
    private void UpdateQueues()
    {
        try
        {
            if (globals.GetQueueCount() == 0)
            {
                var queues = cfgMgr.GetQCfgs();
                foreach (var queue in queues)
                {
                    cfgMgr.MonitorDNCfg(queue.ID, On_DN_Event);
                    // Each queue gets a change monitor and is then created and initialized.
                    globals.CreateQueue(queue).Initialize();
                }
            }
        }
        catch (Exception e)
        {
            LogMessages.Exception(logger, "UpdateQueues", e);
        }
    }
    private void PrintReport()
    {
        try
        {
            // Print the current report on queues and agents
            StringBuilder sb = new(8192);
            sb.AppendLine("Current state report:");
            sb.AppendLine("== Queues:");
            foreach (var item in globals.GetAllQueues())
            {
                item.PrintReport(sb);
            }
            sb.AppendLine("== Agents:");
            foreach (var item in globals.GetAllAgents())
            {
                item.PrintReport(sb);
            }
            LogMessages.Statistics(logger, sb);
        }
        catch (Exception e)
        {
            LogMessages.Exception(logger, "PrintReport", e);
        }
        // Called outside the try block, so its exceptions reach the main loop's handler.
        omCallsManager.PrintReport();
    }
    private void On_DN_Event(Record_Action act, int iddn)
    {
        // Deletes need only the ID and are handled before the configuration lookup.
        if (act == Record_Action.Delete)
        {
            CallsQ? queue = globals.Queue(iddn);
            if (queue != null)
            {
                queue.Stop();
                globals.RemoveQueue(iddn);
                cfgMgr.RemoveMonitorDNCfg(iddn);
                logger.LogTrace("Deleting queue: Queue {Value} has been removed", queue);
            }
            else
                logger.LogTrace("Deleting queue: can not find Queue {Value}", iddn);
            return;
        }

        // Ignores IDs that do not resolve to a queue.
        if (phoneSystem.GetByID<DN>(iddn) is not Queue queue_cfg)
        {
            return;
        }

        if (act == Record_Action.Insert || act == Record_Action.Update)
        {
            var q = globals.Queue(iddn);
            if (q == null)
            {
                q = globals.CreateQueue(queue_cfg);
                // If creation fails, no monitor is added and this update is dropped.
                if (q == null)
                {
                    return;
                }
                cfgMgr.MonitorDNCfg(iddn, On_DN_Event);
                q.Initialize();
            }
            // Also runs for a queue created just above, so it gets the configuration carried by
            // this event.
            q.UpdateConfig(queue_cfg);
        }
    }
}
