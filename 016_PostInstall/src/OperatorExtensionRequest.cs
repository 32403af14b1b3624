/*
 * Settles the operator's extension number. It takes the number from a backup or from the first
 * extension of the answers file when ExtensionNumberProvider.ValidateExtensionNumber reports no
 * error, and prompts otherwise. On the config path it also copies the operator's names, email and
 * password from the same extension. When prompting, RequestData suggests the lowest number of the
 * configured extension length.
 */
using Microsoft.Extensions.Logging;
using PostInstall.DataProviders;
using PostInstall.Services;
using PostInstall.Services.PasswordGeneration;

namespace PostInstall;

/// <summary>
/// Ввод номера внутреннего номера Оператора с валидацией использования или доступности
/// для использования занять в случае, если он занят
/// </summary>
internal sealed class OperatorExtensionRequest : RequestBase
{
    /// <summary>
    /// The password generation service.
    /// </summary>
    private IPasswordGenerationService passwordGenerationService;
    private readonly ExtensionNumberProvider extensionNumberProvider;

    public OperatorExtensionRequest(IDataProviderFactory dataProviderFactory, IPasswordGenerationService passwordGenerationService)
        : base("OperatorExtension")
    {
        this.passwordGenerationService = passwordGenerationService;
        // CheckBeforeRequest prints these same two strings when it settles the number without
        // prompting.
        extensionNumberProvider = dataProviderFactory.CreateExtensionNumberProvider(Strings.Get("OPERATOR_EXTENSION_COMMENT"), Strings.Get("OPERATOR_EXTENSION"));
    }

    public override dynamic CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
    {
        // Get the setup config.
        var mcwSettings = settings.SetupConfig.ManagementConsoleWizardSettings;

        // If restored from backup and valid
        if (mcwSettings.RestoredFromBackupFields.GetIsRestoredFromBackup<string?>(s => s.OperatorExtension)
            && ExtensionNumberProvider.ValidateExtensionNumber(settings, mcwSettings.OperatorExtension) is null)
        {
            console.WriteLine(Strings.Get("OPERATOR_EXTENSION_COMMENT"));
            console.WriteLine($"{Strings.Get("OPERATOR_EXTENSION")} {mcwSettings.OperatorExtension}");

            // Reached only when the number was restored and still validates; an invalid restored
            // number falls through to the config or prompt path.
            return null;
        }

        // If installing from configuration.
        if (settings.InstallFromConfig)
        {
            // Get operator extension.
            var operatorExtension = settings.SetupConfig.Extensions?.FirstOrDefault()!;

            // If operator extension is not null and valid.
            if (operatorExtension?.Number is not null
                && ExtensionNumberProvider.ValidateExtensionNumber(settings, operatorExtension.Number) is null)
            {
                // Set the operator extension.
                mcwSettings.OperatorExtension = operatorExtension.Number;

                // Set the operator first name.
                mcwSettings.OperatorExtensionFirstName = operatorExtension.FirstName;

                // Set the operator last name.
                mcwSettings.OperatorExtensionLastName = operatorExtension.LastName;

                // Set the operator email address and password.
                mcwSettings.OperatorExtensionEmailAddress = operatorExtension.EmailAddress;
                // The password comes from the custom parameter named exactly
                // "SERVICES_ACCESS_PASSWORD", using an ordinal, case-sensitive match. When the
                // extension has no CustomParameters or no such entry, the password service's
                // DefaultPassword is used. It is set before the next step, which copies it into
                // the extension's webclient password.
                mcwSettings.OperatorExtensionPassword = operatorExtension.CustomParameters?.FirstOrDefault(e => string.Equals(e.Name, "SERVICES_ACCESS_PASSWORD", StringComparison.Ordinal))?.Value ?? passwordGenerationService.DefaultPassword();

                // Set the operator webclient password.
                operatorExtension.WebclientPassword = mcwSettings.OperatorExtensionPassword;

                console.WriteLine(Strings.Get("OPERATOR_EXTENSION_COMMENT"));
                console.WriteLine($"{Strings.Get("OPERATOR_EXTENSION")} {mcwSettings.OperatorExtension}");

                // Only the number was validated on this path; the names and email were copied as
                // they are.
                return null;
            }
        }

        return StdRequestResults.NotSkipRequest;
    }

    /// <summary>
    /// Запрашивает въод внутреннего номера
    /// </summary>
    /// <param name="console">Окно консоли</param>
    /// <param name="settings">Настройки установщика</param>
    /// <param name="existingAnswer">Уже тведенное значение (для восстановления)</param>
    /// <returns>null - ввод успешен, иное - повтор запроса</returns>
    public override dynamic RequestData(IConsoleWrapper console, SetupSettings settings, string? existingAnswer)
    {
        // The suggestion is built only when none is set yet, so it is computed on the first prompt
        // and then kept.
        if (string.IsNullOrEmpty(extensionNumberProvider.SuggestedValue))
        {
            // The suggestion is "1" followed by ExtensionLength − 1 zeros; for example, length 3
            // gives "100" and length 5 gives "10000". ExtensionLength must be at least 1, because
            // a negative count makes the String constructor throw.
            extensionNumberProvider.SuggestedValue = $"1{new String('0', settings.SetupConfig.ManagementConsoleWizardSettings.ExtensionLength - 1)}";
        }

        // The provider receives the settings along with the answer. The callback stores the
        // accepted number and returns null, the success result.
        return extensionNumberProvider.RequestData(settings, existingAnswer, value => { settings.SetupConfig.ManagementConsoleWizardSettings.OperatorExtension = value; return null; });
    }
}
