/*
 * Runs one firewall connectivity check at a time in the background and exposes its progress
 * through a single shared XFirewallState object. Start creates a new FirewallChecker and token
 * source, clears the stored result parameter and chains OnFinish onto the test task. Stop cancels
 * the run, and State copies the checker's log into the state and renders it as nested HTML. The
 * sync lock guards task, checker and state, which API calls and the finishing continuation use
 * from different threads.
 */
using XAPI.Services.FirewallChecker;
using ExtensionUtils;
using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using XAPI.Models;

namespace XAPI.Services
{
    public sealed class FirewallService : IFirewallService, IDisposable
    {
        private readonly object sync;
        private Task task;
        private CancellationTokenSource tokensrc;

        private readonly ILogger<FirewallService> _logger;
        private readonly _BRIVOLIA.ServiceManager.IServiceManager _serviceManager;
        private readonly IPhoneSystem _phoneSystem;

        /// <summary>
        /// Start, Stop and State all return this same instance and change it in place, so every
        /// caller holds the same object.
        /// </summary>
        private readonly XFirewallState state;
        private FirewallChecker.FirewallChecker checker;

        public FirewallService(
            ILogger<FirewallService> logger,
            _BRIVOLIA.ServiceManager.IServiceManager serviceManager,
            IPhoneSystem phoneSystem)
        {
            sync = new object();
            // A completed placeholder task lets the first Start launch a check, and makes State
            // report not running before any check has run.
            task = Task.FromResult<object>(null);
            tokensrc = new CancellationTokenSource();

            _logger = logger;
            _serviceManager = serviceManager;
            _phoneSystem = phoneSystem;

            state = new XFirewallState();
        }

        public XFirewallState Start()
        {
            lock (sync)
            {
                // A Start call while a check is running does nothing and just returns the current
                // state.
                if (task.IsCompleted)
                {
                    state.Running = true;
                    state.Log = null;
                    state.Html = null;

                    tokensrc = new CancellationTokenSource();
                    checker = new FirewallChecker.FirewallChecker(_serviceManager, _phoneSystem);

                    // Removes the stored result before the new run, so only this run's outcome is
                    // written back by OnFinish.
                    _phoneSystem.DeleteParameter<bool>(ParameterDefinitions.FirewallCheckResult);
                    task = checker.Test(tokensrc.Token);
                    // OnFinish runs on the thread pool whether the test completes, faults or is
                    // cancelled.
                    task = task.ContinueWith(OnFinish, TaskScheduler.Default);
                }
                return state;
            }
        }

        public void OnFinish(Task task)
        {
            if (task.IsFaulted)
            {
                _logger.LogError(task.Exception, "Error on firewall finish");
            }

            TestResolution res;
            lock (sync)
            {
                // Read under the lock because Start may replace checker at the same moment.
                res = checker?.log?.resolution as TestResolution;
            }
            // Runs whose resolution is not completed leave the stored result untouched.
            if ((res?.completed ?? false))
            {
                var prevResult = _phoneSystem.GetParameterWithoutDefault<bool>(ParameterDefinitions.FirewallCheckResult);
                _phoneSystem.SetParameter(ParameterDefinitions.FirewallCheckResult, res.successful);

                // The health check runs only when the stored result turns to failure, meaning the
                // previous value was true or absent. A failure that follows a stored failure does
                // not trigger it again.
                if (!res.successful && prevResult != false)
                {
                    ConfigurationManagementModel.PhoneSystemExtension.CheckHealth(_phoneSystem, _phoneSystem.GetParameter<bool>(ParameterDefinitions.SiHasUnsupportedTrunks), !_phoneSystem.GetParameter<bool>(ParameterDefinitions.SiPhoneStatus));
                }
            }
        }

        public XFirewallState Stop()
        {
            lock (sync)
            {
                // This only flags stopping and cancels the token; the task ends when the checker
                // observes cancellation, and State clears the flag afterwards.
                if (!task.IsCompleted)
                {
                    state.Stopping = true;
                    tokensrc.Cancel();
                }
                return state;
            }
        }

        public XFirewallState State()
        {
            lock (sync)
            {
                if (checker is not null)
                {
                    // The HTML is rebuilt from the current log on every call, so it shows progress
                    // so far.
                    state.Html = Format(checker.log);
                    state.Log = checker.log;
                }

                state.Running = !task.IsCompleted;
                if (!state.Running)
                {
                    state.Stopping = false;
                }

                return state;
            }
        }

        public bool? GetLastResult()
        {
            return _phoneSystem.GetParameterWithoutDefault<bool>(ParameterDefinitions.FirewallCheckResult);
        }

        private static string Format(Log log)
        {
            var result = new System.Text.StringBuilder();
            Format(log, result);
            return result.ToString();
        }

        /// <summary>
        /// Renders each entry as its description, "... " and a coloured outcome, then its nested
        /// entries as an unbulleted list, recursing once per level.
        /// </summary>
        private static void Format(Log log, System.Text.StringBuilder result, int lvl = 0)
        {
            if (log.description is not null)
            {
                result.Append(log.description.ToString());
                result.Append("... ");

                if (log.resolution is TestResolution tres)
                {
                    Format(tres, result);
                    // The help link is added only when the resolution is completed and
                    // unsuccessful.
                    if (tres.completed && !tres.successful)
                    {
                        result.Append(" (<a href=\"http://www.brivolia.com/blog/docs/firewall-checker\" class=\"dashed_link\" target=\"_blank\">How to resolve?</a>)");
                    }
                }
            }

            if (log.nested.Count > 0)
            {
                result.Append("<ul type=\"none\">");
                foreach (var nested in log.nested)
                {
                    result.Append("<li>");
                    Format(nested, result, lvl + 1);
                    result.Append("</li>");
                }
                result.Append("</ul>");
            }
        }

        private static void Format(TestResolution res, System.Text.StringBuilder result)
        {
            // A reason text replaces the default word. Example: completed and successful with no
            // reason gives a green "done"; not completed with no reason gives a red "failed".
            string outcome = res.reason ?? (res.completed && res.successful ? "done" : "failed");
            string color = res.completed && res.successful ? "green" : "red";
            result.Append("<font color=\"" + color + "\"><b>");
            result.Append(outcome);
            result.Append("</b></font>");
        }

        public void Dispose()
        {
            tokensrc.Dispose();
        }
    }
}
