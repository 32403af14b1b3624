/*
 * External and internal FQDN, plus the code of the chosen FQDN domain.
 */
namespace PostInstall
{
    public sealed class FqdnSettings
    {
        public string ExternalFqdn { get; set; }
        public string InternalFqdn { get; set; }

        public string FqdnDomainCode { get; set; }
    }
}
