/*
 * Raw bytes of a certificate, its key and its signing request, as stored in BackupSettings.
 */
namespace PostInstall
{
    public sealed class Certificate
    {
        public byte[] CertificateContent { get; set; }
        public byte[] CertificateKeyContent { get; set; }
        public byte[] CsrContent { get; set; }
    }
}
