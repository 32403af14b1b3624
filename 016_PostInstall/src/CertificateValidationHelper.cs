/*
 * Recognises PEM header lines: CertificateHasHeader strips surrounding whitespace, then dashes,
 * and compares what remains case-insensitively with each given header, so "-----BEGIN
 * CERTIFICATE----- " matches CertificateHeader.
 */
using System.Linq;

namespace PostInstall
{
    public class CertificateValidationHelper
    {
        public const string CertificateHeader = "BEGIN CERTIFICATE";
        public static readonly string[] CertificateKeyHeaders = { "BEGIN PRIVATE KEY", "BEGIN RSA PRIVATE KEY" };
        public const string CertificateKeyEncryptedHeader = "Proc-Type: 4,ENCRYPTED";

        public static bool CertificateHasHeader(string certificateFirstLine, params string[] headersToCheck)
        {
            var header = certificateFirstLine?.Trim().Trim('-');
            return headersToCheck.Any(h => string.Equals(header, h, System.StringComparison.OrdinalIgnoreCase));
        }
    }
}
