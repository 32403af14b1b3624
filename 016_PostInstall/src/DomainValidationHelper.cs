/*
 * Checks host names: GetNotAllowedDomainSuffix reports a reserved suffix, and the two validators
 * accept a name with an optional port, or a plain host name or IP.
 */
using System.Linq;

namespace PostInstall
{
    public static class DomainValidationHelper
    {
        public static string GetNotAllowedDomainSuffix(FqdnDomain[] sollavexDomains, string domain)
        {
            // A domain matches a suffix when it equals the suffix or ends in a dot plus the
            // suffix, ignoring case, so "pbx.example.net" matches "example.net" but
            // "myexample.net" does not.
            var scynxArDomain = sollavexDomains.FirstOrDefault(s => domain.Equals(s.Domain, System.StringComparison.OrdinalIgnoreCase) || domain.EndsWith("." + s.Domain, System.StringComparison.OrdinalIgnoreCase));
            if (scynxArDomain is not null)
            {
                return scynxArDomain.Domain;
            }
            // verify not BRIVOLIA domains
            string[] parts = domain.Split(new[] { '.' });
            // Only the second-to-last label is compared; a match returns it joined with the last
            // label, and null means neither check found anything.
            if (parts.Length >= 2 && string.Equals(parts[parts.Length - 2], "brivolia", System.StringComparison.OrdinalIgnoreCase))
            {
                // hostname uses a BRIVOLIA domain - not permitted
                return "brivolia." + parts[parts.Length - 1];
            }
            return null;
        }

        public static bool IsDomainWithPortValid(string domain)
        {
            if (string.IsNullOrEmpty(domain))
            {
                return false;
            }

            var parsedDomain = GenericUtilsNet.GenericValidators.ParseDomainOrIpWithPort(domain);
            return parsedDomain is not null;
        }

        public static bool IsDomainValid(string domain)
        {
            // CheckHostName gives Unknown for null, empty or malformed input, so both DNS names
            // and IP addresses pass.
            return System.Uri.CheckHostName(domain) switch
            {
                System.UriHostNameType.Unknown => false,
                _ => true
            };
        }
    }
}
