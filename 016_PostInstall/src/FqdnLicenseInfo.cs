/*
 * Carries the FQDN and license details for a license key, with reseller and contact fields, plus a
 * status and error message describing how fetching them went. It holds data only.
 */
namespace PostInstall
{
    public class FqdnLicenseInfo
    {
        public string Hostname { get; set; }
        public string DomainSuffixName { get; set; }
        public string DomainCode { get; set; }
        public bool KnownCustomFqdn { get; set; }
        public string CustomFqdn { get; set; }

        /// <summary>
        /// StringEnumConverter makes Json.NET write Status as the member name instead of its
        /// number, and read it back from that name.
        /// </summary>
        [Newtonsoft.Json.JsonConverter(
            typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public LicenseInfoReceivingStatus Status { get; set; }
        public string ErrorMessage { get; set; }
        public bool IsRestrictedLicenseKey { get; set; }
        public bool IsPbxEditionLicenseKey { get; set; }
        public bool IsEnterpriseLicenseKey { get; set; }

        public string ResellerName { get; set; }
        public string ContactName { get; set; }
        public string CompanyName { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string LicenseCountryCode { get; set; }
    }
}
