/*
 * Certificate setup state: the contact email and domain, and the certificate, key and CSR both as
 * bytes and as file paths. It also holds the issuer, plus flags recording whether the certificate
 * and the key were loaded from a backup.
 */
namespace PostInstall
{
    public class CertificateSettings
    {
        public string ContactEmail { get; set; }
        public string DomainName { get; set; }
        public string CertificateFullPath { get; set; }
        public string CertificateKeyFullPath { get; set; }
        public byte[] Certificate { get; set; }
        public byte[] CertificateKey { get; set; }
        public CertificateIssuer CertificateIssuer { get; set; }
        public string CertificateFilePath { get; set; }
        public byte[] CsrPem { get; set; }
        public string CsrPemFullPath { get; set; }
        public bool CertificateLoadedFromBackup { get; set; }
        public bool CertificateKeyLoadedFromBackup { get; set; }
    }
}
