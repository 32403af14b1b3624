/*
 * Runs the voicemail box monitor for as long as the host runs. A monitor is built from the
 * injected factory, and its RunIteration is awaited over and over until the stopping token is
 * cancelled. The monitor is disposed when the loop ends. Cancellation ends the loop without
 * logging, other failures are logged, and in every case the mail component's stop source is
 * cancelled before the method returns.
 */
using BitMiracle.LibTiff.Classic;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using System.Threading;

namespace _torreLin.VoicemailBoxes
{
    /// <summary>
    /// Background service that runs the voicemail boxes monitor loop.
    /// </summary>
    internal class BoxesMonitorService : BackgroundService
    {
        /// <summary>
        /// This is a factory rather than an instance, so the monitor is created and disposed inside
        /// ExecuteAsync.
        /// </summary>
        private readonly Func<IBoxesMonitor> boxesMonitor;

        private readonly ILogger<BoxesMonitorService> _logger;

        public BoxesMonitorService(Func<IBoxesMonitor> boxesMonitor, ILogger<BoxesMonitorService> logger)
        {
            this.boxesMonitor = boxesMonitor;
            _logger = logger;
        }

        /// <summary>
        /// BackgroundService override.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                using (IBoxesMonitor bMonitor = boxesMonitor())
                {
                    try
                    {
                        _logger.LogInformation("--VMMonitor: starting main loop");

                        var iteration = 0;
                        while (!stoppingToken.IsCancellationRequested)
                        {
                            // A heartbeat is logged on every eighth pass, at iterations 7, 15, 23
                            // and so on.
                            if (iteration % 8 == 7) _logger.LogInformation("VMMonitor: alive (iter={Value})", iteration);
                            await bMonitor.RunIteration(stoppingToken);
                            iteration++;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                        _logger.LogInformation("--VMMonitor: Worker thread inner exception");
                        LoggerNet.Log.Exception(ex);
                    }
                    finally
                    {
                        // This runs whether the loop ended by cancellation or by an error, so mail
                        // sending is told to stop in both cases.
                        _BRIVOLIA.Mail.SmtpMail.StopSource.Cancel();
                        _logger.LogInformation("VMMonitor: Exit thread");
                    }
                }
            }
            catch (Exception ex)
            {
                // The outer handler catches failures from the factory call or from disposing the
                // monitor, which the inner handlers do not cover.
                _logger.LogInformation("--VMMonitor: Worker thread outer exception");
                LoggerNet.Log.Exception(ex);
            }
        }
    }
}
