/*
 * Reads BackupSettings from the backup file at a path, using the given password.
 */
namespace PostInstall.Services.BackupSettingsLoading;

public interface IBackupSettingsLoader {
	BackupSettings Load(string pathToFile, string password);
}
