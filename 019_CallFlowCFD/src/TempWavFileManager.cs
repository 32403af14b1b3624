/*
 * Collects paths of temporary files and folders and deletes them later in one pass. Add calls only
 * record paths. DeleteFilesAndFolders removes files first, then folders with their contents. Each
 * failure is logged and skipped so the rest still run. Both lists are then cleared, so a second
 * call does nothing until new paths are added.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CallFlow.CFD;

public class TempWavFileManager(LogFormatter logFormatter)
{
    private readonly LogFormatter logFormatter = logFormatter;
    /// <summary>
    /// Paths are not checked for duplicates; a path added twice is deleted twice, and the second
    /// attempt is a no-op or a logged error.
    /// </summary>
    private readonly List<string> filesToDelete = new List<string>();
    private readonly List<string> foldersToDelete = new List<string>();

    public void AddFile(string fileName)
    {
        logFormatter.Trace("Adding temporary file '" + fileName + "' to remove list");
        filesToDelete.Add(fileName);
    }

    public void AddFolder(string folderName)
    {
        logFormatter.Trace("TempWavFileManager - Adding temporary folder '" + folderName + "' to remove list");
        foldersToDelete.Add(folderName);
    }

    public void DeleteFilesAndFolders()
    {
        filesToDelete.ForEach(fileName =>
        {
            try
            {
                logFormatter.Trace("TempWavFileManager - Deleting file '" + fileName + "'");
                // File.Delete does not throw for a file that is already gone, but it does throw
                // when the containing directory is missing.
                File.Delete(fileName);
            }
            catch (Exception e)
            {
                logFormatter.Error($"TempWavFileManager - Couldn't delete file '{fileName}': {e}");
            }
        });

        foldersToDelete.ForEach(folderName =>
        {
            try
            {
                logFormatter.Trace("TempWavFileManager - Deleting folder '" + folderName + "'");
                // The true argument deletes the folder's contents as well; a missing folder throws
                // and is only logged.
                System.IO.Directory.Delete(folderName, true);
            }
            catch (Exception e)
            {
                logFormatter.Error($"TempWavFileManager - Couldn't delete folder '{folderName}': {e}");
            }
        });

        // The lists are cleared even when deletions failed, so failed paths are not retried.
        filesToDelete.Clear();
        foldersToDelete.Clear();
    }
}
