/*
 * PEM and DER forms of certificates and keys, the decryption of a password-protected PEM key, and
 * where the web server's certificate files of an instance are kept: the folder
 * <app data>/Bin/nginx/conf/<instance>, with the files <domain>-crt.pem and <domain>-key.pem.
 */
using System.Security.Cryptography;
using System.Text;

namespace ExtensionUtils;

public static class CertificateUtils
{
    public sealed record CertificatePaths(string CertificateFullPath, string CertificateKeyFullPath);

    /// <summary>The PEM text of <paramref name="der"/> under the label (e.g. "CERTIFICATE"), ending with a line break.</summary>
    public static string DerToPem(byte[] der, string label) =>
        new string(PemEncoding.Write(label, der)) + "\n";

    /// <summary>The data and label of the first PEM block of the text.</summary>
    public static (byte[] Data, string Type) PemToDer(string pem)
    {
        var fields = PemEncoding.Find(pem);
        return (Convert.FromBase64String(pem[fields.Base64Data]), pem[fields.Label]);
    }

    public static (byte[] Data, string Type) PemToDer(byte[] pem) => PemToDer(Encoding.ASCII.GetString(pem));

    /// <summary>
    /// The key of an encrypted PEM block (PKCS#8) as an unencrypted RSA key in PEM form; a wrong
    /// password throws CryptographicException.
    /// </summary>
    public static string DecryptRsaKey(string encryptedPem, string password)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromEncryptedPem(encryptedPem, password);
        return DerToPem(rsa.ExportRSAPrivateKey(), "RSA PRIVATE KEY");
    }

    public static string GetCertificateFolderPathForNginx(string appData, string instanceName) =>
        Path.Combine(appData, "Bin", "nginx", "conf", instanceName);

    public static CertificatePaths GetCertificatePathsForNginx(string directory, string domainName) =>
        new(Path.Combine(directory, domainName + "-crt.pem"), Path.Combine(directory, domainName + "-key.pem"));
}
