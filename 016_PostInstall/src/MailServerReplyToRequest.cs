/*
 * Asks for the reply-to address of outgoing mail, only for the custom server type; for well-known
 * providers MailServerUserNameRequest derives it from the user name. A restored address that
 * passes the provider's own validation is echoed and kept instead.
 */
using System.Linq.Expressions;
using PostInstall.DataProviders;

namespace PostInstall
{
    internal sealed class MailServerReplyToRequest : RequestBase
    {
        private readonly EmailProvider emailProvider;

        public MailServerReplyToRequest(IDataProviderFactory dataProviderFactory) : base("MailServerReplyTo")
        {
            emailProvider = dataProviderFactory.CreateEmailProvider(null, Strings.Get("MAIL_SERVER_REPLY_TO_ADDRESS"), true, 254);
        }

        public override object CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
        {
            var mcws = settings.SetupConfig.ManagementConsoleWizardSettings;

            // emailProvider.Validate returns null for a valid address, so the restored value is
            // kept only when validation reports nothing.
            if (mcws.RestoredFromBackupFields.GetIsRestoredFromBackup((ManagementConsoleWizardSettings s) => s.SmtpReplyToAddress) && 
                emailProvider.Validate(mcws.SmtpReplyToAddress) == null)
            {
                console.WriteLine(Strings.Get("MAIL_SERVER_REPLY_TO_ADDRESS") + " " +
                                  mcws.SmtpReplyToAddress);
                return null;
            }

            if (!mcws.SmtpServerSettings.IsCustom)
            {
                return null;
            }

            return StdRequestResults.NotSkipRequest;
        }

        public override object RequestData(IConsoleWrapper console, SetupSettings settings, string existingValue)
        {
            var mcws = settings.SetupConfig.ManagementConsoleWizardSettings;
            // The current address, whether restored or derived, is offered as the suggestion.
            emailProvider.SuggestedValue = mcws.SmtpReplyToAddress;

            return emailProvider.RequestData(existingValue, value =>
            {
                mcws.SmtpReplyToAddress = value;
                return null;
            });
        }
    }
}
