/*
 * Carries the outcome of a domain name request: either success, with the web meeting name,
 * certificate bytes and renewal threshold, or a failure type with its message.
 */
namespace IpUpdater
{
    public class FqdnCreationResult
    {
        public string ErrorMessage { get; }
        public string ErrorMessageCode { get; }
        public string WebmeetingFqdn { get; }
        public byte[] CertificateInPemFormat { get; }
        public byte[] CertificateInDerFormat { get; }
        /// <summary>
        /// The only settable property, so the renewal threshold can be adjusted after construction.
        /// </summary>
        public int RegenerateCertificateExpiredInDays { get; set; }

        public FqdnCreationResultType FqdnCreationResultType { get; }

        /// <summary>
        /// Always marks the result Successful, and the error fields stay null.
        /// </summary>
        public FqdnCreationResult(string webmeteenigFqdn, byte[] certificateInPemFormat, byte[] certificateInDerFormat, int regenerateCertificateExpiredInDays)
        {
            FqdnCreationResultType = FqdnCreationResultType.Successful;
            WebmeetingFqdn = webmeteenigFqdn;
            CertificateInPemFormat = certificateInPemFormat;
            CertificateInDerFormat = certificateInDerFormat;
            RegenerateCertificateExpiredInDays = regenerateCertificateExpiredInDays;
        }

        /// <summary>
        /// The failure constructors leave the name and certificates null and the renewal days at 0,
        /// so check FqdnCreationResultType before reading them.
        /// </summary>
        public FqdnCreationResult(FqdnCreationResultType fqdnCreationResultType, string errorMessage)
        {
            FqdnCreationResultType = fqdnCreationResultType;
            ErrorMessage = errorMessage;
        }

        public FqdnCreationResult(FqdnCreationResultType fqdnCreationResultType, string errorMessage, string errorCode)
        {
            FqdnCreationResultType = fqdnCreationResultType;
            ErrorMessage = errorMessage;
            ErrorMessageCode = errorCode;
        }
    }
}
