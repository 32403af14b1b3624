/*
 * Restores the certificates folder like any other folder, except that one .pfx file in a fixed
 * subfolder is always left out.
 */
using _BRIVOLIA.Filesystem.Local;
using System;
using System.IO;

namespace _BRIVOLIA.BackupRestore.RestoreTasks
{
    internal class RestoreCertificatesTask : RestoreFolderTask
    {
        public RestoreCertificatesTask(_brivoliaRestore owner, string name, string destDir, Func<bool> skipTask, Func<FsFolder> getTarget, params _BRIVOLIA.Tasks.BaseTask[] dependsOn) 
            : base(owner, name, destDir, skipTask, getTarget, dependsOn)
        {
        }

        public override bool IsMyFile(string name)
        {
            if (!base.IsMyFile(name))
                return false;

            // The leading separator makes the subfolder name match only as a whole segment, so a
            // .pfx with the same name elsewhere is still restored.
            if (name.EndsWith(Path.DirectorySeparatorChar + Path.Combine("Apple", "aps_production.pfx"), StringComparison.OrdinalIgnoreCase))
                return false;

            return true;
        }
    }
}
