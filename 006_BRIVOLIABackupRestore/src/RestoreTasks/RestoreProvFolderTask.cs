/*
 * Restores the provisioning folder with extra file filters. The first time a subfolder directly
 * under the target is opened, its name is recorded as the owner's ProvSubDirFound and the owner's
 * EtalonSubDir is copied into it. This hook runs through OpenFolder, which only the queued-stream
 * write path calls.
 */
using _BRIVOLIA.Filesystem.Local;
using Microsoft.Extensions.Logging;
using System;
using System.IO;

namespace _BRIVOLIA.BackupRestore.RestoreTasks
{
    class RestoreProvFolderTask : RestoreFolderTask
    {
        public RestoreProvFolderTask(_brivoliaRestore owner, string name, string destDir, Func<bool> skipTask, Func<FsFolder> getTarget, params _BRIVOLIA.Tasks.BaseTask[] dependsOn) : base(owner, name, destDir, skipTask, getTarget, dependsOn)
        {
        }

        protected override FsFolder OpenFolder(FsFolder cur, string path)
        {
            var ret = base.OpenFolder(cur, path);
            // Only the first qualifying open acts, because ProvSubDirFound is set below. The base
            // call has already opened or created the folder, so OpenSubfolder finds it, and the
            // copy runs before the file that triggered it is written.
            if (cur == Target && string.IsNullOrEmpty(Owner.ProvSubDirFound))
            {
                // The path arrives with a leading separator, such as "\abc\x", so empty entries
                // are dropped and parts[0] is abc.
                var parts = path.Split(new[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
                Log.LogInformation("Provsubdir folder found: {Value}", parts[0]);
                Owner.ProvSubDirFound = parts[0];

                Owner.Log.LogInformation("Etalon prov dir = {Value}", Owner.EtalonSubDir);
                var instance = Target?.OpenSubfolder(Owner.ProvSubDirFound)?.FullName;
                Owner.Log.LogInformation("Instance prov dir = {Value}", instance);

                if (instance != null)
                {
                    _brivoliaRestore.DirectoryCopy(Owner.EtalonSubDir, instance, true);
                    Owner.Log.LogInformation("etalon prov folder copied");
                }
            }

            return ret;
        }

        public override bool IsMyFile(string name)
        {
            if (name.StartsWith(Path.Combine("provisioning", "bin"), StringComparison.OrdinalIgnoreCase))
                return false;

            if (name.StartsWith(Path.Combine("provisioning", "provsubdir"), StringComparison.OrdinalIgnoreCase))
                return false;

            if (Path.GetFileName(name).Equals("web.config", StringComparison.OrdinalIgnoreCase))
                return false;

            var isMyFile = base.IsMyFile(name);
            if (isMyFile)
            {
                if (name.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase) ||
                    name.EndsWith(".aspx.cs", StringComparison.OrdinalIgnoreCase))
                    isMyFile = false;
            }

            if (isMyFile)
                Owner.Log.LogInformation("prov file {Filename} found", name);

            return isMyFile;
        }
    }
}
