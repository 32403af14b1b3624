/*
 * Gives administrators control of the server's services. It lists them with live process metrics;
 * starts, stops, enables, disables and restarts them; runs a manual garbage collection; and
 * reboots the OS. Each service action is audited synchronously, then handed to ProcessService or
 * ServiceManagerUtils on a background task. The 204 reply therefore goes out before that work
 * runs, and exceptions from it are caught and logged. Only the OS reboot waits for its command
 * and can answer with a problem response.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using XAPI.Models;
using _BRIVOLIA.AuditLog;
using _BRIVOLIA.ServiceManager;
using XAPI.Services;
using XAPI.Services.SystemInformation;
using XAPI.Models.Services;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "X.Admin")]
    public sealed class ServicesController : ODataController
    {
        private readonly ProcessService _procService;
        private readonly IProcessInformationService _processInformationService;
        private readonly ILogger<ServicesController> _logger;

        public ServicesController(ProcessService procService, IProcessInformationService processInformationService, ILogger<ServicesController> logger)
        {
            _procService = procService;
            _processInformationService = processInformationService;
            _logger = logger;
        }

        /// <summary>
        /// Start and stop are offered unless either ServiceManagerUtils check flags the service.
        /// Restart is always offered.
        /// </summary>
        private static bool StartStopEnabled(string serviceName)
        {
            return !ServiceManagerUtils.IsManagementConsoleRequiresService(serviceName) && !ServiceManagerUtils.IsNginxService(serviceName);
        }

        [EnableQuery]
        public IActionResult Get()
        {
            // Samples are keyed by process name and matched to services by service name.
            // ToDictionary throws if two samples share a process name.
            var sampleData = _processInformationService.GetProcessInformationSample().ToDictionary(x => x.ProcessName.ToString());
            return Ok(_procService.Services.Select(x =>
            {
                var result = new XServiceInfo
                {
                    Name = x.ServiceName,
                    DisplayName = x.DisplayName,
                    Status = x.Status,
                    StartStopEnabled = StartStopEnabled(x.ServiceName),
                    RestartEnabled = true
                };
                // A service with no matching sample keeps the default values for memory, CPU,
                // thread and handle counts.
                if (sampleData.TryGetValue(x.ServiceName, out var didata))
                {
                    result.MemoryUsed = didata.MemoryUsage;
                    result.CpuUsage = didata.CpuUsage;
                    result.ThreadCount = didata.ThreadCount;
                    result.HandleCount = didata.HandleCount;
                }
                return result;
            }).ToList());
        }

        [HttpPost]
        public IActionResult GarbageCollect([Required][FromODataBody] XGarbageCollect options)
        {
            // The four client values go straight to GC.Collect, which throws for a negative
            // generation.
            GC.Collect(options.Generation, options.Mode, options.Blocking, options.Compacting);
            return NoContent();
        }

        [HttpPost]
        public IActionResult Start([Required][FromODataBody] XServiceManageOptions options, [FromServices] IRequestAudit auditor)
        {
            // The audit entry joins the names with commas and is written before the task starts.
            // It is therefore recorded even if the background call later fails.
            auditor.AuditAction(AuditActionType.StartService, AuditGenericType.WindowsServices, string.Join(",", options.ServiceNames));
            // The reply does not wait for this task, so it never reflects whether the services
            // actually started.
            Task.Run(() =>
            {
                try
                {
                    _procService.StartServices(options.ServiceNames);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Starting services failed: {Services}", string.Join(",", options.ServiceNames));
                }
            });
            return NoContent();
        }

        [HttpPost]
        public IActionResult Stop([Required][FromODataBody] XServiceManageOptions options, [FromServices] IRequestAudit auditor)
        {
            auditor.AuditAction(AuditActionType.StopService, AuditGenericType.WindowsServices, string.Join(",", options.ServiceNames));
            Task.Run(() =>
            {
                try
                {
                    _procService.StopServices(options.ServiceNames);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Stopping services failed: {Services}", string.Join(",", options.ServiceNames));
                }
            });
            return NoContent();
        }

        [HttpPost]
        public IActionResult Enable([Required][FromODataBody] XServiceManageOptions options, [FromServices] IRequestAudit auditor)
        {
            auditor.AuditAction(AuditActionType.EnableService, AuditGenericType.WindowsServices, string.Join(",", options.ServiceNames));
            Task.Run(() =>
            {
                try
                {
                    _procService.EnableServices(options.ServiceNames);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Enabling services failed: {Services}", string.Join(",", options.ServiceNames));
                }
            });
            return NoContent();
        }

        [HttpPost]
        public IActionResult Disable([Required][FromODataBody] XServiceManageOptions options, [FromServices] IRequestAudit auditor)
        {
            auditor.AuditAction(AuditActionType.DisableService, AuditGenericType.WindowsServices, string.Join(",", options.ServiceNames));
            Task.Run(() =>
            {
                try
                {
                    _procService.DisableServices(options.ServiceNames);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Disabling services failed: {Services}", string.Join(",", options.ServiceNames));
                }
            });
            return NoContent();
        }

        [HttpPost]
        public IActionResult Restart([Required][FromODataBody] XServiceManageOptions options, [FromServices] IRequestAudit auditor)
        {
            auditor.AuditAction(AuditActionType.RestartService, AuditGenericType.WindowsServices, string.Join(", ", options.ServiceNames));
            RestartServices(options.ServiceNames);
            return NoContent();
        }

        /// <summary>
        /// Runs in the background. On Linux, ProcessService restarts the services. On other
        /// platforms, this assembly's directory is passed to
        /// ServiceManagerUtils.RestartWindowsServices, and nothing is restarted if that directory
        /// is null.
        /// </summary>
        private void RestartServices(string[] serviceNames)
        {
            Task.Run(() =>
            {
                try
                {
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    {
                        _procService.RestartServices(serviceNames);
                    }
                    else
                    {
                        var excecutingPath = Path.GetDirectoryName(typeof(ServicesController).GetTypeInfo().Assembly.Location);
                        if (excecutingPath is not null)
                            ServiceManagerUtils.RestartWindowsServices(excecutingPath, serviceNames);
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Restarting services failed: {Services}", string.Join(", ", serviceNames));
                }
            });
        }

        [HttpPost]
        public IActionResult RestartAll([FromServices] IRequestAudit auditor)
        {
            // No names are given, so an asterisk is recorded as the target.
            auditor.AuditAction(AuditActionType.RestartService, AuditGenericType.WindowsServices, "*");
            Task.Run(() =>
            {
                try
                {
                    _procService.RestartAll();
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Restarting all services failed");
                }
            });
            return NoContent();
        }

        [HttpPost]
        public async Task<IActionResult> RestartOperatingSystem([FromServices] IRequestAudit auditor, [FromServices]ILogger<ServicesController> logger)
        {
            // The audit is written before the attempt, whether or not the reboot command starts.
            auditor.AuditAction(AuditActionType.RestartService, AuditGenericType.OperatingSystem, null);
            try
            {
                var startInfo = RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
                    ? new ProcessStartInfo("/usr/bin/sudo", "shutdown -r now")
                    : new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "shutdown.exe"), "/r");

                // Redirection requires UseShellExecute to be false. The redirected output and
                // error text are logged below.
                startInfo.RedirectStandardError = true;
                startInfo.RedirectStandardOutput = true;
                startInfo.UseShellExecute = false;

                // A null from Process.Start is turned into an exception, so it reaches the catch
                // and yields a problem response.
                using (var process = Process.Start(startInfo) ?? throw new Exception($"No process for {startInfo.FileName}"))
                {
                    // Both streams are read concurrently to the end before WaitForExit. This way a
                    // full pipe buffer cannot leave the command blocked while this method waits.
                    var readErrorTask = process.StandardError.ReadToEndAsync();
                    var readOutputTask = process.StandardOutput.ReadToEndAsync();
                    await Task.WhenAll(readErrorTask, readOutputTask);

                    if (!string.IsNullOrEmpty(readErrorTask.Result)) logger.LogInformation("Error stream: {Result}", readErrorTask.Result);
                    if (!string.IsNullOrEmpty(readOutputTask.Result)) logger.LogInformation("Output stream: {Result}", readOutputTask.Result);

                    process.WaitForExit();
                    // A non-zero exit code is only logged; the response is still 204.
                    if (process.ExitCode != 0)
                    {
                        logger.LogWarning("Process finished with exit code {ExitCode}", process.ExitCode);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception while starting or reading the command is logged, and its message
                // is returned as a problem response.
                logger.LogWarning("Operating System restart failed. Error:{Message}", e.Message);
                return Problem(e.Message);
            }
            return NoContent();
        }
    }
}
