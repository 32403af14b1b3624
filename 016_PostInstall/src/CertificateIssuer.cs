/*
 * Distinguishes a certificate supplied by the user from the other issuer the setup supports.
 */
namespace PostInstall;

public enum CertificateIssuer
{
    CustomUserCertificate,
    SollavexCertificate,
    Custom = CustomUserCertificate,
    LetsEncrypt = SollavexCertificate,
}
