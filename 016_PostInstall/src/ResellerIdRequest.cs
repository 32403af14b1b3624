/*
 * Gets the optional reseller ID for the license. Installs from backup skip it, and a license
 * already linked to a reseller only reports that reseller. Otherwise the user types an ID, which
 * Validate accepts when it is empty or an integer that the reseller name provider resolves to a
 * name. The accepted text is stored as LicenseResellerId.
 */
using PostInstall.DataProviders;
using PostInstall.Services;
using PostInstall.Services.ResellerName;

namespace PostInstall;

/// <summary>
/// Проверка и ввод номера реселлера
/// </summary>
internal sealed class ResellerIdRequest : RequestBase
{
    private IResellerNameProvider resellerNameProvider;
    private readonly StringProvider stringProvider;

    public ResellerIdRequest(IDataProviderFactory dataProviderFactory, IResellerNameProvider resellerNameProvider)
        : base("ResellerId")
    {
        // The reseller name provider
        this.resellerNameProvider = resellerNameProvider;
        stringProvider = dataProviderFactory.CreateStringProvider(null, Strings.Get("RESELLER_ID_PROMPT"));
    }

    public override dynamic CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
    {
        // Если это установка из бекапа
        if (settings.InstallFromBackup)
        {
            // A backup install skips the question entirely and leaves LicenseResellerId as it is.
            return null;
        }

        return StdRequestResults.NotSkipRequest;
    }

    /// <summary>
    /// Запрашивает ввод ID реселлера
    /// </summary>
    /// <param name="console">Окно консоли</param>
    /// <param name="settings">Настройки установщика</param>
    /// <param name="existingValue">Уже тведенное значение (для восстановления)</param>
    /// <returns>null - ввод успешен, иное - повтор запроса</returns>
    public override dynamic RequestData(IConsoleWrapper console, SetupSettings settings, string? existingValue)
    {
        // Get the license reseller name.
        if (!string.IsNullOrEmpty(settings.SetupConfig.ManagementConsoleWizardSettings.LicenseResellerName))
        {
            // Log.
            console.WriteLine(string.Format(Strings.Get("LICENSE_IS_CONNECTED_TO_RESELLER"), settings.LicenseKey, settings.SetupConfig.ManagementConsoleWizardSettings.LicenseResellerName));

            // Return null.
            return null;
        }

        // Validation gets the live settings so that the ERP retry flag applies. The store callback
        // keeps the text exactly as typed.
        return stringProvider.RequestData(existingValue, value => { settings.SetupConfig.ManagementConsoleWizardSettings.LicenseResellerId = value; return null; }, value => Validate(settings, value));
    }

    /// <summary>
    /// Метод проверяет полученное значение
    /// </summary>
    /// <param name="settings">настройки установщика</param>
    /// <param name="value">полученное значение</param>
    /// <returns>null - ошибки нет, иначе - сообщение</returns>
    private Repeat? Validate(SetupSettings settings, string value)
    {
        // An empty ID is accepted without contacting the provider, which makes the ID optional.
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        // int.TryParse with default settings accepts a leading sign and surrounding whitespace, so
        // " 42 " passes. Input such as "abc" or "4.2" gets SHOULD_BE_EMPTY_OR_INTEGER.
        if (!int.TryParse(value, out var resellerId))
        {
            return new Repeat("SHOULD_BE_EMPTY_OR_INTEGER", messageParameters: null);
        }

        // The lookup is waited on by blocking on Result, so a failed task surfaces as an
        // AggregateException. Only one that wraps a GetResellerException is turned into a message;
        // other failures propagate.
        try
        {
            // If no reseller found in erp, fail
            if (resellerNameProvider.GetResellerName(resellerId, settings.ShouldRetryCallsToErp).Result is null)
            {
                var message = "RESELLER_NOT_FOUND";
                var messageParameters = new { value = resellerId };
                // The parsed number, for example 42, is passed to the message as its "value"
                // parameter.
                return new Repeat(message, messageParameters);
            }
        }
        catch (AggregateException e) when (e.InnerException is GetResellerException getResellerException)
        {
            var message = "ERROR_RECEIVING_RESELLER_NAME";
            var messageParameters = new { value = getResellerException.Message };
            return new Repeat(message, messageParameters);
        }

        // Reached only when the provider returned a name for the ID.
        return null;
    }
}
