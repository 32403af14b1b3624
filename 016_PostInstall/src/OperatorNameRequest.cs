/*
 * One class serves both the operator's first and last name: the request code passed at
 * construction decides which prompt is shown and which setting is read and written.
 * CheckBeforeRequest skips the question on fresh installs and, for answers-file installs, copies
 * valid names from the first configured extension. RequestData prompts with the stored name as the
 * suggestion, and Validate accepts blank names but caps their length at MaxLength.
 */
using PostInstall.DataProviders;

namespace PostInstall;

/// <summary>
/// Ввод имени администратора
/// </summary>
internal sealed class OperatorNameRequest : RequestBase
{
    /// <summary>
    /// The max allowed name length
    /// </summary>
    public const int MaxLength = 50;

    private readonly StringProvider stringProvider;

    public OperatorNameRequest(IDataProviderFactory dataProviderFactory, string requestCode)
        : base(requestCode)
    {
        // Only the exact code "OperatorFirstName" selects the first-name prompt; any other code is
        // treated as the last name.
        stringProvider = dataProviderFactory.CreateStringProvider(null, IsFirstName(requestCode) ? Strings.Get("FIRST_NAME_PROMPT") : Strings.Get("LAST_NAME_PROMPT"));
    }

    public override dynamic? CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
    {
        // Если первичная установка
        if (settings.SetupType == SetupType.FreshInstall)
        {
            // On a fresh install neither name is asked for, and nothing is written here.
            return null;
        }

        // Если установка из конфигурации
        if (settings.InstallFromConfig)
        {
            var operatorExtension = settings.SetupConfig.Extensions?.FirstOrDefault()!;
            // Each name is copied only if it is present and within MaxLength. An invalid name
            // leaves the existing setting untouched, and null is returned in both cases.
            if (operatorExtension?.FirstName is not null
                && Validate(operatorExtension.FirstName) is null)
            {
                settings.SetupConfig.ManagementConsoleWizardSettings.OperatorExtensionFirstName = operatorExtension.FirstName;
            }

            if (operatorExtension?.LastName is not null
                && Validate(operatorExtension.LastName) is null)
            {
                settings.SetupConfig.ManagementConsoleWizardSettings.OperatorExtensionLastName = operatorExtension.LastName;
            }

            return null;
        }

        return StdRequestResults.NotSkipRequest;
    }

    public override dynamic RequestData(IConsoleWrapper console, SetupSettings settings, string? existingAnswer)
    {
        var mcws = settings.SetupConfig.ManagementConsoleWizardSettings;
        // The same field is used for the suggestion and for the write-back below, chosen again by
        // the request code.
        stringProvider.SuggestedValue = IsFirstName(RequestCode) ? mcws.OperatorExtensionFirstName : mcws.OperatorExtensionLastName;
        return stringProvider.RequestData(existingAnswer, value =>
        {
            if (IsFirstName(RequestCode))
            {
                mcws.OperatorExtensionFirstName = value;
            }
            else
            {
                mcws.OperatorExtensionLastName = value;
            }
            return null;
        }, Validate);
    }

    private static Repeat? Validate(string value)
    {
        // Blank or whitespace-only input is accepted, which makes the name optional.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Length counts UTF-16 chars. A 50-char name is accepted, while 51 chars return a Repeat
        // with the limit as its "value" parameter.
        if (value.Length > MaxLength)
        {
            var message = "VALUE_CAN_NOT_BE_LONGER";
            var messageParameters = new { value = MaxLength };
            return new Repeat(message, messageParameters);
        }

        return null;
    }

    /// <summary>
    /// string.Equals without a comparison argument is ordinal and case-sensitive, so
    /// "operatorFirstName" counts as a last-name code.
    /// </summary>
    private static bool IsFirstName(string requestCode) => string.Equals(requestCode, "OperatorFirstName");
}
