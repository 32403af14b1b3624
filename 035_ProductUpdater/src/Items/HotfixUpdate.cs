/*
 * Queues a hotfix installation on a shared pipeline and reports when that queued work has
 * finished. UpdateAsync returns at once. The posted delegate clears earlier hotfix files and then
 * runs InstallHotfix. That method skips sequences that are already recorded, marks the sequence as
 * installing, downloads and extracts the zip, and runs its update script with output sent to the
 * hotfix log. HotfixUpdateFinalizer later reads that log to decide success. OutOfDate is always
 * true.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Xml.Linq;

using Microsoft.Extensions.Logging;

using ProductUpdater.Services;
using ProductUpdater.Utilities;

namespace ProductUpdater.Items;

internal class HotfixUpdate : IUpdate
{
    private readonly ISystemAccessor _systemAccessor;
    private readonly HotfixUpdateFinalizer _hotfixUpdateFinalizer;
    private readonly Microsoft.Extensions.Logging.ILogger<HotfixUpdate> _logger;
    private readonly HotfixPipeline hotfixUpdateSync;

    public HotfixUpdate(ISystemAccessor systemAccessor,
        HotfixUpdateFinalizer hotfixUpdateFinalizer, Microsoft.Extensions.Logging.ILogger<HotfixUpdate> logger, HotfixPipeline hotfixUpdateSync)
    {
        // The field initializer runs before this body, so _completion already exists here. This
        // replaces the Task.CompletedTask default, and callers wait on InstallCompleted until the
        // queued work signals it.
        InstallCompleted = _completion.Task;
        _logger = logger;
        this.hotfixUpdateSync = hotfixUpdateSync;
        _hotfixUpdateFinalizer = hotfixUpdateFinalizer;
        _systemAccessor = systemAccessor;
    }

    public Task InstallCompleted { get; private set; } = Task.CompletedTask;

    public Guid Guid { get; } = Guid.NewGuid();

    public string Filename { get; set; }

    public int Sequence { get; set; }

    public string Category { get; set; }
    
    public bool Ignore { get; set; }

    public string Name { get; set; }

    public string DownloadLink { get; set; }

    public string Image { get; set; } = string.Empty;

    public bool OutOfDate => true;

    public string ServerVersion { get; set; }

    public string LocalVersion { get; set; }
    public string Description { get; set; }

    public string DescriptionLink { get; set; }

    public Version[] PbxVersions { get; set; }

    /// <summary>
    /// A single completion source per instance is set only once. After that, InstallCompleted stays
    /// completed.
    /// </summary>
    private readonly TaskCompletionSource _completion = new();
    
    public bool IsShownInCounter() => true;

    public void ReadLocalVersion(string baseDir, string category, IUpdateHandler? updateService)
    {
    }

    private async Task PrepareUpdate(IUpdateHandler updater, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_systemAccessor.AppDataPath);
        await updater.LoadBinaryFileAsync(DownloadLink, _hotfixUpdateFinalizer.DownloadZipName, cancellationToken);
        ZipFile.ExtractToDirectory(_hotfixUpdateFinalizer.DownloadZipName, _hotfixUpdateFinalizer.DownloadZipFolder, true);
    }

    private async Task InstallHotfix(IUpdateHandler updater, CancellationToken cancellationToken)
    {
        try
        {
            // Example: with hotfix 5 recorded and Sequence 5, the install is skipped. The return
            // also skips FinalizeUpdateAsync, so no mail is sent and the installing marker is left
            // unchanged.
            if (_systemAccessor.Hotfix >= Sequence)
            {
                _logger.LogWarning("Hotfix {Sequence} already installed", Sequence);
                return;
            }

            // This is set before downloading so the finalizer knows which sequence to record. The
            // finalizer does nothing while this value is -1.
            _systemAccessor.HotfixInstalling = Sequence;
            await PrepareUpdate(updater, cancellationToken);
            ProcessStartInfo processStartInfo;
            if (_systemAccessor.IsOSPlatform(OSPlatform.Linux))
            {
                string script = Path.Combine(_hotfixUpdateFinalizer.DownloadZipFolder, "update.sh");
                // The script is made executable and run through sudo -n, which does not prompt,
                // with -E keeping the environment so the variables set below reach it. Its stdout
                // and stderr go to the log file that the finalizer inspects.
                processStartInfo = new ProcessStartInfo("/bin/bash", $"-c \"chmod +x {script} && sudo -En {script} >{_hotfixUpdateFinalizer.HotfixLogFile} 2>&1\"");
            }
            else
                processStartInfo = new ProcessStartInfo("cmd.exe", $"/c \"\"\"\"{Path.Combine(_hotfixUpdateFinalizer.DownloadZipFolder, "update.bat")}\"\"\" >\"\"\"{_hotfixUpdateFinalizer.HotfixLogFile}\"\"\" 2>&1\"");
            processStartInfo.CreateNoWindow = true;
            processStartInfo.WorkingDirectory = _hotfixUpdateFinalizer.DownloadZipFolder;
            // This is the folder of the assembly that defines object, which is the runtime's
            // directory.
            processStartInfo.EnvironmentVariables["GLOBAL_BIN_PATH"] = Path.GetDirectoryName(System.Reflection.IntrospectionExtensions.GetTypeInfo(typeof(object)).Assembly.Location);
            // The script gets the parent folder of the app data path.
            processStartInfo.EnvironmentVariables["APP_DATA_PATH"] = Path.Combine(_systemAccessor.AppDataPath, "..");
            using Process? process = Process.Start(processStartInfo);
            // The pipeline thread is blocked until the script exits, so later posted work waits.
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new Exception(string.Format(CultureInfo.InvariantCulture, "Hotfix update finished with exit code {0}", process.ExitCode));
        }
        catch (Exception ex)
        {
            // A log written by the script is kept as it is. The exception message is written only
            // when no log exists, so the finalizer and the failure mail have some text.
            if (!File.Exists(_hotfixUpdateFinalizer.HotfixLogFile))
                File.WriteAllText(_hotfixUpdateFinalizer.HotfixLogFile, ex.Message);
        }
        // This runs after a successful script and after a caught failure alike, so a reached
        // install always gets finalized.
        await _hotfixUpdateFinalizer.FinalizeUpdateAsync();
    }

    public Task UpdateAsync(IUpdateHandler updater, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Started hotfix installation sequence {Value} from {Link}", Sequence, DownloadLink);

        // Add async task to defer sync
        hotfixUpdateSync.Execute.Post(async () =>
        {
            try
            {
                // Earlier zip, folder and log are removed first, so a stale log cannot be read as
                // the result of this run.
                _hotfixUpdateFinalizer.Cleanup();
                await InstallHotfix(updater, cancellationToken);
            }
            catch (Exception ex)
            {
                // This catches failures from Cleanup and from finalization, which run outside
                // InstallHotfix's own try block.
                _logger.LogError("Failed to install hotfix: {Message}", ex.Message);
            }

            // The completion is signalled even after a failure, so code awaiting InstallCompleted
            // is always released.
            _completion.TrySetResult();
        });
        return Task.CompletedTask;
    }
}
