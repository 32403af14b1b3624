/*
 * Asks for the licence e-mail address, suggesting the first address from the stored licence mail
 * or, failing that, from the admin mail. A typed answer must pass the provider's e-mail check and
 * hold a single address. It is then stored as the licence mail, and also as the admin mail unless
 * that was restored from backup. A restored licence mail that passes the same checks is kept
 * without asking.
 */
using PostInstall.DataProviders;
using System.Text.RegularExpressions;

namespace PostInstall
{
    /// <summary>
    /// Provides logic for requesting licensee's e-mail.
    /// </summary>
    internal sealed class LicenseEmailRequest : RequestBase
    {
        private readonly EmailProvider emailProvider;

        public LicenseEmailRequest(IDataProviderFactory dataProviderFactory) : base("LicenseEmail")
        {
            emailProvider = dataProviderFactory.CreateEmailProvider(null, Strings.Get("LICENSE_EMAIL_PROMPT"), false, 50);
        }

        public override object? CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
        {
            // Keep previous filled values
            var mcws = settings.SetupConfig.ManagementConsoleWizardSettings;
            if (mcws.RestoredFromBackupFields.GetIsRestoredFromBackup(s => s.LicenseMail)
                && Validate(mcws.LicenseMail) == null)
            {
                return null;
            }

            return StdRequestResults.NotSkipRequest;
        }

        public override object RequestData(IConsoleWrapper console, SetupSettings settings, string? existingValue)
        {
            var mcws = settings.SetupConfig.ManagementConsoleWizardSettings;
            // Reduces a stored list to its first address, so a suggestion that would fail the
            // single-address rule is not offered.
            emailProvider.SuggestedValue = TakeFirstEmail(mcws.LicenseMail) ?? TakeFirstEmail(mcws.AdminEmail);
            return emailProvider.RequestData(existingValue,  value =>
            {
                var result = Validate(value);
                if (result != null)
                {
                    return result;
                }

                mcws.LicenseMail = value;
                // A restored admin address is preserved; otherwise the admin mail follows the
                // licence mail.
                if (!mcws.RestoredFromBackupFields.GetIsRestoredFromBackup(s => s.AdminEmail))
                {
                    mcws.AdminEmail = value;
                }
                return null;
            });
        }

        private Repeat? Validate(string? value)
        {
            var emailResult = emailProvider.Validate(value);
            if (emailResult != null)
            {
                return emailResult;
            }
            
            // A null value that the provider's check accepted is let through.
            if (value == null)
            {
                return null;
            }

            var atCount = Regex.Matches(value, "(@)").Count;
            if (atCount > 1 || value.Contains(';') || value.Contains(','))
            {
                return new Repeat("INVALID_EMAIL", null);
            }

            return null;
        }

        private static string? TakeFirstEmail(string? email)
        {
            if (string.IsNullOrEmpty(email))
            {
                return null;
            }

            var emails = email.Split(new[] {',', ';'}, System.StringSplitOptions.RemoveEmptyEntries);
            if (emails.Length < 1)
            {
                return email;
            }

            email = emails[0].Trim();
            return email;
        }
    }
}
