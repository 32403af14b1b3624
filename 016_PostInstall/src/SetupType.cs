/*
 * Selects whether setup restores from a backup or uses a config file.
 */
namespace PostInstall;

public enum SetupType {
	BackupRestore,
	UseConfigFile,
	NewPbx = UseConfigFile,
	Restore = BackupRestore,
	Main,
	ManagementConsole,
	FirstInstallation,
	FreshInstall,
	Full,
	NewSetup,
	UpdateSetup,
}
