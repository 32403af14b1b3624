/*
 * Asks for the operator voicemail extension and stores it in
 * ManagementConsoleWizardSettings.VoicemailExtension. A value restored from backup that passes
 * Validate skips the prompt. Otherwise a suggestion is built once, and each typed value goes
 * through Validate before it is stored.
 */
using GenericUtilsNet.Directories;
using System.Linq.Expressions;
using System;

namespace PostInstall;

using PostInstall.DataProviders;

internal sealed class VoicemailExtensionReqeust : RequestBase
{
    private readonly ExtensionNumberProvider extensionNumberProvider;

    public VoicemailExtensionReqeust(IDataProviderFactory dataProviderFactory) : base("OperatorVoicemail")
    {
        extensionNumberProvider = dataProviderFactory.CreateExtensionNumberProvider(Strings.Get("VOICEMAIL_EXTENSION_REQUEST"), Strings.Get("VOICEMAIL_EXTENSION_PROMPT"));
    }

    public override object CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
    {
        var mcws = settings.SetupConfig.ManagementConsoleWizardSettings;
        if (mcws.RestoredFromBackupFields.GetIsRestoredFromBackup(s => s.VoicemailExtension) &&
            Validate(settings, mcws.VoicemailExtension) == null)
        {
            return null;
        }

        return StdRequestResults.NotSkipRequest;
    }

    public override object RequestData(IConsoleWrapper console, SetupSettings settings, string existingValue)
    {
        var mcws = settings.SetupConfig.ManagementConsoleWizardSettings;
        // Built only once, so a suggestion already set survives later calls.
        if (string.IsNullOrEmpty(extensionNumberProvider.SuggestedValue))
        {
            var country = Countries.GetCountry(mcws.CountryName);
            if (string.IsNullOrEmpty(country?.VoicemailNo))
            {
                // With no country voicemail number, the suggestion falls back to the stored
                // extension, which may itself be empty.
                extensionNumberProvider.SuggestedValue = mcws.VoicemailExtension;
            }
            else
            {
                // Repeats the first character of the country's voicemail number ExtensionLength
                // times; for example a leading "8" with length 3 gives "888".
                extensionNumberProvider.SuggestedValue = new string(country.VoicemailNo[0], mcws.ExtensionLength);
            }
        }

        return extensionNumberProvider.RequestData(settings, existingValue, value =>
        {
            var validationResult = Validate(settings, value);
            // An invalid value returns its Repeat to the provider and is not stored; null signals
            // acceptance after storing.
            if (validationResult != null)
            {
                return validationResult;
            }

            mcws.VoicemailExtension = value;

            return null;
        });
    }

    /// <summary>
    /// Runs the shared extension checks first, then the voicemail-specific rule; null means the
    /// value is valid.
    /// </summary>
    private static Repeat Validate(SetupSettings settings, string value)
    {
        var commonValidationResult = ExtensionNumberProvider.ValidateExtensionNumber(settings, value);
        if (commonValidationResult != null)
        {
            return commonValidationResult;
        }

        // Case-insensitive comparison, so the voicemail and operator extensions must differ beyond
        // letter case.
        if (string.Equals(settings.SetupConfig.ManagementConsoleWizardSettings.OperatorExtension, value, StringComparison.OrdinalIgnoreCase))
        {
            return new Repeat("VOICEMAIL_EXTENSION_SHOULD_NOT_BE_EQUAL_TO_OPERATOR_EXTENSION", null);
        }

        return null;
    }
}
