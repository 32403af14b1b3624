/*
 * Copies a folder tree into the backup archive. It first walks the tree and collects one job per
 * matching file, which fixes the progress maximum. It then zips every job in order. Files that
 * fail to open on the first pass are retried a few times, with short and growing pauses, after all
 * other files are done. Subclasses and the constructor delegate can exclude files or folders.
 */
using _BRIVOLIA.Filesystem.Local;
using _BRIVOLIA.Tasks;
using LoggerNet;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace _BRIVOLIA.BackupRestore.BackupTasks
{
    internal class BaseFilesTask : BaseTask
    {
        private readonly _brivoliaBackup _owner;
        private readonly string _to;
        private readonly Func<FsFolder>? _getFrom;
        /// <summary>
        /// By default no subfolder is excluded. The third constructor replaces this delegate.
        /// </summary>
        private readonly Func<FsFolder, string, bool> _excludeFolder = (x, y) => false;

        /// <summary>
        /// A negative value means unlimited depth. Zero keeps only the root folder's own files, and
        /// one adds its direct subfolders.
        /// </summary>
        public int MaximalFolderDepth { get; set; } = -1;
        public string SearchPattern { get; set; } = "*.*";


        private readonly List<FileJob> _jobs = new();

        /// <summary>
        /// The progress maximum is unknown until the tree has been walked, so it starts unfixed.
        /// </summary>
        public BaseFilesTask(_brivoliaBackup owner, string name, string destDir, Func<bool> skipTask)
        {
            _owner = owner;
            _to = destDir;
            this.Name = "Saving " + name;
            this.Description = "Saving " + name + "...";
            this.HasProgress = true;
            this.MaxProgressFixed = false;
            CurrentProgressValue = 0;
            SkipTask = skipTask;
            _action = AddFiles;
        }
        public BaseFilesTask(_brivoliaBackup owner, string name, string destDir, Func<bool> skipTask, Func<FsFolder> getFrom) : this(owner, name, destDir, skipTask)
        {
            _getFrom = getFrom;
        }
        public BaseFilesTask(_brivoliaBackup owner, string name, string destDir, Func<bool> skipTask, Func<FsFolder> getFrom, Func<FsFolder, string, bool> excludeFolder) : this(owner, name, destDir, skipTask, getFrom)
        {
            _excludeFolder = excludeFolder;
        }
        public FsFolder? From { get; set; }

        protected virtual bool ExcludeFile(FsFolder curFolder, string file)
        {
            return false;
        }
        protected virtual bool ExcludeFolder(FsFolder curFolder, string subDir)
        {
            return _excludeFolder(curFolder, subDir);
        }
        protected ILogger Log => _owner.Log;
        protected BackupOptions Options => _owner.Options;

        private void AddFiles(BaseTask ignore_this_prm)
        {
            // The getFrom delegate is called only when From was not set directly, and its result
            // is kept in From.
            if (_getFrom != null && (From == null))
            {
                From = _getFrom();
            }
            if (From == null)
            {
                FireError(new ArgumentException("From"));
                Log.LogError("Invalid task configuration: Folder 'From' is not specified");
                return;
            }
            // The whole tree is listed before any file is copied, so MaxProgressValue equals the
            // job count. Both passes below add exactly one step per job.
            _jobs.Clear();
            PopulateFilesRec(From, _to, 0);
            MaxProgressValue = _jobs.Count;
            MaxProgressFixed = true;

            if (MaxProgressValue > 0)
            {
                FireProgressChanged();
                BackupFiles();
            }
        }

        /// <summary>
        /// subdir is the archive path matching curFolder. Each job pairs that path plus the file
        /// name with the folder that opens the file.
        /// </summary>
        private void PopulateFilesRec(FsFolder curFolder, string subdir, int depth)
        {
            try
            {
                // If listing the files throws, the error is logged and this folder's subfolders
                // are not visited either.
                var files = curFolder.GetFiles(SearchPattern).Where(x => !ExcludeFile(curFolder, x));
                _jobs.AddRange(
                    files.Select(x => new FileJob(Path.Combine(subdir, x), curFolder, x))
                );
            }
            catch (Exception ex)
            {
                _owner.Log.LogException(ex);
                return;
            }

            // Example with the maximum at 1: the root turns depth 0 into 1 and visits its
            // subfolders. Each of them turns 1 into 2, keeps its own files and stops.
            if (MaximalFolderDepth >= 0) // restriciton for folder recursion depth
            {
                if (++depth > MaximalFolderDepth)
                    return;
            }
            try
            {
                foreach (var d in curFolder.GetSubfolders())
                {
                    if (ExcludeFolder(curFolder, d))
                        continue;
                    // A subfolder that cannot be opened returns null and is skipped without an
                    // error.
                    var f = curFolder.OpenSubfolder(d);
                    if (f is not null)
                        PopulateFilesRec(f, Path.Combine(subdir, d), depth);
                }
            }
            catch (Exception ex)
            {
                _owner.Log.LogException(ex);
            }
        }

        /// <summary>
        /// Successful first-pass opens add one progress step each. A failed open moves the job to
        /// the postponed list, which adds its step after the retries, so the total always matches
        /// the job count.
        /// </summary>
        private void BackupFiles()
        {
            List<FileJob> postponedJobs = new();

            foreach (var file in _jobs)
            {
                if (!CanContinue)
                    return;
                try
                {
                    using (var inStream = file.FromFolder.OpenFile(file.FileName))
                        if (inStream is not null) _owner.ZipFile(file.ZipFile, inStream);

                    CurrentProgressValue++;
                    FireProgressChanged();

                }
                catch
                {
                    Log.LogError("Cannot open file {Filename}", file.FileName);

                    postponedJobs.Add(file);
                }
            }

            // Clearing the list means a second run starts from an empty job list rather than
            // adding to the old jobs.
            _jobs.Clear();

            foreach (var file in postponedJobs)
            {
                FsFile? inStream = null;
                try
                {
                    // Up to five open attempts are made. After failures the pauses are 10, 30, 50,
                    // 70 and 90 ms, which adds up to 250 ms per file at most.
                    for (int c = 0; c < 5 && inStream is null; c++)
                    {
                        if (!CanContinue)
                            return;
                        try
                        {
                            inStream = file.FromFolder.OpenFile(file.FileName);
                        }
                        catch
                        {
                            Thread.Sleep(c * 20 + 10);
                        }
                    }
                    // A file that still cannot be opened is only logged. It still counts one
                    // progress step below.
                    if (inStream is null)
                        Log.LogError("Cannot open file {Filename}", file.FileName);
                    else
                        _owner.ZipFile(file.ZipFile, inStream);
                }
                catch (Exception ex)
                {
                    Log.LogException(ex);
                    FireError(ex);
                }
                finally
                {
                    inStream?.Dispose();
                }

                CurrentProgressValue++;
                FireProgressChanged();
            }
            postponedJobs.Clear();
        }

        /// <summary>
        /// ZipFile is the archive entry path. FileName is the name relative to FromFolder.
        /// </summary>
        private record FileJob(string ZipFile, FsFolder FromFolder, string FileName);
    }
}
