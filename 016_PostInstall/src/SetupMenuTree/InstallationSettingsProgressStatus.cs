/*
 * Tells the settings input flow whether to continue or stop.
 */
namespace PostInstall.SetupMenuTree;

public enum InstallationSettingsProgressStatus {
	Continue,
	Stop
}
