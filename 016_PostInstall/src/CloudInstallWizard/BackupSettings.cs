/*
 * Mutable settings for a backup restore; both strings start null and the license flag starts
 * false.
 */
namespace CloudInstallWizard
{
    public class BackupSettings
    {
        public string PathToBackup { get; set; } = null;
        public string LicenseKey { get; set; } = null;

        public bool LicenseFoundInBackup { get; set; } = false;
    }
}
