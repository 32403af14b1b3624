/*
 * Linux counterpart of WindowsPhoneSystemUpdate. InstallUpdate marks the system as installing and
 * installs the phone system package of the given version (and, when asked, the pending security
 * updates) through the OS package manager, writing its output and exit code to LinuxUpdateLogPath.
 * A failed run is finalized at once; a successful one is finalized when the service starts again
 * (ServiceStartupAction): the result is mailed with the log, and the installing flag is cleared.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using ProductUpdater.Utilities;
using SOLLAVEX.Configuration;
using ExtensionUtils;

namespace ProductUpdater.Services;

/// <summary>
/// Implements both the finalizer and the security-updates contracts. The installing flag and the
/// EXIT line written to LinuxUpdateLogPath carry the result from InstallUpdate to
/// FinalizeUpdateAsync, which may run later in a new process.
/// </summary>
[SupportedOSPlatform("linux")]
public class LinuxPhoneSystemUpdate : IUpdateFinalizer, ISecurityUpdatesInstaller
{
    public const string PackageName = "phonesystem";
    /// <summary>
    /// FinalizeUpdateAsync reads the last log line that starts with this prefix, so a log holding
    /// several runs is judged by the newest one.
    /// </summary>
    private const string ExitMark = "EXIT:";

    private readonly ILogger<LinuxPhoneSystemUpdate> _logger;
    private readonly UpdateMailSender _mailSender;
    private readonly ISystemAccessor _systemAccessor;
    private readonly IPhoneSystem _phoneSystem;

    /// <summary>
    /// Starts as a completed task and is replaced only when an install fails, so awaiting it waits
    /// for the failure mail.
    /// </summary>
    public Task FinalizeUpdateTask { get; private set; } = Task.CompletedTask;

    public LinuxPhoneSystemUpdate(ILogger<LinuxPhoneSystemUpdate> logger, UpdateMailSender mailSender, ISystemAccessor systemAccessor, IPhoneSystem phoneSystem)
    {
        _logger = logger;
        _mailSender = mailSender;
        _systemAccessor = systemAccessor;
        _phoneSystem = phoneSystem;
    }

    public void InstallUpdate(string version, bool securityUpdates)
    {
        _logger.LogTrace("Linux: About to install PBX version {Value}", version);
        string log = _systemAccessor.LinuxUpdateLogPath;
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);
        // The flag is set before the package manager runs, so FinalizeUpdateAsync on the next
        // start sees the attempt even if this process never reaches the lines below.
        _systemAccessor.StartPhonesystemInstalling();
        // Because the commands are joined with &&, a failing step stops the rest and its exit code
        // is returned. Example: version "1.2.3" runs "apt-get update && apt-get install -y
        // phonesystem=1.2.3", and the upgrade runs only after the install succeeds.
        string command = $"apt-get update && apt-get install -y {PackageName}={version}";
        if (securityUpdates)
            command += " && apt-get upgrade -y";
        int exitCode = RunPackageManager(command, log);
        // The invariant culture keeps the line exactly "EXIT:0" or "EXIT:-1", so it matches the
        // comparison with ExitMark + "0".
        File.AppendAllText(log, ExitMark + exitCode.ToString(CultureInfo.InvariantCulture) + Environment.NewLine);
        // Only a failure is finalized here. A success is left for the next service start.
        if (exitCode != 0)
            FinalizeUpdateTask = FinalizeUpdateAsync();
    }

    /// <summary>
    /// Runs on the thread pool. The exit code is discarded and no EXIT line is written, so the log
    /// is not finalized by this path.
    /// </summary>
    public Task InstallSecurityUpdates() => Task.Run(() =>
    {
        string log = _systemAccessor.LinuxUpdateLogPath;
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);
        RunPackageManager("apt-get update && apt-get upgrade -y", log);
    });

    private int RunPackageManager(string command, string log)
    {
        try
        {
            // bash -c lets the && chain run. ArgumentList passes the whole command as one
            // argument, with no re-quoting.
            var psi = new ProcessStartInfo("/bin/bash") { RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add("-c");
            psi.ArgumentList.Add(command);
            using var proc = Process.Start(psi)!;
            // Both streams are read at the same time before WaitForExit, so a full pipe on either
            // one cannot stall the child process. Stdout is appended first and then stderr, so
            // they are not interleaved.
            var output = proc.StandardOutput.ReadToEndAsync();
            var error = proc.StandardError.ReadToEndAsync();
            proc.WaitForExit();
            File.AppendAllText(log, output.Result + error.Result);
            return proc.ExitCode;
        }
        catch (Exception e)
        {
            // Any start or I/O failure becomes exit code -1. InstallUpdate then writes "EXIT:-1"
            // and finalizes at once.
            _logger.LogError("{ErrorMessage}", e.Message);
            File.AppendAllText(log, e.Message + Environment.NewLine);
            return -1;
        }
    }

    public async Task FinalizeUpdateAsync()
    {
        string log = _systemAccessor.LinuxUpdateLogPath;
        // Does nothing unless both the flag and the log exist. After one successful finalization,
        // later calls return here.
        if (!_systemAccessor.IsPhonesystemInstalling() || !File.Exists(log))
            return;

        _logger.LogInformation("Update attempt has been detected.");
        // Example: lines "EXIT:100" then "EXIT:0" count as success. A log with no EXIT line gives
        // null, which counts as failure.
        bool success = File.ReadLines(log).LastOrDefault(l => l.StartsWith(ExitMark, StringComparison.Ordinal)) == ExitMark + "0";
        if (success)
            _phoneSystem.SetSuccessfulUpdateTime();

        // If sending throws, the lines below do not run, so the flag and the log stay for the next
        // call.
        await _mailSender.SendUpdateResult(success, [log]);
        _systemAccessor.StopPhonesystemInstalling();
        // A failed delete is ignored. The flag is already cleared, so the leftover log is not
        // acted on again.
        try { File.Delete(log); }
        catch
        {
        }
    }
}
