/*
 * Holds a certificate and its key as byte arrays; record equality compares array references, not
 * contents.
 */
namespace PostInstall;

public record CertificateAndKey(byte[] Certificate, byte[] Key);
