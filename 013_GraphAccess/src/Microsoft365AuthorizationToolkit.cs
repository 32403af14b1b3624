/*
 * Keeps the two certificates of the cloud-suite integration in phone-system parameters, each as a
 * base64 PKCS#12 file with a password of its own: the access certificate that the application
 * signs in with (OFFICE365_CERT) and the one that change notifications are encrypted for
 * (OFFICE365_NOTIF_CERT). Also makes the self-signed certificate used for notifications.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using SOLLAVEX.Configuration;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace Graph.Access;

public static class Microsoft365AuthorizationToolkit
{
    private const string AccessCertParam = "OFFICE365_CERT";
    private const string NotifCertParam = "OFFICE365_NOTIF_CERT";
    private const string PasswordSuffix = "_PASSWORD";

    /// <summary>
    /// A 2048-bit RSA key and a certificate for it, signed by itself and valid for one year.
    /// </summary>
    public static (X509Certificate, AsymmetricKeyParameter) GenerateSelfSignedX509Certificate()
    {
        var random = new SecureRandom();
        var keyGenerator = new RsaKeyPairGenerator();
        keyGenerator.Init(new KeyGenerationParameters(random, 2048));
        var keyPair = keyGenerator.GenerateKeyPair();

        var name = new X509Name("CN=Microsoft365Notifications");
        var now = DateTime.UtcNow;
        var generator = new Org.BouncyCastle.X509.X509V3CertificateGenerator();
        generator.SetSerialNumber(BigInteger.ProbablePrime(120, random));
        generator.SetIssuerDN(name);
        generator.SetSubjectDN(name);
        generator.SetNotBefore(now.AddDays(-1));
        generator.SetNotAfter(now.AddYears(1));
        generator.SetPublicKey(keyPair.Public);
        var cert = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keyPair.Private, random));
        return (cert, keyPair.Private);
    }

    public static void SaveAccessCertificate(IPhoneSystem phoneSystem, X509Certificate cert, AsymmetricKeyParameter key)
        => SaveCertificate(phoneSystem, AccessCertParam, cert, key);

    public static void SaveNotifCertificate(IPhoneSystem phoneSystem, X509Certificate cert, AsymmetricKeyParameter key)
        => SaveCertificate(phoneSystem, NotifCertParam, cert, key);

    /// <summary>The access certificate with its private key; throws when none is stored.</summary>
    public static X509Certificate2 GetAccessCertValue(IPhoneSystem phoneSystem) => GetCertificate(phoneSystem, AccessCertParam);

    /// <summary>The notification certificate with its private key; throws when none is stored.</summary>
    public static X509Certificate2 GetNotificationCertValue(IPhoneSystem phoneSystem) => GetCertificate(phoneSystem, NotifCertParam);

    private static void SaveCertificate(IPhoneSystem phoneSystem, string param, X509Certificate cert, AsymmetricKeyParameter key)
    {
        var password = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
        var store = new Pkcs12StoreBuilder().Build();
        var entry = new X509CertificateEntry(cert);
        store.SetCertificateEntry("cert", entry);
        store.SetKeyEntry("cert", new AsymmetricKeyEntry(key), [entry]);
        using var stream = new MemoryStream();
        store.Save(stream, password.ToCharArray(), new SecureRandom());
        phoneSystem.SetParameter(param + PasswordSuffix, password);
        phoneSystem.SetParameter(param, Convert.ToBase64String(stream.ToArray()));
    }

    private static X509Certificate2 GetCertificate(IPhoneSystem phoneSystem, string param)
    {
        var value = phoneSystem.GetParameterValue(param);
        if (string.IsNullOrWhiteSpace(value))
            throw new InvalidOperationException($"Certificate {param} is not set");
        return X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(value), phoneSystem.GetParameterValue(param + PasswordSuffix),
            X509KeyStorageFlags.Exportable);
    }
}
