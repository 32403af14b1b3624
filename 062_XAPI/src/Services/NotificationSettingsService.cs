/*
 * Sends a test notification email through whichever mail route the settings select, checking
 * inputs first. SendTestEmail validates the recipients and dispatches on MailServerType to the
 * Microsoft 365, Google Workspace or SMTP path. Every path sends the same message from
 * GetTestMailMessage, which fills the SMTP test template with the SIP domain or falls back to
 * fixed text. Validation failures are thrown as plain exceptions whose message is a field name
 * followed by a warning key.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ConfigurationManagementModel;
using Graph.Access;
using Graph.Access.Configuration;
using GenericUtilsNet;
using Microsoft.Graph;
using SOLLAVEX.Configuration;
using _BRIVOLIA.Mail;
using ExtensionUtils;
using XAPI.Models;

namespace XAPI.Services
{
    public class NotificationSettingsService
    {
        /// <summary>
        /// Each send path dereferences only its own collaborators, so those for the chosen route
        /// must be supplied; the others may be null.
        /// </summary>
        private readonly IPhoneSystem? phoneSystem;
        private readonly IGraphMailSender? graphMailSender;
        private readonly IGoogleWorkspaceMailSender? googleWorkspaceMailSender;
        private readonly IMicrosoft365AccessTokenManager? microsoft365AccessTokenManager;
        /// <summary>
        /// Builds an SmtpMail from mail settings; only the SMTP path uses it.
        /// </summary>
        private readonly Func<MailSettings,SmtpMail> smtpMailFactory;
        private readonly GraphServiceClient? graphServiceClient;

        public NotificationSettingsService(
            IPhoneSystem? phoneSystem,
            IGraphMailSender? graphMailSender,
            IGoogleWorkspaceMailSender? googleWorkspaceMailSender,
            IMicrosoft365AccessTokenManager? microsoft365AccessTokenManager,
        Func<MailSettings, SmtpMail> smtpMailFactory,
            GraphServiceClient? graphServiceClient)
        {
            this.phoneSystem = phoneSystem;
            this.graphMailSender = graphMailSender;
            this.googleWorkspaceMailSender = googleWorkspaceMailSender;
            this.microsoft365AccessTokenManager = microsoft365AccessTokenManager;
            this.smtpMailFactory = smtpMailFactory;
            this.graphServiceClient = graphServiceClient;
        }

        public Task SendTestEmail(XNotificationSettings settings, CancellationToken token)
        {
            // Whitespace-only recipient lists count as missing; the string is otherwise passed
            // unchanged as the message recipient.
            if (string.IsNullOrWhiteSpace(settings.EmailAddresses))
                throw new Exception("EmailAddresses: WARNINGS.XAPI.REQUIRED");

            // Sollavex and Custom share the SMTP path; only Custom overrides the stored server
            // details.
            return settings.MailServerType switch
            {
                XMailServerType.MS365 => SendTestEmailMS365(settings, token),
                XMailServerType.GoogleWorkspace => SendTestEmailGoogleWorkspace(settings, token),
                XMailServerType.Sollavex or XMailServerType.Custom => SendTestEmailSMTP(settings, token),
                null => throw new Exception("MailServerType: WARNINGS.XAPI.REQUIRED"),
                _ => throw new Exception("MailServerType: WARNINGS.XAPI.INVALID")
            };
        }

        private async Task SendTestEmailMS365(XNotificationSettings settings, CancellationToken token)
        {
            if (string.IsNullOrWhiteSpace(settings.MailUser))
                throw new Exception("MailUser: WARNINGS.XAPI.REQUIRED");

            try
            {
                // The application's granted roles must include Mail.Send before any mailbox lookup
                // or send is tried.
                var permissions = await microsoft365AccessTokenManager!.GetRolesAsync(token);
                if (!permissions.Contains("Mail.Send"))
                    throw new Microsoft365ConfigurationException("Mail.Send permission is missing. Please check if permission is assigned to the application and/or Sign In");
            }
            catch (Microsoft365ConfigurationException)
            {
                throw;
            }

            try
            {
                // Any failure while looking up the mailbox user, not only a missing user, is
                // reported as MailUser NOT_FOUND.
                await graphServiceClient!.Users[settings.MailUser].GetAsync(cancellationToken: token);
            }
            catch (Exception)
            {
                throw new Exception("MailUser: WARNINGS.XAPI.NOT_FOUND");
            }

            await graphMailSender!.SendAsync(settings.MailUser, GetTestMailMessage(settings), token);
        }

        private async Task SendTestEmailGoogleWorkspace(XNotificationSettings settings, CancellationToken token)
        {
            if (string.IsNullOrWhiteSpace(settings.MailUser))
                throw new Exception("MailUser: WARNINGS.XAPI.REQUIRED");

            await googleWorkspaceMailSender!.SendAsync(settings.MailUser, GetTestMailMessage(settings), token);
        }

        private async Task SendTestEmailSMTP(XNotificationSettings settings, CancellationToken token)
        {
            // Starts from the system's stored mail settings; for Sollavex these are sent as they
            // are.
            var smtpMail = smtpMailFactory(new MailSettings(phoneSystem!, false, true));
            if (settings.MailServerType == XMailServerType.Custom)
            {
                if (string.IsNullOrWhiteSpace(settings.MailServer))
                    throw new Exception("MailServer: WARNINGS.XAPI.REQUIRED");

                // SSL defaults to off when unset, and the flag is passed to ParseMailServer, which
                // splits the server string into host and port.
                var sslEnabled = settings.MailSslEnabled ?? false;
                var (smtpServer, smtpPort) = settings.MailServer.ParseMailServer(sslEnabled);
                // The sender address is replaced only when one is given. Username and password are
                // always overwritten, even with null.
                if (!string.IsNullOrEmpty(settings.MailAddress))
                    smtpMail.MailFrom = settings.MailAddress;
                smtpMail.SMTPServer = smtpServer;
                smtpMail.SMTPPort = smtpPort;
                smtpMail.SMTPUsername = settings.MailUser;
                smtpMail.SMTPPassword = settings.MailPassword?.Value;
                smtpMail.SMTPSSL = sslEnabled;
            }

            await smtpMail.SendAsync(GetTestMailMessage(settings), token);
        }

        private SollavexMessage GetTestMailMessage(XNotificationSettings settings)
        {
            // The SIP domain is read before the template so the fallback text can use it too.
            var sipDomain = phoneSystem!.GetParameter<string>(ParameterDefinitions.SipDomain);
            string subject;
            string body;
            try
            {
                // Any failure in loading, parsing or reading the template drops to the fixed
                // subject and body below.
                var xmlDocument = SafeXDocument.Parse(MailTemplateFuncs
                    .GetMailTemplate(phoneSystem, "SMTPTESTSUCCESS") ?? "");

                // Only %%SIPDOMAIN%% is substituted; every other placeholder the template holds
                // becomes empty.
                subject = MailTemplateSender.GetSubject(xmlDocument, x => x == "%%SIPDOMAIN%%" ? sipDomain : "");
                body = MailTemplateSender.GetBody(xmlDocument, x => x == "%%SIPDOMAIN%%" ? sipDomain : "");
            }
            catch
            {
                subject = "BRIVOLIA Notification: Email Test Successful - " + sipDomain;
                body = "Your Email Test was successful! Your BRIVOLIA system can now send emails.";
            }

            return new SollavexMessage { Recipient = settings.EmailAddresses, Body = body, Subject = subject };
        }
    }
}
