/*
 * Asks whether to set up from a configuration file or to restore a backup, and stores the chosen
 * SetupType. Each option's Transition carries the same SetupType as its value. Choosing a
 * configuration-file install outside the web tool clears the stored answers to this question and
 * to WebOrConsole in the setup configuration.
 */
using PostInstall.DataProviders;
using System.Linq;

namespace PostInstall
{
    /// <summary>
    /// Provides logic for requesting the setup configuration type.
    /// </summary>
    internal sealed class InstallNewOrRestoreBackupRequest : RequestBase
    {
        private readonly OptionSelector<SetupType> optionSelector;

        public InstallNewOrRestoreBackupRequest(IDataProviderFactory dataProviderFactory, bool isManualInputAllowed) : base("InstallationType")
        {
            IsManualInputAllowed = isManualInputAllowed;
            optionSelector = dataProviderFactory.CreateOptionSelector<SetupType>(Strings.Get("SELECT_INSTALLATION_TYPE"), 1);
            // The third option, code new, is hidden on the UI but carries the same value and
            // transition as config.
            optionSelector.Options = new Option<SetupType>[]
            {
                new Option<SetupType>
                {
                    SelectedValue = SetupType.UseConfigFile,
                    Text = Strings.Get("FROM_CONFIGURATION_SETUP_FILE"),
                    Transition = SetupType.UseConfigFile,
                    Code = "config"
                },
                new Option<SetupType>
                {
                    SelectedValue = SetupType.BackupRestore,
                    Text = Strings.Get("RESTORE_BACKUP"),
                    Transition = SetupType.BackupRestore,
                    Code = "restore"
                },
                new Option<SetupType>
                {
                    SelectedValue = SetupType.UseConfigFile,
                    Text = Strings.Get("FROM_CONFIGURATION_SETUP_FILE"),
                    Transition = SetupType.UseConfigFile,
                    HiddenOnUi = true,
                    Code = "new"
                }
            };
        }

        public override object? CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
        {
            return StdRequestResults.NotSkipRequest;
        }

        public override object RequestData(IConsoleWrapper consoleWrapper, SetupSettings settings, string? defaultValue)
        {
            return optionSelector.RequestData(settings, defaultValue, selectedOption => SetOption(settings, selectedOption));
        }

        private static void SetOption(SetupSettings settings, Option<SetupType> option)
        {
            settings.SetupType = option.SelectedValue;
            // Runs only for a config-file install outside the web tool; entries are matched by
            // exact, case-sensitive code.
            if (settings.InstallFromConfig && !settings.WebConfigTool)
            {
                // Only the first entry with each code is cleared, and a missing entry is simply
                // ignored.
                var installationTypeOption = settings.SetupConfig.Options.FirstOrDefault(o => string.Equals(o.Code, "InstallationType", System.StringComparison.Ordinal));
                if (installationTypeOption != null)
                {
                    installationTypeOption.Answer = null;
                }

                var webConfigOption = settings.SetupConfig.Options.FirstOrDefault(o => string.Equals(o.Code, "WebOrConsole", System.StringComparison.Ordinal));
                if (webConfigOption != null)
                {
                    webConfigOption.Answer = null;
                }
            }
        }
    }
}
