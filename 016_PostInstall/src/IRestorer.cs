/*
 * Copies data from loaded backup settings into setup settings, using the backup file path and
 * password.
 */
namespace PostInstall;

public interface IRestorer {
	void CopyBackupDataToSetupSettings(BackupSettings backupSettings, SetupSettings setupSettings, string backupFilePath, string backupPassword);
}
