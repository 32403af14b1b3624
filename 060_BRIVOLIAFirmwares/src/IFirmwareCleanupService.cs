/*
 * Declares cleanup of firmware files on disk and of firmware entries whose files are no longer
 * installed.
 */
namespace _BRIVOLIA.Firmwares;

public interface IFirmwareCleanupService
{
    /// <summary>
    /// Removes firmwares that are on disc, but not assigned to any extension. Does not remove firmwares assigned to extensions that have not yet been deleted.
    /// Will also save any extensions that have their reference to the firmware removed. These can be found by IFirmwareManager.Firmwares[n].ExtensionReferences so we don't have to store the full extension list anywhere, and later deal with removing reference if someone deletes the extenion.
    /// </summary>
    /// <param name="keepFileNames">names of files to keep (even if not in use by an extension (and thus not incremented in the usage count))</param>
    /// <returns>The number of files and size of the files removed</returns>
    (int fileCount, long fileTotalSize, string[] unusedFiles) CleanupFirmwareFiles(bool dryRun = false, string[] keepFileNames = null);
    /// <summary>
    /// Gets rid of firmwares not installed any more. These might pop up after a failed download or because of other errors.
    /// </summary>
    int CleanupFirmwareList();
}
