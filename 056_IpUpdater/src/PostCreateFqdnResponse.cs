/*
 * Defines the fields read from a response to an FQDN creation request and the codes that classify
 * how such a creation ended.
 */
namespace IpUpdater
{
    public class PostCreateFqdnResponse
    {
        public int RequestId {  get; set; }
        public string RequestKey { get; set; }
        public int TotalTimeFQDN { get; set; }
        public int ExpectingTimeFQDN { get; set; }
        public int ClientCheckStatusIntervalInSeconds { get; set; }
    }

    public enum FqdnCreationResultType
    {
        /// <summary>
        /// Successful is 0, so a default or unset value reads as success.
        /// </summary>
        Successful = 0,
        FqdnNameInUse = 1,
        LicenseKeyAndFqdnNameMismatch = 2,
        InvalidLicenseKey = 3,
        TooManyCertificatesIssuedToThisDomain = 4,
        DomainZoneExhausted = 5,
        InternalLetsEncryptError = 6,
        KeyIsHosted = 7,
        OtherError = 8,
        // A caller gave up waiting for the service.
        ErpTimedOut = 9,
        // A communication error between the DNS servers and the certificate authority.
        SepPaException = 10,

        // The names other parts use for the codes above.
        Success = Successful,
        AlreadyInUse = FqdnNameInUse,
        FqdnAlreadyInUse = FqdnNameInUse,
        KeyAlreadyBoundToAnotherFqdn = LicenseKeyAndFqdnNameMismatch,
        LicenseAndFqdnMismatch = LicenseKeyAndFqdnNameMismatch,
        UnknownKey = InvalidLicenseKey,
        TooManyRequest = TooManyCertificatesIssuedToThisDomain,
        MaxCertificateLimit = TooManyCertificatesIssuedToThisDomain,
        DnsZoneIsFull = DomainZoneExhausted,
        LetsEncryptError = InternalLetsEncryptError,
        AcmeClientError = InternalLetsEncryptError
    }
}
