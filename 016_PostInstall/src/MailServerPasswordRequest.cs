/*
 * Asks for the SMTP password unless the step can be skipped. A restored password or server with a
 * valid stored password skips it, and so do the IsSollavex, IsMS365 and IsGoogle types. For a custom
 * server any value is accepted, blank included; for other types a blank answer is ignored rather
 * than stored.
 */
using System.Linq.Expressions;
using PostInstall.DataProviders;

namespace PostInstall
{
    internal sealed class MailServerPasswordRequest : RequestBase
    {
        private readonly StringProvider passwordProvider;

        public MailServerPasswordRequest(IDataProviderFactory dataProviderFactory) : base("MailServerPassword")
        {
            passwordProvider = dataProviderFactory.CreatePasswordProvider(null, Strings.Get("MAIL_SERVER_PASSWORD"));
        }

        public override object CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
        {
            var mcws = settings.SetupConfig.ManagementConsoleWizardSettings;

            if (mcws.RestoredFromBackupFields.GetIsRestoredFromBackup((ManagementConsoleWizardSettings s) => s.SmtpPassword)
                  || mcws.RestoredFromBackupFields.GetIsRestoredFromBackup((ManagementConsoleWizardSettings s) => s.SmtpServer))
            {
                if (Validate(settings, mcws.SmtpPassword))
                {
                    return null;
                }
            }

            // Every other type, custom included, reaches the prompt.
            if (!mcws.SmtpServerSettings.IsSollavex && !mcws.SmtpServerSettings.IsMS365 && !mcws.SmtpServerSettings.IsGoogle)
            {
                return StdRequestResults.NotSkipRequest;
            }

            return null;
        }

        public override object RequestData(IConsoleWrapper console, SetupSettings settings, string existingValue)
        {
            passwordProvider.SuggestedValue = settings.SetupConfig.ManagementConsoleWizardSettings.SmtpPassword;

            return passwordProvider.RequestData(existingValue, value =>
            {
                // A blank answer for a non-custom server is dropped without an error, so the
                // previous password, which was offered as the suggestion, stays in place.
                if (Validate(settings, value))
                {
                    settings.SetupConfig.ManagementConsoleWizardSettings.SmtpPassword = value;
                }

                return null;
            }, null);
        }

        private static bool Validate(SetupSettings settings, string value)
        {
            return settings.SetupConfig.ManagementConsoleWizardSettings.SmtpServerSettings.IsCustom ||
                   !string.IsNullOrWhiteSpace(value);
        }
    }
}
