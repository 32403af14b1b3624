/*
 * Answers e-mail uniqueness questions about extensions through a lookup from e-mail address to
 * extensions, built over the phone system. Has, GetNumbersByEmail and GetEmailDuplicated all go
 * through GetExtensionEmails, which turns any lookup failure into an empty result. Dispose
 * releases the lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GenericUtilsNet;
using SOLLAVEX.Configuration;

namespace ConfigurationManagementModel
{
    public sealed class ExtensionEmailUniqueService : IExtensionEmailUniqueService, IDisposable
    {
        private readonly IOMLookup<string, Extension> emailLookup;

        public ExtensionEmailUniqueService(IPhoneSystem phoneSystem)
        {
            this.emailLookup = phoneSystem.CreateLookup(
                    phoneSystem.GetAll<Extension>,
                    x => x.EmailAddress,
                    nameof(DN),
                    StringComparer.OrdinalIgnoreCase);
        }

        public bool Has(string email, string number = null)
        {
            if (string.IsNullOrEmpty(email))
                return false;

            // If number is "100" and only extension 100 holds the address, this returns false.
            // With no number given, any holder makes it true.
            if (GetExtensionEmails(email).Any(dn => string.IsNullOrEmpty(number) || !dn.Number.Equals(number, StringComparison.OrdinalIgnoreCase)))
                return true;

            return false;
        }

        public string[] GetNumbersByEmail(string email)
        {
            // Addresses that fail IsValidEmail, which is called with 254, give an empty array and
            // never reach the lookup.
            if (!GenericValidators.IsValidEmail(email, GenericValidators.MaxEmailLength))
                return Array.Empty<string>();

            return GetExtensionEmails(email)
                .Select(dn => dn.Number)
                .ToArray();
        }

        public IEnumerable<Extension> GetEmailDuplicated(string email)
        {
            if (!string.IsNullOrEmpty(email))
            {
                var extensionEmails = GetExtensionEmails(email);
                // Count() enumerates the result, so only two or more extensions sharing the
                // address count as a duplicate; a single holder gives an empty sequence.
                if (extensionEmails.Count() > 1)
                    return extensionEmails;
            }

            return Array.Empty<Extension>();
        }

        public IEnumerable<Extension> GetExtensionEmails(string email)
        {
            try
            {
                return emailLookup.Lookup(email);
            }
            catch
            {
                return Array.Empty<Extension>();
            }
        }

        public void Dispose()
        {
            ((IDisposable)emailLookup).Dispose();
        }
    }
}
