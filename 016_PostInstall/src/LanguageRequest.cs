/*
 * Selects the system language from Language.Languages and stores its Id in the wizard settings. A
 * language restored from backup is applied without asking if it matches a known option. A backup
 * install with nothing usable restored falls back to the option coded EN. Otherwise the stored
 * language, if any, is preselected by its position in the list.
 */
using PostInstall.DataProviders;
using System;
using System.Globalization;
using System.Linq;
using Version = System.Version;

namespace PostInstall
{
    /// <summary>
    /// Provides logic for requesting system language from user.
    /// </summary>
    internal sealed class LanguageRequest : RequestBase
    {
        private readonly OptionSelector<Language> optionSelector;

        public LanguageRequest(IDataProviderFactory dataProviderFactory) : base("Language")
        {
            optionSelector = dataProviderFactory.CreateOptionSelector<Language>(Strings.Get("SELECT_SYSTEMLANGUAGE_REQUEST"));
            optionSelector.Options = Language.Languages.Select(t => new Option<Language>
            {
                Code = t.Value.Id,
                SelectedValue = t.Value,
                Text = t.Value.Name,
                Transition = null
            }).ToArray();
        }

        public override object? CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
        {
            var mcws = settings.SetupConfig.ManagementConsoleWizardSettings;
            // Matched by Id with an ordinal, case-sensitive comparison; an unknown restored Id
            // falls through to the checks below.
            if (mcws.RestoredFromBackupFields.GetIsRestoredFromBackup(s => s.SystemLanguage))
            {
                var option = optionSelector.Options?.FirstOrDefault(o => string.Equals(o.SelectedValue.Id, mcws.SystemLanguage, StringComparison.Ordinal));
                if (option != null)
                {
                    SetOption(settings, option);
                    return null;
                }
            }

            if (settings.InstallFromBackup)
            {
                SetOption(settings, optionSelector.Options.FirstOrDefault(x => x.Code.Equals("EN", StringComparison.Ordinal)));
                return null;
            }
            return StdRequestResults.NotSkipRequest;
        }

        public override object RequestData(IConsoleWrapper console, SetupSettings settings, string? existingAnswer)
        {
            var mcws = settings.SetupConfig.ManagementConsoleWizardSettings;
            if (string.IsNullOrEmpty(optionSelector.SuggestedValue)
                && !string.IsNullOrEmpty(mcws.SystemLanguage))
            {
                // The suggestion is the 1-based position, not the code: if the stored Id matches
                // the third option, the suggested answer is 3. With no match it stays empty.
                var index = Array.FindIndex(optionSelector.Options, o => string.Equals(o.Code, mcws.SystemLanguage, StringComparison.Ordinal));
                if (index >= 0)
                {
                    optionSelector.SuggestedValue = (index + 1).ToString(CultureInfo.InvariantCulture);
                }
            }

            return optionSelector.RequestData(settings, existingAnswer, selectedOption => SetOption(settings, selectedOption));
        }

        private static void SetOption(SetupSettings settings, Option<Language> option)
        {
            // Only the Id is stored, the same key the checks above compare against.
            settings.SetupConfig.ManagementConsoleWizardSettings.SystemLanguage = option.SelectedValue.Id;
        }
    }
}
