/*
 * Asks for the SMTP user name and, for well-known providers, derives the reply-to address from it.
 * The step is skipped when a restored user name or server leaves a valid name, or when IsSollavex is
 * set. A blank user name is accepted only for a custom server.
 */
using System.Linq.Expressions;
using PostInstall.DataProviders;

namespace PostInstall
{
    internal sealed class MailServerUserNameRequest : RequestBase
    {
        private readonly StringProvider stringProvider;

        public MailServerUserNameRequest(IDataProviderFactory dataProviderFactory) : base("MailServerUserName")
        {
            stringProvider = dataProviderFactory.CreateStringProvider(null, Strings.Get("MAIL_SERVER_USER_NAME"));
        }

        public override object CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
        {
            // A restored server alone is enough to check the stored name, but a blank name for a
            // non-custom server falls through to the checks below.
            if (settings.SetupConfig.ManagementConsoleWizardSettings.RestoredFromBackupFields.GetIsRestoredFromBackup((ManagementConsoleWizardSettings s) => s.SmtpUserName)
                || settings.SetupConfig.ManagementConsoleWizardSettings.RestoredFromBackupFields.GetIsRestoredFromBackup((ManagementConsoleWizardSettings s) => s.SmtpServer))
            {
                if (Validate(settings, settings.SetupConfig.ManagementConsoleWizardSettings.SmtpUserName))
                {
                    return null;
                }
            }

            if (settings.SetupConfig.ManagementConsoleWizardSettings.SmtpServerSettings.IsSollavex)
            {
                return null;
            }

            return StdRequestResults.NotSkipRequest;
        }

        public override object RequestData(IConsoleWrapper console, SetupSettings settings, string existingValue)
        {
            stringProvider.SuggestedValue = settings.SetupConfig.ManagementConsoleWizardSettings.SmtpUserName;

            return stringProvider.RequestData(existingValue, value =>
            {
                ProcessResult(settings, value);
                return null;
            }, value =>
            {
                if (!Validate(settings, value))
                {
                    return Repeat.UndefinedAnswer(RequestCode);
                }
                return null;
            });
        }

        private static void ProcessResult(SetupSettings settings, string value)
        {
            var mcws = settings.SetupConfig.ManagementConsoleWizardSettings;
            mcws.SmtpUserName = value;

            // Only types that are neither IsSollavex nor custom get a derived reply-to address; for a
            // custom server MailServerReplyToRequest asks for it separately.
            if (!mcws.SmtpServerSettings.IsSollavex && !mcws.SmtpServerSettings.IsCustom)
            {
                if (value.Contains('@'))
                {
                    mcws.SmtpReplyToAddress = value;
                }
                else
                {
                    var example = mcws.SmtpServerSettings.Example;
                    var ind = example.IndexOf('@');
                    var suffix = example[ind..];

                    mcws.SmtpReplyToAddress = value + suffix;
                }
            }
        }

        /// <summary>
        /// For a custom server any value passes, blank included; every other type needs non-blank
        /// text.
        /// </summary>
        private static bool Validate(SetupSettings settings, string value)
        {
            return settings.SetupConfig.ManagementConsoleWizardSettings.SmtpServerSettings.IsCustom ||
                   !string.IsNullOrWhiteSpace(value);
        }
    }
}
