/*
 * Asks for the name of the person filling in the licence and stores it in the wizard settings. It
 * carries the LICENSE_PRAMS_REQUEST greeting that introduces the licence questions. A restored
 * value that passes validation is kept without prompting; otherwise the prompt suggests the stored
 * value.
 */
using PostInstall.DataProviders;

namespace PostInstall
{
    /// <summary>
    /// Provides logic for requesting name of a person who fills license field in BRIVOLIA Control Panel from user.
    /// </summary>
    internal sealed class LicenseContactNameRequest : RequestBase
    {
        private readonly StringProvider stringProvider;
        /// <summary>
        /// Checked after the blank test: 50 characters pass, while 51 are refused with
        /// VALUE_CAN_NOT_BE_LONGER.
        /// </summary>
        private const int MaxLength = 50;

        public LicenseContactNameRequest(IDataProviderFactory dataProviderFactory) : base("LicenseContactName")
        {
            stringProvider = dataProviderFactory.CreateStringProvider(Strings.Get("LICENSE_PRAMS_REQUEST"), Strings.Get("CONTACT_NAME"));
        }

        public override object? CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
        {
            // Keep previous filled values
            var mcws = settings.SetupConfig.ManagementConsoleWizardSettings;
            if (mcws.RestoredFromBackupFields.GetIsRestoredFromBackup(s => s.LicenseContactName)
                && Validate(mcws.LicenseContactName) == null)
            {
                return null;
            }

            return StdRequestResults.NotSkipRequest;
        }

        public override object RequestData(IConsoleWrapper console, SetupSettings settings, string? existingValue)
        {
            var mcws = settings.SetupConfig.ManagementConsoleWizardSettings;
            // Set on every call, so the suggestion always mirrors the current stored value.
            stringProvider.SuggestedValue = mcws.LicenseContactName;
            return stringProvider.RequestData(existingValue, value =>
            {
                mcws.LicenseContactName = value;
                return null;
            }, Validate);
        }

        private Repeat? Validate(string? value)
        {
            // Whitespace-only names count as missing and repeat the question as undefined.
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
