/*
 * Fills the operator's email address from a backup, from the first extension in the answers file,
 * or by prompting. CheckBeforeRequest tries the backup value first and then the config value,
 * accepting each only when the email provider's Validate reports no error. RequestData prompts,
 * offering the currently stored address as the suggestion.
 */
using PostInstall.DataProviders;

namespace PostInstall;

internal sealed class OperatorEmailRequest : RequestBase
{
    private readonly EmailProvider emailProvider;

    public OperatorEmailRequest(IDataProviderFactory dataProviderFactory)
        : base("OperatorEmail")
    {
        emailProvider = dataProviderFactory.CreateEmailProvider(null, Strings.Get("OPERATOR_EMAIL_ADDRESS"), true, 254);
    }

    public override dynamic CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
    {
        var mcwSettings = settings.SetupConfig.ManagementConsoleWizardSettings;
        // A restored address is reported only if it still passes validation; an invalid one falls
        // through to the config check.
        if (mcwSettings.RestoredFromBackupFields.GetIsRestoredFromBackup<string?>(s => s.OperatorExtensionEmailAddress))
        {
            if (emailProvider.Validate(mcwSettings.OperatorExtensionEmailAddress) is null)
            {
                console.WriteLine($"{Strings.Get("OPERATOR_EMAIL_ADDRESS")} {mcwSettings.OperatorExtensionEmailAddress}");
                return null;
            }
        }

        if (settings.InstallFromConfig)
        {
            // The first extension in the answers file is taken as the operator's. A missing or
            // empty Extensions list leaves operatorExtension null, which the null-conditional
            // check below handles.
            var operatorExtension = settings.SetupConfig.Extensions?.FirstOrDefault()!;
            if (operatorExtension?.EmailAddress is not null
                && emailProvider.Validate(operatorExtension.EmailAddress) is null)
            {
                mcwSettings.OperatorExtensionEmailAddress = operatorExtension.EmailAddress;
                console.WriteLine($"{Strings.Get("OPERATOR_EMAIL_ADDRESS")} {mcwSettings.OperatorExtensionEmailAddress}");
                return null;
            }
        }

        return StdRequestResults.NotSkipRequest;
    }

    public override dynamic RequestData(IConsoleWrapper console, SetupSettings settings, string? existingAnswer)
    {
        var mcws = settings.SetupConfig.ManagementConsoleWizardSettings;
        // The stored address, such as a restored one that failed validation, is offered as the
        // default answer.
        emailProvider.SuggestedValue = mcws.OperatorExtensionEmailAddress;
        return emailProvider.RequestData(existingAnswer, value =>
        {
            mcws.OperatorExtensionEmailAddress = value;
            return null;
        });
    }
}
