/*
 * Asks for the licence phone number and stores it in the wizard settings. The rules match the
 * other licence fields: the value must be non-blank and at most 50 characters. A restored value
 * that passes them is kept without prompting.
 */
using PostInstall.DataProviders;

namespace PostInstall
{
    internal sealed class LicensePhoneRequest : RequestBase
    {
        private readonly StringProvider stringProvider;
        /// <summary>
        /// A 51-character number is refused with VALUE_CAN_NOT_BE_LONGER and 50 as its value.
        /// </summary>
        private const int MaxLength = 50;

        public LicensePhoneRequest(IDataProviderFactory dataProviderFactory) : base("LicensePhone")
        {
            stringProvider = dataProviderFactory.CreateStringProvider(Strings.Get("LICENSE_PHONE_PROMPT"), null);
        }

        public override object? CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
        {
            // Keep previous filled values
            var mcws = settings.SetupConfig.ManagementConsoleWizardSettings;
            if (mcws.RestoredFromBackupFields.GetIsRestoredFromBackup(s => s.LicensePhone)
                && Validate(mcws.LicensePhone) == null)
            {
                return null;
            }

            return StdRequestResults.NotSkipRequest;
        }

        public override object RequestData(IConsoleWrapper console, SetupSettings settings, string? existingValue)
        {
            var mcws = settings.SetupConfig.ManagementConsoleWizardSettings;
            stringProvider.SuggestedValue = mcws.LicensePhone;
            // The licence heading is normally shown by the contact-name step, which skips its
            // prompt when a valid contact name was restored. This step tests only the restored
            // flag, not validity, and otherwise resets the greeting to null so an earlier call's
            // setting does not linger.
            if (mcws.RestoredFromBackupFields.GetIsRestoredFromBackup(s => s.LicenseContactName))
            {
                stringProvider.Greetings = Strings.Get("LICENSE_PRAMS_REQUEST");
            }
            else
            {
                stringProvider.Greetings = null;
            }
            return stringProvider.RequestData(existingValue, value =>
            {
                mcws.LicensePhone = value;
                return null;
            }, Validate);
        }

        private Repeat? Validate(string? value)
        {
            // Blank or whitespace-only input repeats the question as undefined for this request
            // code.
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
