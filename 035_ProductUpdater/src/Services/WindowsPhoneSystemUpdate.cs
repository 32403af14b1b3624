/*
 * Runs the external Windows installer for a new PBX version and reports the result. InstallUpdate
 * marks the system as installing, starts the updater with the download link and waits for it to
 * exit. On failure it writes the error to the result file and starts FinalizeUpdateAsync.
 * FinalizeUpdateAsync acts only when that file exists: it waits until the file shows a final
 * state, records the success time, mails the result, clears the installing flag and deletes the
 * file.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using ExtensionUtils;
using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using ProductUpdater.Utilities;
using SOLLAVEX.Configuration;

namespace ProductUpdater.Services;

[SupportedOSPlatform("windows")]
public class WindowsPhoneSystemUpdate : IUpdateFinalizer
{
    private readonly ILogger<WindowsPhoneSystemUpdate> _logger;
	private readonly string _updaterResult;
	private readonly string _updaterFilename;
	private readonly string _updater1log;
	private readonly string _updater2log;
	private readonly ISystemAccessor _systemAccessor;
	private readonly IPhoneSystem _phoneSystem;
	private readonly UpdateMailSender _mailSender;
    /// <summary>
    /// Assigned only on the failure path of InstallUpdate, so it stays null after a successful run.
    /// </summary>
    public Task FinalizeUpdateTask { get; private set; } = null!;

    public WindowsPhoneSystemUpdate(ILogger<WindowsPhoneSystemUpdate> logger, UpdateMailSender mailSender, ISystemAccessor systemAccessor, string updaterFilename, IPhoneSystem phoneSystem)
	{
		_systemAccessor = systemAccessor;
		_mailSender = mailSender;
		_phoneSystem = phoneSystem;

		_logger = logger;

		_updaterFilename = updaterFilename;

		string logpath = PathUtils.GetAppDataLogPath();

		_updaterResult = Path.Combine(logpath, "updater.result");
		_updater1log = Path.Combine(logpath, "Updater1.log");
		_updater2log = Path.Combine(logpath, "Updater2.log");
	}

	public void InstallUpdate(string link)
	{
		_logger.LogTrace("Windows: About to install new PBX version from link {Value}", link);

		_systemAccessor.StartPhonesystemInstalling();
		try
		{
			// UseShellExecute starts the updater through the OS shell instead of as a direct child
			// process.
			ProcessStartInfo psi = new(_updaterFilename, link) { UseShellExecute = true };
            using Process proc = Process.Start(psi)!;

            proc.WaitForExit();
			if (proc.ExitCode != 0)
			{
				if (proc.ExitCode == -2)
					throw new Exception(string.Format(CultureInfo.InvariantCulture, "Updater1 finished with exit code {0}: Cannot create log files. Access is denied", proc.ExitCode));
				
				throw new Exception(string.Format(CultureInfo.InvariantCulture, "Updater1 finished with exit code {0}", proc.ExitCode));
			}
		}
		catch (Exception e)
		{
			// An existing result file written by the updater is kept, so its own state line takes
			// precedence over this message.
			if (!File.Exists(_updaterResult))
			{
				File.WriteAllText(_updaterResult, e.Message);
			}

			_logger.LogError("{ErrorMessage}", e.Message);			
			// Not awaited; the task is stored for the caller. After a zero exit code nothing here
			// finalizes, so the installing flag stays set until FinalizeUpdateAsync is called
			// again.
			FinalizeUpdateTask = FinalizeUpdateAsync();
		}
	}

	public async Task FinalizeUpdateAsync()
	{		
		if (!File.Exists(_updaterResult)) 
			return;

		_logger.LogInformation("Update attempt has been detected.");
			
		bool success = await GetUpdateResult();
		if (success)
		{
            _phoneSystem.SetSuccessfulUpdateTime();
        }

        {
			// On failure, the result file and both updater logs are attached to the mail.
			await _mailSender.SendUpdateResult(success, success ? null : [_updaterResult, _updater1log, _updater2log]);
        }

        _systemAccessor.StopPhonesystemInstalling();

        // A failed delete is ignored, which leaves the file in place, so the next
        // FinalizeUpdateAsync call reports the same result again.
        try { File.Delete(_updaterResult); }
        catch
        {
        }
    }

    /// <summary>
    /// Reads the trimmed first line: STATE:Success returns true, while STATE:InProgress or a read
    /// error retries every second with no upper limit. Any other content, including an empty file
    /// or the exception message from InstallUpdate, returns false.
    /// </summary>
    private async Task<bool> GetUpdateResult()
    {
        string rfile = _updaterResult;
        if (!File.Exists(rfile))
            return false;
        bool ready;
        do
        {

            ready = true;
            try
            {
                string lines = File.ReadAllLines(rfile).FirstOrDefault()?.Trim() ?? "";
                if (lines.Equals("STATE:Success", StringComparison.OrdinalIgnoreCase))
                    return true;
                if (lines.Equals("STATE:InProgress", StringComparison.OrdinalIgnoreCase)) // waiting until influences done
                {
                    await Task.Delay(1000);
                    ready = false;
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, nameof(GetUpdateResult));
                await Task.Delay(1000);
                ready = false;
            }

        } while (!ready);
        return false;
    }
}
