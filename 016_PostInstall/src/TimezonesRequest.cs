/*
 * Lets the operator pick a time zone from Timezones.AllTimezones and stores the chosen Id and
 * Offset in ManagementConsoleWizardSettings. If the time zone was restored from backup and its Id
 * matches an option, CheckBeforeRequest stores it and returns null, skipping the prompt. Otherwise
 * RequestData suggests the stored TimezoneId as its 1-based option number before the selector
 * prompts.
 */
using GenericUtilsNet.Directories;
using System.Linq;
using System.Linq.Expressions;

namespace PostInstall;

using PostInstall.DataProviders;
using System;
using System.Globalization;

internal sealed class TimezonesRequest : RequestBase
{
    private readonly OptionSelector<Timezone> optionSelector;

    public TimezonesRequest(IDataProviderFactory dataProviderFactory) : base("Timezone")
    {
        optionSelector = dataProviderFactory.CreateOptionSelector<Timezone>(Strings.Get("SELECT_TIMEZONE_REQUEST"));
        // Code is set to the time zone Id, so a stored TimezoneId can be matched against option
        // codes as well as values.
        optionSelector.Options = Timezones.AllTimezones.Select(t => new Option<Timezone>
        {
            Code = t.Value.Id,
            SelectedValue = t.Value,
            Text = t.Value.Name,
        }).ToArray();
    }

    public override object CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
    {
        if (settings.SetupConfig.ManagementConsoleWizardSettings.RestoredFromBackupFields.GetIsRestoredFromBackup(s => s.TimezoneId))
        {
            // A restored Id with no matching option falls through to NotSkipRequest, so the
            // operator is asked.
            var option = optionSelector.Options.FirstOrDefault(o => string.Equals(o.SelectedValue.Id, settings.SetupConfig.ManagementConsoleWizardSettings.TimezoneId));
            if (option != null)
            {
                SetOption(settings, option);

                return null;
            }
        }

        return StdRequestResults.NotSkipRequest;
    }

    public override object RequestData(IConsoleWrapper console, SetupSettings settings, string existingAnswer)
    {
        // The suggestion is computed only while SuggestedValue is empty, so later calls keep the
        // first suggestion.
        if (string.IsNullOrEmpty(optionSelector.SuggestedValue) && !string.IsNullOrEmpty(settings.SetupConfig.ManagementConsoleWizardSettings.TimezoneId))
        {
            var optionIndex = Array.FindIndex(optionSelector.Options, o => string.Equals(o.Code, settings.SetupConfig.ManagementConsoleWizardSettings.TimezoneId, StringComparison.Ordinal));
            if (optionIndex >= 0)
            {
                // Suggestions are 1-based positions, so an Id found at index 4 is suggested as
                // "5".
                optionSelector.SuggestedValue = (optionIndex + 1).ToString(CultureInfo.InvariantCulture);
            }
        }
        return optionSelector.RequestData(settings, existingAnswer, selectedOption => SetOption(settings, selectedOption));
    }

    private static void SetOption(SetupSettings settings, Option<Timezone> option)
    {
        var timezoneSelectedItem = option.SelectedValue;
        settings.SetupConfig.ManagementConsoleWizardSettings.TimezoneId = timezoneSelectedItem.Id;
        settings.SetupConfig.ManagementConsoleWizardSettings.TimezoneOffset = timezoneSelectedItem.Offset;
    }
}
