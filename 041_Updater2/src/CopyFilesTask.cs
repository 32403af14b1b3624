/*
 * Copies a folder tree into a destination while keeping enough state to undo it. Each destination
 * file about to be overwritten is first copied into RollbackFolder under its path relative to To.
 * Each destination path that did not exist yet is noted for deletion, and files that could not be
 * overwritten are parked under .tmp names. Commit drops the backups and temp files, while Rollback
 * copies the backups back, deletes the newly created files and clears the temp files. The filters,
 * search pattern and copy delegate are public fields, and a failure cancels the shared
 * TasksProcessor.
 */
using _BRIVOLIA.Tasks;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace Updater2
{
    internal class CopyFilesTask : BaseTask, ITransactional
    {
        private readonly string _from;
        private readonly string _to;

        /// <summary>
        /// Maps each backup path to its original path; Rollback copies every key back onto its
        /// value. A duplicate backup path makes Dictionary.Add throw.
        /// </summary>
        private readonly Dictionary<string, string> _rollbackFiles = new Dictionary<string, string>();
        /// <summary>
        /// Destination paths that had no file before the copy; Rollback deletes them.
        /// </summary>
        private readonly List<string> _toDelete = new List<string>();
        /// <summary>
        /// Files moved aside under .tmp, .tmp.1, .tmp.2 and similar names; Commit and Rollback try
        /// to delete them.
        /// </summary>
        private readonly List<string> _tempFiles = new List<string>();

        protected TasksProcessor _taskProcessor;

        /// <summary>
        /// Return true to skip a folder or a file; the defaults skip nothing.
        /// </summary>
        public Func<string, bool> _excludeSubDir = x => false;
        public Func<string, bool> _excludeFile = x => false;
        public string SearchPattern = "*.*";
        /// <summary>
        /// Overwrites an existing destination; PatchConfigCopyMethod or any other delegate with the
        /// same shape can be assigned instead.
        /// </summary>
        public Action<string, string> _fileCopyMethod = (src, dst) => File.Copy(src, dst, true);

        /// <summary>
        /// Backups are placed under this folder, mirroring the layout below To.
        /// </summary>
        public string RollbackFolder { get; set; } = string.Empty;

        public bool IsSuccess { get; protected set; } = true;

        public CopyFilesTask(TasksProcessor taskProcessor, string from, string to)
        {
            _taskProcessor = taskProcessor;
            this._from = from;
            this._to = to;
            
            IncludeSubDirs = true;

            IgnoreCancel = false;

            Name = "Copy files task";
            Description = $"Copy files from {_from} to {_to}";

            HasProgress = true;
            CurrentProgressValue = 0;
            MaxProgressValue = 0;

            // The task is skipped rather than failed when the source folder does not exist.
            SkipTask = () => !Directory.Exists(from);
            _action = CopyFiles;
        }

        /// <summary>
        /// Returns true for .config files in any letter case. Used as _excludeFile, it keeps
        /// installed configuration from being overwritten.
        /// </summary>
        public static bool TypicalExcludeFileForBinaries(string file)
        {
            if (file.EndsWith(".config", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// For a .config file whose destination exists, only the runtime element is taken from the
        /// source: the destination's own runtime element is replaced and everything else is kept.
        /// If the source has no runtime element, the destination is left untouched. Any load or
        /// save error is swallowed and the file is not copied. Other files, and .config files with
        /// no destination yet, are copied with overwrite.
        /// </summary>
        public static void PatchConfigCopyMethod(string source, string destination)
        {
            if (source.EndsWith(".config", StringComparison.OrdinalIgnoreCase) && File.Exists(destination))
            {
                try
                {
                    var xmlSource = XDocument.Load(source);        // source config file: from installation folder
                    var xmlDestination = XDocument.Load(destination); // destination config file: installed file

                #pragma warning disable CS8602
                    var runtimeSourceNode = xmlSource.Root.Element("runtime"); // Look for a `<runtime>` node in the source config file

                    if (runtimeSourceNode != null)
                    {
                        xmlDestination.Root.Element("runtime")?.Remove(); // Delete the `<runtime>` node from the destination config file if it already exists
                        xmlDestination.Root.Add(runtimeSourceNode); // Copy the source `<runtime>` node to the destination config file
                        xmlDestination.Save(destination);
                    }
                #pragma warning restore CS8602
                }
                catch { } // Just in case we get an exception in a broken config file...
            }
            else
            {
                File.Copy(source, destination, true);
            }
        }

        public ILogger Log
        {
            get
            {
                return _taskProcessor.Log;
            }
        }

        public bool IncludeSubDirs { get; set; }

        public string From
        {
            get
            {
                return _from;
            }
        }
        public string To
        {
            get
            {
                return _to;
            }
        }

        /// <summary>
        /// Assigned as _action. It resets IsSuccess and then copies. Any exception cancels the
        /// shared processor, marks the task failed and reports the error through FireError instead
        /// of rethrowing it.
        /// </summary>
        protected virtual void CopyFiles(BaseTask ignore_this_prm)
        {
            if (!CanContinue)
            {
                return;
            }
            try
            {
                IsSuccess = true;
                CopyFilesRec(_from, _to);
            }
            catch (Exception ex)
            {
                _taskProcessor.Cancel();
                IsSuccess = false;
                Log.LogError("{ErrorMessage}", ex.Message);
                FireError(ex);
            }
        }

        /// <summary>
        /// Copies the files of one folder, then recurses into its subfolders, recreating each
        /// subfolder name under toFolder. It returns quietly whenever CanContinue turns false,
        /// leaving a partial copy that Rollback can undo.
        /// </summary>
        protected virtual void CopyFilesRec(string curFolder, string toFolder)
        {
            Log.LogInformation("Copying {CurFolder} to {ToFolder}", curFolder, toFolder);

            var files = Directory.GetFiles(curFolder, SearchPattern);
            // The total grows as each folder is listed, so MaxProgressValue is final only after
            // the last folder. For example, 10 files in the root and 5 in one subfolder give a
            // total of 10, then 15.
            MaxProgressValue += files.Length;

            foreach (var file in files)
            {
                if (!CanContinue)
                {
                    return;
                }

                CurrentProgressValue++;
                FireProgressChanged();

                // Excluded files still count toward progress, so the counter reaches the total.
                if (_excludeFile(file))
                {
                    continue;
                }

                SafeCopyFile(file, toFolder);
            }

            if (!IncludeSubDirs)
            {
                return;
            }

            foreach (var subDir in Directory.GetDirectories(curFolder))
            {
                if (!CanContinue)
                {
                    return;
                }

                if (_excludeSubDir(subDir))
                {
                    continue;
                }

                string subDirName = Path.GetFileName(subDir);

                CopyFilesRec(subDir, Path.Combine(toFolder, subDirName));
            }
        }

        /// <summary>
        /// Records one destination path before it is overwritten. If a file is there, it is backed
        /// up; if not, the path is noted so the new copy can be deleted on rollback.
        /// </summary>
        protected virtual void AddToRollbackList(string file)
        {
            // The relative part is found by cutting off the length of To, so the path must start
            // with To. With To = C:\Bin and file = C:\Bin\sub\a.dll, the backup goes to
            // RollbackFolder\sub\a.dll.
            string fileRelPath = file.Remove(0, _to.Length);
            string rollbackPath = Path.Combine(RollbackFolder, fileRelPath.TrimStart(Path.DirectorySeparatorChar));

            if (!Directory.Exists(Path.GetDirectoryName(rollbackPath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(rollbackPath));
            }

            if (File.Exists(file))
            {
                try
                {
                    File.Copy(file, rollbackPath, true);
                    _rollbackFiles.Add(rollbackPath, file);
                }
                catch (Exception ex)
                {
                    // When the backup copy fails, any partial backup is removed and the original
                    // is moved into the rollback folder instead. That also frees the destination
                    // for the new file. A failing move propagates to the caller.
                    if (File.Exists(rollbackPath))
                    {
                        File.Delete(rollbackPath);
                    }
                    Log.LogWarning("Cannot copy file to rollback folder({Message}). Trying to move", ex.Message);

                    File.Move(file, rollbackPath);
                    _rollbackFiles.Add(rollbackPath, file);
                    Log.LogInformation("Old file moved to {Folder}", rollbackPath);
                }
            }
            else
            {
                _toDelete.Add(file);
            }
        }

        /// <summary>
        /// The backup is taken before the copy, so the old file can be restored even if the copy
        /// throws. On failure, the existing destination is moved to a temp name and the copy is
        /// retried once; a second failure propagates to CopyFiles.
        /// </summary>
        protected virtual void SafeCopyFile(string file, string toFolder)
        {
            if (!Directory.Exists(toFolder))
            {
                Directory.CreateDirectory(toFolder);
            }

            string destFile = Path.Combine(toFolder, Path.GetFileName(file));

            AddToRollbackList(destFile);

            try
            {
                _fileCopyMethod(file, destFile);
            }
            catch (Exception ex)
            {
                Log.LogWarning("Cannot copy file (Error: {Message}). Will try to rename old file to tmp", ex.Message);
                TryToRename(destFile);
                _fileCopyMethod(file, destFile);
            }
        }

        /// <summary>
        /// Moves destFile aside to the first usable temp name. For a.dll it tries a.dll.tmp; if
        /// that exists and cannot be deleted, it is kept in _tempFiles for later cleanup, and
        /// a.dll.tmp.1, a.dll.tmp.2 and so on are tried in turn. The chosen name is recorded as
        /// well, so Commit or Rollback deletes the moved file.
        /// </summary>
        protected void TryToRename(string destFile)
        {
            int i = 1;
            string tmpFileTemplate = destFile + ".tmp";
            string tmpFile = tmpFileTemplate;

            while (File.Exists(tmpFile))
            {
                try
                {
                    File.Delete(tmpFile);
                    break;
                }
                catch
                {
                    _tempFiles.Add(tmpFile);

                    tmpFile = tmpFileTemplate + "." + (i++).ToString();
                }
            }

            _tempFiles.Add(tmpFile);
            File.Move(destFile, tmpFile);
        }

        /// <summary>
        /// Discards the backups. A failure to delete RollbackFolder is only logged, and the lists
        /// are cleared either way, so a later Rollback restores nothing.
        /// </summary>
        public virtual void Commit()
        {
            try
            {
                if (Directory.Exists(RollbackFolder))
                {
                    Directory.Delete(RollbackFolder, true);
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("{ErrorMessage}", ex.Message);
            }

            _rollbackFiles.Clear();
            _toDelete.Clear();
            CleanTemps();
        }

        /// <summary>
        /// Restores every backup over its original path, creating the folder if needed. If the
        /// original is locked, it is renamed aside and the backup is copied again; a second failure
        /// is logged and skipped. It then deletes the files the copy created and cleans up the temp
        /// files. Every list is cleared afterwards, so a second call does nothing.
        /// </summary>
        public virtual void Rollback()
        {
            foreach (KeyValuePair<string, string> s in _rollbackFiles)
            {
                try
                {
                    string folder = Path.GetDirectoryName(s.Value);
                    if (!Directory.Exists(folder)) // the task could not have copied to an empty directory to rollback folder, but brivolia VM needs it and can't create itself
                    {
                        Directory.CreateDirectory(folder);
                    }

                    File.Copy(s.Key, s.Value, true);
                }
                catch
                {
                    try
                    {
                        TryToRename(s.Value);
                        File.Copy(s.Key, s.Value);
                    }
                    catch (Exception ex)
                    {
                        Log.LogWarning("{ErrorMessage}", ex.Message);
                    }
                }
            }

            _rollbackFiles.Clear();

            foreach (var s in _toDelete)
            {
                try
                {
                    if (File.Exists(s))
                    {
                        File.Delete(s);
                    }
                }
                catch (Exception ex)
                {
                    Log.LogWarning("{ErrorMessage}", ex.Message);
                }
            }

            _toDelete.Clear();

            CleanTemps();
        }

        /// <summary>
        /// Best effort: each failed delete is logged, and the list is cleared regardless, so files
        /// that are still locked stay on disk.
        /// </summary>
        protected void CleanTemps()
        {
            foreach (var s in _tempFiles)
            {
                try
                {
                    if (File.Exists(s))
                    {
                        File.Delete(s);
                    }
                }
                catch (Exception ex)
                {
                    Log.LogWarning("{ErrorMessage}", ex.Message);
                }
            }

            _tempFiles.Clear();
        }
    }
}
