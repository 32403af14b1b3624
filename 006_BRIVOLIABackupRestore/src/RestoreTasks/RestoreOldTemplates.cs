/*
 * Restores custom phone templates from the backup's templates\phones folder into a CustomTemplates
 * folder under the current provisioning folder. Any file whose name also exists among the standard
 * phone templates is skipped.
 */
using _BRIVOLIA.Filesystem.Local;
using System.IO;

namespace _BRIVOLIA.BackupRestore.RestoreTasks
{
    internal class RestoreOldTemplates : RestoreFolderTask
    {
        private FsFolder _stdTemplates;
        /// <summary>
        /// Cached once found. While the standard folder cannot be opened it stays null and is
        /// looked up again on every call.
        /// </summary>
        private FsFolder StandardTemplates
        {
            get
            {
                if (_stdTemplates == null)
                    _stdTemplates = Owner.Folders.Templates?.OpenSubfolder("phones");

                return _stdTemplates;
            }
        }
        public RestoreOldTemplates(_brivoliaRestore owner, params _BRIVOLIA.Tasks.BaseTask[] dependsOn)
            : base(owner,
                  "Restoring old custom templates",
                  "templates",
                  () => false,
                  () =>
                  {
                      // When the PROVISIONING_FOLDER parameter is absent, an empty subfolder name
                      // is used instead.
                      var prov = owner.PhoneSystemRoot.GetParameterValue("PROVISIONING_FOLDER") ?? "";
                      return owner.Folders.ProvisioningAndFirmware?.OpenSubfolder(prov)?.CreateSubfolder("CustomTemplates");
                  },
                  dependsOn)
        {

        }

        public override bool IsMyFile(string name)
        {
            // Does not call base.IsMyFile, so the extension filter does not apply here, and
            // without the standard folder nothing is restored. An entry such as
            // templates\phones\x.cfg is taken only if the standard phones folder has no x.cfg, and
            // it lands in CustomTemplates\phones.
            if (StandardTemplates != null)
            {
                var dirName = Path.GetDirectoryName(name) + Path.DirectorySeparatorChar;
                var stdPath = Path.Combine("templates", "phones") + Path.DirectorySeparatorChar;
                if (dirName.StartsWith(stdPath, System.StringComparison.OrdinalIgnoreCase))
                {
                    var filePart = Path.GetFileName(name);
                    return !StandardTemplates.FileExists(filePart);
                }
            }

            return false;
        }
    }
}
