/*
 * Loads the configuration server Settings; Load takes no arguments, so the source is fixed by the
 * implementation.
 */
namespace PostInstall.Services.ConfigurationServerSettings;

public interface IConfigurationServerSettingsProvider {
	Settings Load();
}
