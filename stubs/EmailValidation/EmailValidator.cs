// Stand-in for the EmailValidation library (EmailValidation.EmailValidator), which NuGet does not
// serve. The syntax check is done by MimeKit's strict address parser.
using MimeKit;

namespace EmailValidation
{
    public static class EmailValidator
    {
        static readonly ParserOptions Strict = new ParserOptions
        {
            AddressParserComplianceMode = RfcComplianceMode.Strict,
            AllowAddressesWithoutDomain = false,
        };

        /// <summary>
        /// True when <paramref name="email"/> is one bare address (local-part@domain, no display
        /// name, no surrounding text). A domain without a dot needs <paramref name="allowTopLevelDomains"/>;
        /// non-ASCII characters need <paramref name="allowInternational"/>.
        /// </summary>
        public static bool Validate(string email, bool allowTopLevelDomains = false, bool allowInternational = false)
        {
            if (string.IsNullOrEmpty(email) || !MailboxAddress.TryParse(Strict, email, out var mailbox))
                return false;
            if (mailbox.Address != email || !string.IsNullOrEmpty(mailbox.Name) || string.IsNullOrEmpty(mailbox.Domain))
                return false;
            if (!allowTopLevelDomains && !mailbox.Domain.Contains('.'))
                return false;
            return allowInternational || mailbox.Address.All(c => c < 128);
        }
    }
}
