/*
 * Prunes firmware that no configured phone model uses. CleanupFirmwareList removes catalog entries
 * whose upper-cased Name is not among the configured models, and persists only when something was
 * removed. CleanupFirmwareFiles collects the relative paths referenced by the matching entries. It
 * then scans the vendor subfolders of the current and new firmware folders and deletes every file
 * that is unreferenced, not XML and not on the keep list. Both passes apply the same model filter,
 * so entries the list pass would remove contribute no used files either way.
 */
using System.Collections.Immutable;
using ExtensionUtils;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.Firmwares;

internal class FirmwareCleanupService : IFirmwareCleanupService
{
    
    private readonly IFirmwareManager _firmwareRepository;
    private readonly IPhoneConfiguration _phoneConfig;
    private readonly ILogger<FirmwareCleanupService> _logger;
    private readonly string _provisioningPath;

    public FirmwareCleanupService(IFirmwareManager firmwareRepository, IPhoneConfiguration phoneConfig, IPhoneSystem systemAccessor, ILogger<FirmwareCleanupService> logger)
    {
        this._firmwareRepository = firmwareRepository;
        this._phoneConfig = phoneConfig;
        this._logger = logger;
        // The provisioning path is read once and serves as the base for the returned relative
        // paths and the keep-list comparison.
        _provisioningPath = systemAccessor.GetProvisioningPath();
    }

    public int CleanupFirmwareList()
    {
        // get all firmwares where vendor and model are not in use
        var allFirmwares = _firmwareRepository.Firmwares;
        var phoneModels = _phoneConfig.GetConfiguredPhoneModels();
        var deletedFirmwaresCount = 0;
        foreach (var firmware in allFirmwares)
        {
            // Only the firmware name is upper-cased before the lookup, so a match depends on how
            // the configured model names are stored.
            if (phoneModels.Contains(firmware.Name.ToUpperInvariant()))
                continue;

            // Only entries that Delete reports as removed are counted.
            var deleted = _firmwareRepository.Delete(firmware);
            if(deleted)
                deletedFirmwaresCount++;
        }

        // Nothing is saved when no entry was removed.
        if (deletedFirmwaresCount > 0)
        {
           _firmwareRepository.SaveVersions();
        }

        return deletedFirmwaresCount;
    }

    private HashSet<string> GetUsedFiles()
    {
        var allFirmwares = _firmwareRepository.Firmwares;
        var phoneModels = _phoneConfig.GetConfiguredPhoneModels();
        // This is the same filter as CleanupFirmwareList, so only entries for configured models
        // keep their files.
        var usedFirmwares = allFirmwares.Where(fw => phoneModels.Contains(fw.Name.ToUpperInvariant()));
        IEnumerable<string> usedFiles = []; 
        foreach (Firmware firmware in usedFirmwares)
        {
            usedFiles = usedFiles.Union(firmware.Downloads.Select(item => Path.Combine(firmware.Subdirectory, item)));
            usedFiles = usedFiles.Union(firmware.Patches.Select(item => Path.Combine(firmware.Subdirectory, item)));
            // GetFirmwares supplies either every alternative's file or the fallback Filename.
            // Joining each with Subdirectory yields paths relative to the firmware folder, in the
            // same form as GetAlternativeKey.
            usedFiles = usedFiles.Union(firmware.GetFirmwares().Select(item => Path.Combine(firmware.Subdirectory, item.Filename)));
        }

        // Union already removes duplicates; the hash set gives fast lookups during the scan.
        return usedFiles.ToHashSet();
    }

    private static bool IsFileIgnored(string fileName)
    {
        // XML files are never deletion candidates, whether referenced or not.
        return fileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase);
    }

    private static string[] GetUnusedFiles(HashSet<string> usedFiles, string folder)
    {
        // Only files directly inside first-level subfolders are examined. For example,
        // folder/vendorA/x.bin becomes vendorA/x.bin, so a firmware's Subdirectory must name that
        // vendor folder for its files to count as used.
        return Directory.EnumerateDirectories(folder)
            .SelectMany(vendorFolder => Directory.EnumerateFiles(vendorFolder))
            .Where(file => !IsFileIgnored(file) && !usedFiles.Contains(Path.GetRelativePath(folder, file)))
            .ToArray();
    }

    public (int fileCount, long fileTotalSize, string[] unusedFiles) CleanupFirmwareFiles(bool dryRun, string[] keepFileNames)
    {
        var usedFiles = GetUsedFiles();

        // Gather list with unused files
        var deletedFiles = new List<string>();

        // Keep names are matched exactly with the default comparer, against paths relative to the
        // provisioning path rather than the firmware folder.
        var keepFileSet = new HashSet<string>(keepFileNames ?? []);
        var filesToDelete = GetUnusedFiles(usedFiles, _firmwareRepository.GetPathToFirmwareFolder())
                .Union(GetUnusedFiles(usedFiles, _firmwareRepository.GetPathToNewFirmwareFolder()))
                .Where(file =>
                {
                    var relativePath = Path.GetRelativePath(_provisioningPath, file);
                    return !keepFileSet.Contains(relativePath);
                })
                .ToArray();

        // update provisioning configuration
        if (!dryRun)
        {
            // The configuration receives bare file names before any file is removed; a dry run
            // leaves it unchanged.
            _phoneConfig.CleanupFirmwares(filesToDelete
                .Select(file => Path.GetFileName(file))
                .ToArray());
        }

        // delete all unused files, it is a list with full paths
        var deletedFilesCount = 0;
        var deletedFileSize = 0L;
        foreach (var file in filesToDelete)
        {
            // The size is read before deletion, so a dry run reports what would be removed.
            deletedFileSize += new FileInfo(file).Length;
            // The counters and list are updated before the delete attempt, so they reflect
            // candidates rather than confirmed deletions.
            deletedFilesCount++;
            var relativePath = Path.GetRelativePath(_provisioningPath, file);
            deletedFiles.Add(relativePath);
            if (!dryRun)
            {
                _logger.LogInformation("Delete unused firmware file {FileNameInProvisioning}", relativePath);
                try
                {
                    File.Delete(file);
                }
                catch (Exception e)
                {
                    // A failure is logged and the loop continues with the next file.
                    _logger.LogError("Delete failed for {UnusedFile}: {Message}", file, e.Message);
                }
            } 
        }
        return (deletedFilesCount,  deletedFileSize, deletedFiles.ToArray());
    }
}
