/*
 * Asks for the SMTP server host, only for the custom mail-server type; non-custom types are
 * skipped, since MailServerTypeRequest copies SmtpServer from preset providers. A restored server
 * that passes the same host-with-port check used at the prompt is echoed to the console and kept
 * instead of being asked.
 */
using System.Linq.Expressions;
using PostInstall.DataProviders;

namespace PostInstall
{
    internal sealed class MailServerAddressRequest : RequestBase
    {
        private readonly DomainNameProvider domainNameProvider;

        public MailServerAddressRequest(IDataProviderFactory dataProviderFactory) : base(
            "MailServerAddress")
        {
            // The same validator guards typed input here and restored values in
            // CheckBeforeRequest, so both follow one rule.
            domainNameProvider = dataProviderFactory.CreateDomainNameProvider(null,
                Strings.Get("MAIL_SERVER_IP_OR_FQDN"), IsValidDomainName);
        }

        public override object CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
        {
            if (settings.SetupConfig.ManagementConsoleWizardSettings.RestoredFromBackupFields.GetIsRestoredFromBackup((ManagementConsoleWizardSettings s) => s.SmtpServer) &&
                IsValidDomainName(settings.SetupConfig.ManagementConsoleWizardSettings.SmtpServer))
            {
                console.WriteLine(Strings.Get("MAIL_SERVER_IP_OR_FQDN") + " " +
                                  settings.SetupConfig.ManagementConsoleWizardSettings.SmtpServer);
                return null;
            }

            if (settings.SetupConfig.ManagementConsoleWizardSettings.SmtpServerSettings.IsCustom == false)
            {
                return null;
            }

            return StdRequestResults.NotSkipRequest;
        }

        public override object RequestData(IConsoleWrapper console, SetupSettings settings, string existingValue)
        {
            return domainNameProvider.RequestData(existingValue, value =>
            {
                settings.SetupConfig.ManagementConsoleWizardSettings.SmtpServer = value;
                return null;
            });
        }

        private static bool IsValidDomainName(string value)
        {
            return DomainValidationHelper.IsDomainWithPortValid(value);
        }
    }
}
