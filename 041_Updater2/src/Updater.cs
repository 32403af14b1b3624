/*
 * Runs one update pass on Windows: DoWork stops the product's services, waits for any RestoreCmd
 * process to exit, and kills service processes that outlive their stop. It then builds and runs
 * the update tasks through UpdateManager. If every task succeeded, it commits all transactional
 * tasks, otherwise it rolls them all back, database tasks first in both cases. Afterwards it
 * writes a key-value result file, disables Teredo through netsh, and restarts the services with
 * the configuration service first. WMI queries map a service name to its executable and that
 * executable to a running process. Any exception that escapes DoWork is logged and recorded in the
 * result file as Unknown.
 */
using _BRIVOLIA.ServiceManager;
using _BRIVOLIA.Tasks;
using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Management;
using System.Runtime.Versioning;
using System.Text;
using ExtensionUtils;
using Updater2Db;

namespace Updater2;

/// <summary>
/// The service and process lookups go through the WMI classes Win32_Service and Win32_Process, so
/// the class is Windows only.
/// </summary>
[SupportedOSPlatform("windows")]
internal class Updater
{
    private IServiceManager _serviceManager;
    /// <summary>
    /// _appConfig and _db are only passed to RunConfigAdjuster, after the configuration service has
    /// been started.
    /// </summary>
    private ApplicationConfiguration _appConfig;
    /// <summary>
    /// Handed to UpdateManager and not used directly here.
    /// </summary>
    private IDbUpdate _dbUpdate;
    /// <summary>
    /// Used only to create the UpdateManager's typed logger.
    /// </summary>
    private ILoggerFactory _loggerFactory;
    private IDbOperationAsync _db;
    private ILogger<Updater> _logger;

    public Updater(
        IServiceManager serviceManager, ApplicationConfiguration appConfig,
        IDbUpdate dbUpdate, ILoggerFactory loggerFactory, IDbOperationAsync db, ILogger<Updater> logger)
    {
        _serviceManager = serviceManager;
        _appConfig = appConfig;
        _dbUpdate = dbUpdate;
        _loggerFactory = loggerFactory;
        _db = db;
        _logger = logger;
    }

    /// <summary>
    /// Prefixes backslashes and single quotes with a backslash so the value stays inside a quoted
    /// WQL string; for example a\b becomes a\\b and it's becomes it\'s. Backslashes are escaped
    /// first because otherwise the backslash added before a quote would be doubled again.
    /// </summary>
    private static string EscapeWql(string value)
    {
        return value.Replace("\\", "\\\\").Replace("'", "\\'");
    }

    /// <summary>
    /// Returns the full executable path of the first service whose Name matches, or null when WMI
    /// finds no such service.
    /// </summary>
    private static string? GetPathToService(string name)
    {
        using var managementObjectSearcher =
            new ManagementObjectSearcher("SELECT PathName FROM Win32_Service where Name='" + EscapeWql(name) + "'");
        using var managementObjects = managementObjectSearcher.Get();
        foreach (ManagementBaseObject managementBaseObject in managementObjects)
        {
            var pathName = managementBaseObject["PathName"] as string;
            // A quoted PathName such as "C:\Dir Name\svc.exe" -k is split on quotes with empty
            // entries dropped, so the first piece is the path without its arguments.
            if (pathName[0] == '"')
            {
                return Path.GetFullPath(pathName.Split('"', StringSplitOptions.RemoveEmptyEntries)[0]);
            }

            // In an unquoted PathName such as C:\a.exe -x, ".exe" is found at index 4 and
            // Substring(0, 8) keeps C:\a.exe. The search is ordinal and ignores case.
            var exeIndex = pathName.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            return Path.GetFullPath(pathName.Substring(0, exeIndex + 4));
        }

        return null;
    }

    /// <summary>
    /// WQL narrows the candidates to processes with the same file name, then the full
    /// ExecutablePath must match case-insensitively, so a same-named executable in another folder
    /// is skipped. Returns the first match or null.
    /// </summary>
    private static Process? GetProcessByPath(string path)
    {
        using ManagementObjectSearcher managementObjectSearcher =
            new("SELECT ProcessId, ExecutablePath FROM Win32_Process where Name='" + EscapeWql(Path.GetFileName(path)) + "'");
        using var managementObjects = managementObjectSearcher.Get();
        foreach (ManagementBaseObject managementBaseObject in managementObjects)
        {
            // A null ExecutablePath makes Equals return false, so such processes are skipped.
            if (!path.Equals(managementBaseObject["ExecutablePath"] as string, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            return Process.GetProcessById(Convert.ToInt32(managementBaseObject["ProcessId"]));
        }

        return null;
    }

    /// <summary>
    /// Writes STATE, DATE and PROCESS lines, plus MESSAGE and EXCEPTION (the exception's full
    /// ToString) when they are given. Each call replaces the whole updater.result file, so the last
    /// call in a run wins.
    /// </summary>
    private static void DumpResult(ErrorCodes code, string? message = null, Exception? exc = null)
    {
        var sb = new StringBuilder();
        sb.AppendLine("STATE:" + code.ToString());
        // The colons are escaped so they are written literally instead of as the culture's time
        // separator.
        sb.AppendLine("DATE:" + DateTime.Now.ToString("yyyy-MM-dd HH\\:mm\\:ss"));
        sb.AppendLine("PROCESS:updater2.exe");
        if (message != null)
        {
            sb.AppendLine("MESSAGE:" + message);
        }
        if (exc != null)
        {
            sb.AppendLine("EXCEPTION:" + exc);
        }
        var resultFile = Path.Combine(PathUtils.GetAppDataLogPath(), "updater.result");
        File.WriteAllText(resultFile, sb.ToString());
    }

    /// <summary>
    /// _globalBinPath becomes both the service manager's bin folder and the UpdateManager's
    /// GlobalBinFolder. syncLock is released only just before the services restart, not on the
    /// early-return or exception paths.
    /// </summary>
    public void DoWork(string _globalBinPath, InterProcessSync syncLock)
    {
        _serviceManager.SetLogger(delegate (string x)
        {
            _logger.LogInformation("{Message}", x);
        });
        _serviceManager.BinFolder = _globalBinPath;
        try
        {
            _logger.LogInformation("Stopping services...");
            // Auto-start services are stopped first. StopAllServices then returns the names still
            // not stopped, which are joined into one string that is empty when all stopped.
            _serviceManager.Stop(from x in ServiceManagerUtils.AllServices
                   where x.Start == ServiceStartMode.SERVICE_AUTO_START
                   select x.Name);
            var servicesNotStoppedSoFar = string.Join(", ", ServiceManagerUtils.StopAllServices(_serviceManager));
            Process[] processes;
            // Re-queries after each wait of up to 10 seconds, so the loop ends only when no
            // RestoreCmd process remains.
            for (processes = Process.GetProcessesByName("RestoreCmd"); processes.Length != 0; 
                processes = Process.GetProcessesByName("RestoreCmd"))
            {
                _logger.LogInformation("Waiting for RestoreCmd.exe exit");
                processes[0].WaitForExit(10000);
            }

            try
            {
                bool stopAgain = false;
                // stopAgain marks that a second stop attempt is needed: some service is still reported
                // running, or a service process is found below.
                if (!string.IsNullOrWhiteSpace(servicesNotStoppedSoFar))
                {
                    _logger.LogWarning("Some services were not stopped. Killing stuck processes...");
                    stopAgain = true;
                }

                // Checks the services from index 2 of AllServices on.
                for (int j = 2; j < ServiceManagerUtils.AllServices.Length; j++)
                {
                    var serviceName = ServiceManagerUtils.AllServices[j].Name;
                    var pathToService = GetPathToService(serviceName);
                    // A service with no path, or whose executable is not running, needs no action.
                    var process = string.IsNullOrEmpty(pathToService) ? null : GetProcessByPath(pathToService);
                    if (process == null)
                    {
                        continue;
                    }
                    stopAgain = true;
                    _logger.LogInformation("Waiting for process {ProcessName} exit of service {SrvName}",
                        process.ProcessName, serviceName);
                    try
                    {
                        // Waits up to 15 seconds, then kills the process. Any failure here is
                        // ignored so the other services are still checked, and the Process handle
                        // is always disposed.
                        if (!process.WaitForExit(15000))
                        {
                            _logger.LogWarning("Killing process {ProcessName} of service {SrvName}",
                                process.ProcessName, serviceName);
                            process.Kill();
                        }
                    }
                    catch
                    {
                    }
                    finally
                    {
                        process.Dispose();
                    }
                }

                if (stopAgain)
                {
                    // Second stop attempt. If any names remain, the update is abandoned before any
                    // task runs: a Services result is written, a best-effort restart is tried, and
                    // DoWork returns.
                    servicesNotStoppedSoFar = string.Join(", ", ServiceManagerUtils.StopAllServices(_serviceManager));
                    if (!string.IsNullOrWhiteSpace(servicesNotStoppedSoFar))
                    {
                        _logger.LogError("Cannot stop and kill some processes. Giving up..: {Message}",
                            servicesNotStoppedSoFar);
                        DumpResult(ErrorCodes.Services, "Cannot stop and kill some processes");
                        try
                        {
                            ServiceManagerUtils.StartAllServices(_serviceManager, false);
                        }
                        catch
                        {
                        }

                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures while checking service processes are only logged, and the update still
                // proceeds.
                _logger.LogWarning("Cannot check statuses of service processes: {Message}", ex.Message);
            }

            var appDataPath = PathUtils.GetAppDataPath();
            var path = Path.Combine(appDataPath, "Data", "Updates");
            // Updates are read from Data\Updates under the app data path, and rollback material
            // goes to Rollback beside it.
            var updateManager = new UpdateManager(_loggerFactory.CreateLogger<UpdateManager>(), _dbUpdate, _serviceManager)
            {
                GlobalBinFolder = _globalBinPath,
                GlobalDataFolder = appDataPath,
                UpdatesFolder = path,
                RollbackFolder = Path.Combine(appDataPath, "Rollback")
            };
            try
            {
                updateManager.BuildTasks();
                // Handlers are attached before Start so that every state change and error is
                // logged. States other than Progress, Finished and Cancelled are not logged.
                foreach (I3cxTask i3cxTask in updateManager.Tasks)
                {
                    i3cxTask.StateChanged += delegate (object x, EventArgs y)
                    {
                        var task = (I3cxTask)x;
                        switch (task.State)
                        {
                            case TaskState.Progress:
                                _logger.LogInformation("Starting task '{Name}'", task.Name);
                                break;
                            case TaskState.Finished:
                                _logger.LogInformation("Finished task '{Name}'", task.Name);
                                break;
                            case TaskState.Cancelled:
                                _logger.LogInformation("Cancelled task '{Name}'", task.Name);
                                break;
                        }
                    };
                    i3cxTask.Error += delegate (object x, Exception y)
                    {
                        _logger.LogError(y, "ERROR");
                    };
                }

                updateManager.Start();
                updateManager.WaitForFinish();
                // Tasks that are not ITransactional count as successful; with an empty task list
                // All returns true and the update counts as a success.
                var allSucceeded = updateManager.Tasks.All(delegate (I3cxTask x)
                {
                    return x is not ITransactional transactional || transactional.IsSuccess;
                });
                if (allSucceeded)
                {
                    _logger.LogInformation("Overall result of update is success. Starting to commit...");
                }
                else
                {
                    _logger.LogError("Overall result of update is fail. Failed task(s):");
                    foreach (var item in updateManager.Tasks.Where(delegate (I3cxTask x)
                    {
                        return x is ITransactional;
                    }))
                    {
                        if (!((ITransactional)item).IsSuccess)
                        {
                            _logger.LogError("Failed: {Description}", item.Description);
                        }
                    }

                    _logger.LogError("Starting to rollback...");
                }

                // Database tasks are committed or rolled back before all other tasks. Each IDbTask
                // must also be ITransactional, because the cast otherwise throws and ends in the
                // outer catch.
                foreach (var dbTask in updateManager.Tasks.Where(delegate (I3cxTask x)
                {
                    return x is IDbTask;
                }))
                {
                    if (allSucceeded)
                    {
                        ((ITransactional)dbTask).Commit();
                    }
                    else
                    {
                        ((ITransactional)dbTask).Rollback();
                    }
                }

                foreach (var otherTask in updateManager.Tasks.Where(delegate (I3cxTask x)
                {
                    return x is not IDbTask;
                }))
                {
                    // Non-database tasks without ITransactional are skipped.
                    if (otherTask is not ITransactional transactional)
                    {
                        continue;
                    }
                    if (allSucceeded)
                    {
                        transactional.Commit();
                    }
                    else
                    {
                        transactional.Rollback();
                    }
                }

                try
                {
                    _logger.LogInformation("Done. Deleting rollback folder");
                    // The rollback folder is deleted whether the tasks were committed or rolled
                    // back; a failure to delete it is only logged.
                    if (Directory.Exists(updateManager.RollbackFolder))
                    {
                        Directory.Delete(updateManager.RollbackFolder, true);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("Error delete rollback: {Message}", ex.Message);
                }
                // The result is written before Teredo and the service restart. A later exception
                // reaches the outer catch, which overwrites the file with Unknown.
                if (allSucceeded)
                {
                    DumpResult(ErrorCodes.Success);
                }
                else
                {
                    DumpResult(ErrorCodes.Failed, "Overall result of update is fail. Check 'updater2.log' for more details.");
                }

                try
                {
                    _logger.LogInformation("Disabling teredo...");
                    var exitCode = 0;
                    // A nonzero exit code is only logged with netsh's output, and the update
                    // result is unchanged.
                    var txt = StartExternalTool("netsh", "interface teredo set state disabled", ref exitCode);
                    if (exitCode == 0)
                    {
                        _logger.LogInformation("teredo has been successfully disabled");
                    }
                    else
                    {
                        _logger.LogWarning("netsh fails to disable teredo and returns existcode={ExitCode}, output: {Output}",
                            exitCode, txt);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("Failed disable teredo: {Message}", ex.Message);
                }

                _logger.LogInformation("Updating services... {Services}", ServiceManagerUtils.UpdateServices(_serviceManager));
                _logger.LogInformation("Starting services...");
                // Released before any service is started.
                syncLock.Release();
                // The configuration service starts alone. RunConfigAdjuster then runs to
                // completion (Wait blocks, and its exceptions arrive wrapped in
                // AggregateException) before the remaining services start.
                _serviceManager.Start([ServiceInfo.CfgService.Name]);
                RunConfigAdjuster.Run(_appConfig, _db, updateManager.Log).Wait();
                servicesNotStoppedSoFar = string.Join(", ", ServiceManagerUtils.StartAllServices(_serviceManager, true));
                _logger.LogInformation("Started services: {Services}", servicesNotStoppedSoFar);
            }
            finally
            {
                // Disposal also runs when a task step throws, before the outer catch records the
                // failure.
                updateManager?.Dispose();
            }
        }
        catch (Exception ex)
        {
            // Only the exception message is logged; the full exception goes to the result file.
            _logger.LogError("DoWork failure: {Message}", ex.Message);
            DumpResult(ErrorCodes.Unknown, null, ex);
        }
    }

    /// <summary>
    /// Runs a console tool without a window and returns its standard output as ASCII, passing the
    /// exit code back through exitCode. If the tool cannot be started, Process.Start throws to the
    /// caller.
    /// </summary>
    private static string StartExternalTool(string cmd, string args, ref int exitCode)
    {
        using (Process process = new Process())
        {
            ProcessStartInfo startInfo = process.StartInfo;
            startInfo.UseShellExecute = false;
            startInfo.FileName = cmd;
            if (args != null)
            {
                process.StartInfo.Arguments = args;
            }
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.StandardOutputEncoding = Encoding.ASCII;
            process.StartInfo.CreateNoWindow = true;
            process.Start();
            // Output is read to the end before WaitForExit, so a child process that fills the pipe
            // buffer cannot block both sides.
            string result = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            exitCode = process.ExitCode;
            return result;
        }
    }
}

/// <summary>
/// The names are written through ToString into the STATE line of the result file, so renaming a
/// member changes the file's content.
/// </summary>
internal enum ErrorCodes
{
    Success,
    FilesAndFolders,
    GettingInfo,
    Services,
    Failed,
    Unknown
}
