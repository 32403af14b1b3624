/*
 * Asks for the company name shown on the licence and stores it in the wizard settings. A value
 * restored from backup is kept without prompting, provided it passes the same validation as typed
 * input. Otherwise the stored value is offered as the suggestion.
 */
using PostInstall.DataProviders;

namespace PostInstall
{
    /// <summary>
    /// Provides logic for requesting license's company name from user.
    /// </summary>
    internal sealed class LicenseCompanyNameRequest : RequestBase
    {
        private readonly StringProvider stringProvider;
        /// <summary>
        /// Longest accepted answer: a 51-character name is refused with VALUE_CAN_NOT_BE_LONGER,
        /// with the limit 50 as its value.
        /// </summary>
        private const int MaxLength = 50;

        public LicenseCompanyNameRequest(IDataProviderFactory dataProviderFactory) : base("LicenseCompanyName")
        {
            stringProvider = dataProviderFactory.CreateStringProvider(Strings.Get("COMPANY_NAME"), null);
        }
        
        public override object? CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
        {
            // Keep previous filled values
            var mcws = settings.SetupConfig.ManagementConsoleWizardSettings;
            if (mcws.RestoredFromBackupFields.GetIsRestoredFromBackup(s => s.LicenseCompanyName)
                && Validate(mcws.LicenseCompanyName) == null)
            {
                return null;
            }

            return StdRequestResults.NotSkipRequest;
        }

        public override object RequestData(IConsoleWrapper console, SetupSettings settings, string? existingValue)
        {
            var mcws = settings.SetupConfig.ManagementConsoleWizardSettings;
            // Set on every call, so the suggestion always mirrors the current stored value, which
            // may be null.
            stringProvider.SuggestedValue = mcws.LicenseCompanyName;
            return stringProvider.RequestData(existingValue, value =>
            {
                mcws.LicenseCompanyName = value;
                return null;
            }, Validate);
        }

        private Repeat? Validate(string? value)
        {
            // Null, empty or whitespace-only text repeats the question as an undefined answer for
            // this request code.
            if (string.IsNullOrWhiteSpace(value))
            {
                return Repeat.UndefinedAnswer(RequestCode);
            }

            if (value!.Length > MaxLength)
            {
                var messageCode = "VALUE_CAN_NOT_BE_LONGER";
                var args = new {value = MaxLength};
                return new Repeat(messageCode, args);
            }

            return null;
        }
    }
}
