/*
 * Adds each file returned by the owner's Linux log getter to the support archive under the
 * destination folder. Its SkipTask always returns false and it reports no progress.
 */
using _BRIVOLIA.Filesystem.Local;
using _BRIVOLIA.Tasks;
using LoggerNet;
using System;
using System.IO;
using System.IO.Compression;

namespace _BRIVOLIA.BackupRestore.BackupTasks
{
    internal class LinuxLogsGetterTask : BaseTask
    {
        private readonly _brivoliaSupportInfo _owner;
        private readonly string _to;

        public LinuxLogsGetterTask(_brivoliaSupportInfo owner, string name, string destDir)
        {
            _owner = owner;
            _to = destDir;
            this.Name = name;
            SkipTask = () => false;
            this.HasProgress = false;
            _action = AddFiles;
        }

        private void AddFiles(BaseTask ignore_this_prm)
        {
            // When no getter is set, the task ends without adding anything. Null items in the
            // returned sequence are skipped.
            if (_owner.LinuxLogsGetter != null)
                foreach (var f in _owner.LinuxLogsGetter())
                {
                    if (f == null)
                        continue;
                    try
                    {
                        // Each item is disposed after zipping, even when zipping throws. The error
                        // is logged and the next file is still processed.
                        using (f)
                        {
                            // For example, destDir "logs" and a file named "syslog" give the entry
                            // "logs/syslog" on Linux.
                            string entryName = Path.Combine(_to, f.Name);
                            _owner.ZipFile(entryName, f);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Exception(ex);
                    }
                }
        }
    }
}
