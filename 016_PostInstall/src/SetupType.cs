/*
 * Selects whether setup restores from a backup or uses a config file.
 */
namespace PostInstall;

public enum SetupType {
	BackupRestore,
	UseConfigFile,
	Main,
	ManagementConsole,
	FirstInstallation,
	FreshInstall,
	Full,
	NewSetup,
	UpdateSetup,
	NewPbx = UseConfigFile,
	Restore = BackupRestore,
}
