/*
 * Selects whether setup restores from a backup or uses a config file.
 */
namespace PostInstall;

public enum SetupType {
	BackupRestore,
	UseConfigFile,
}
