/*
 * Copies the files of one backup archive folder into a target folder on disk, choosing files by
 * their archive path and extension. Files arrive in two ways. RestoreFile queues the still-open
 * stream for the worker RestoreFiles to write. RestoreFromStream writes at once, or, while a
 * dependency is unfinished, parks the data in a temp file and queues that. The worker runs until
 * it dequeues a null job, which Finish and Cancel enqueue, so one of them must be called for the
 * task to end.
 */
using _BRIVOLIA.Filesystem.Local;
using _BRIVOLIA.Tasks;
using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace _BRIVOLIA.BackupRestore.RestoreTasks
{
    internal class RestoreFolderTask : DependedTask, IFileListenerEx
    {
        private readonly string _zipDir;
        private readonly Func<FsFolder> _getTarget;
        /// <summary>
        /// Filled by the archive reader and drained by RestoreFiles; a null item means stop.
        /// </summary>
        private readonly WaitableQueue<FileJob> _fileQueue = new WaitableQueue<FileJob>();

        /// <summary>
        /// An empty set accepts any extension. Entries must include the leading dot, since
        /// Path.GetExtension returns it, and the default set compares case-sensitively.
        /// </summary>
        public HashSet<string> AllowedFileExtensions { get; set; } = new HashSet<string>();

        public RestoreFolderTask(_brivoliaRestore owner, string name, string zipDir, Func<bool> skipTask, params BaseTask[] dependsOn)
            : base(owner, dependsOn)
        {
            Owner = owner;
            _zipDir = zipDir.ToLowerInvariant();
            Name = "Restoring " + name;
            Description = "Restoring " + name + "...";
            HasProgress = false;
            CurrentProgressValue = 0;
            SkipTask = skipTask;
            _action = RestoreFiles;
        }

        public RestoreFolderTask(_brivoliaRestore owner, string name, string destDir, Func<bool> skipTask, Func<FsFolder> getTarget, params BaseTask[] dependsOn)
            : this(owner, name, destDir, skipTask, dependsOn)
        {
            _getTarget = getTarget;
        }

        public FsFolder Target { get; set; }
        public _brivoliaRestore Owner { get; }

        public override void Cancel()
        {
            _fileQueue.Enqueue(null);
            base.Cancel();
        }


        public override void StartWatch()
        {
        }

        public override void StopWatch()
        {
            Elapsed = _watch.Elapsed;
        }

        private void RestoreFiles(BaseTask ignore)
        {
            if (!CanContinue)
                return;

            if (_getTarget != null && Target == null)
                Target = _getTarget();

            if (Target == null)
            {
                FireError(new ArgumentException("Target"));
                Owner.Log.LogError("Invalid task configuration: Folder 'Target' is not specified");
                return;
            }

            Log.LogInformation("Restoring folder: {FolderName}", Target.Name);
            while (CanContinue)
            {
                // A null job ends the loop. Each job is disposed after it is written, which closes
                // its stream or removes a leftover temp file.
                var file = _fileQueue.Dequeue(-1);
                if (file == null)
                    break;

                _watch.Start();
                try
                {
                    CreateFile(file);
                }
                finally
                {
                    file.Dispose();
                    _watch.Stop();
                }
            }
            // Jobs still queued when a cancel ends the loop are disposed too, which closes their
            // streams and removes their temp files.
            while (_fileQueue.Dequeue(0) is { } left)
                left.Dispose();
            GC.Collect();
        }


        public virtual bool IsMyFile(string name)
        {
            // Appending a separator to both sides makes the folder match only as a whole path
            // segment. With _zipDir "certs", "certs\a.pem" matches but "certsold\a.pem" does not.
            // A file at the archive root never matches, because its directory part is empty.
            return
                (Path.GetDirectoryName(name) + Path.DirectorySeparatorChar).StartsWith(_zipDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                    (AllowedFileExtensions.Count == 0 || AllowedFileExtensions.Contains(Path.GetExtension(name)));
        }

        public void RestoreFile(string name, Stream content, ref bool leaveOpen)
        {
            if (!CanContinue)
                return;

            _fileQueue.Enqueue(new FileJob(name, content));
            // Tells the caller not to close the stream, because the worker reads it later and
            // disposes it with the job.
            leaveOpen = true;
        }

        public void RestoreFromStream(string name, ZipArchiveEntry entry, Stream stream)
        {
            if (!CanContinue)
                return;

            if (_getTarget != null && Target == null)
                Target = _getTarget();

            if (Target == null)
            {
                FireError(new ArgumentException("Target"));
                Owner.Log.LogError("Invalid task configuration: Folder 'Target' is not specified");
                return;
            }

            // While any dependency is neither Finished nor FinishedWithWarning, the file is not
            // written yet. Its data goes to a temp file with a fresh unique name, and the worker
            // moves it into place later.
            if (Dependencies != null && Dependencies.Any(x => x.State != TaskState.Finished && x.State != TaskState.FinishedWithWarning))
            {
                var tmpFolder = _brivoliaBackupAndRestoreBase.TempFolder;
                if (!Directory.Exists(tmpFolder))
                    Directory.CreateDirectory(tmpFolder);

                var tempFile = Path.Combine(tmpFolder, Guid.NewGuid().ToString("N") + ".tmp");
                while (File.Exists(tempFile))
                    tempFile = Path.Combine(tmpFolder, Guid.NewGuid().ToString("N") + ".tmp");

                using (var f = File.Create(tempFile))
                    using (var s = stream)
                        s.CopyTo(f);

                _fileQueue.Enqueue(new FileJob(name, tempFile));
                return;
            }

            // Cuts the archive folder off the entry path but keeps the leading separator, so plain
            // concatenation with Target.FullName works. With _zipDir "prov" and entry
            // "prov\abc\x.cfg", dirPart is "\abc" and the file is written to Target\abc\x.cfg.
            var dirPart = Path.GetDirectoryName(name)?[_zipDir.Length..];
            var filePart = Path.GetFileName(name);
            if (!StaysInsideTarget(dirPart, filePart))
            {
                Owner.Log.LogWarning("Skipping file {Filename}: it resolves outside of folder {FolderName}", name, Target.Name);
                stream.Dispose();
                return;
            }
            var cur = Target.FullName + dirPart;
            var path = Path.Combine(cur, filePart);
            if (!Directory.Exists(cur))
                Directory.CreateDirectory(cur);
            else
                File.Delete(path);
            using (var f = File.Create(path))
                using (var s = stream)
                    s.CopyTo(f);
        }

public virtual void Finish()
{
    _fileQueue.Enqueue(null);
}

/// <summary>
/// Writes one queued job. A stream job goes through the folder abstraction; a temp-file job gets
/// the same path check as RestoreFromStream and is then moved into place.
/// </summary>
private void CreateFile(FileJob job)
{
    if (job.Content != null)
        CreateFile(job.Name, job.Content);
    else if (job.TempFile != null)
    {
        var fileName = job.Name;
        var folderName = Path.GetDirectoryName(fileName)?[_zipDir.Length..];
        var file = Path.GetFileName(fileName);
        if (!StaysInsideTarget(folderName, file))
        {
            Owner.Log.LogWarning("Skipping file {Filename}: it resolves outside of folder {FolderName}", fileName, Target.Name);
            return;
        }
        var path = Target.FullName + folderName;
        var filePath = Path.Combine(path, file);

        // File.Move throws when the destination exists, so an old file is deleted first. After the
        // move the temp path no longer exists, so the job's Dispose has nothing left to delete.
        if (!Directory.Exists(path))
            Directory.CreateDirectory(path);
        else
            File.Delete(filePath);

        File.Move(job.TempFile, filePath);
    }
}

/// <summary>
/// Entries with an empty file name, such as folder entries that end in a separator, are skipped.
/// Subfolders are opened through the virtual OpenFolder so derived tasks can react to them. The
/// stream is rewound before copying, so it must be seekable.
/// </summary>
private void CreateFile(string name, Stream stream)
{
    var folderName = Path.GetDirectoryName(name)?[_zipDir.Length..];
    var file = Path.GetFileName(name);
    if (!string.IsNullOrEmpty(file))
    {
        if (Target != null && !StaysInsideTarget(folderName, file))
        {
            Owner.Log.LogWarning("Skipping file {Filename}: it resolves outside of folder {FolderName}", name, Target.Name);
            return;
        }
        var folder = Target;
        if (folder != null && !string.IsNullOrEmpty(folderName))
            folder = OpenFolder(folder, folderName);
        if (folder == null)
            throw new Exception("IFolder is null");

        using (var f = folder.CreateFile(file))
        {
            Owner.Log.LogInformation("Restoring file {Filename}", f.FullName);
            stream.Seek(0, SeekOrigin.Begin);
            f.CopyFromAsync(stream).Wait();
            Owner.Log.LogInformation("Finished restore of file {Filename}", file);
        }
    }
}

/// <summary>
/// Rejects any ".." segment outright, then compares resolved full paths. The root gets exactly one
/// trailing separator, so a target named data does not accept a sibling data2. Target must be set
/// before this is called.
/// </summary>
private bool StaysInsideTarget(string folderPart, string filePart)
{
    if (new[] { folderPart ?? "", filePart ?? "" }.SelectMany(p => p.Split('/', '\\')).Any(p => p == ".."))
        return false;
    var root = Path.GetFullPath(Target.FullName).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
    var full = Path.GetFullPath(Path.Combine(Target.FullName + folderPart, filePart ?? ""));
    return full.StartsWith(root, StringComparison.Ordinal);
}

protected virtual FsFolder OpenFolder(FsFolder cur, string path)
{
    return DoOpenFolder(cur, path);
}

/// <summary>
/// Walks the path one segment at a time, creating missing subfolders: "\a\b" opens or creates a,
/// then recurses with "\b" for b. The throw covers only a failed open, because ?? binds tighter
/// than the conditional operator.
/// </summary>
private static FsFolder DoOpenFolder(FsFolder cur, string path)
{
    path = path.TrimStart('/', '\\');
    var pos = path.IndexOfAny(new[] { '/', '\\' });
    var cfn = pos == -1 ? path : path[..pos];
    cur = !cur.SubfolderExists(cfn) ? cur.CreateSubfolder(cfn) : cur.OpenSubfolder(cfn) ?? throw new Exception("cannot open folder " + cfn);
    if (pos != -1)
        return DoOpenFolder(cur, path[pos..]);
    return cur;
}



/// <summary>
/// Holds one queued file: either an open stream or the path of a temp file with its data. Dispose
/// releases whichever is set, and it is still fine to call after the temp file was moved.
/// </summary>
internal class FileJob : IDisposable
{
    public FileJob(string name, Stream content)
    {
        Name = name;
        Content = content;
    }

    public FileJob(string name, string tempFile)
    {
        Name = name;
        TempFile = tempFile;
    }

    public string Name { get; }
    public Stream Content { get; private set; }
    public string TempFile { get; private set; }

    public void Dispose()
    {
        try
        {
            if (TempFile != null && File.Exists(TempFile))
                File.Delete(TempFile);
        }
        catch
        {
            // ignored
        }

        TempFile = null;

        Content?.Dispose();
        Content = null;
    }
}

}
}
