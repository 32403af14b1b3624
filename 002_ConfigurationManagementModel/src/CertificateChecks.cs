/*
 * Checks a BouncyCastle certificate against a host name and against a private key. The host-name
 * check compares the common name first and then every subject alternative name, ignoring case. The
 * key check parses PEM bytes and, for RSA, DSA and EC keys, confirms that the private key matches
 * the certificate's public key.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using MimeKit.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.X509;

namespace ConfigurationManagementModel
{
    public static class CertificateChecks
    {
        public static bool IsMatchesFQDN(X509Certificate cert, string fqdn)
        {
            // This is an exact case-insensitive comparison, so "*.example.com" does not match
            // "a.example.com".
            if (string.Equals(cert.GetCommonName(), fqdn, StringComparison.OrdinalIgnoreCase))
                return true;

            var san = cert.GetSubjectAlternativeNames();
            if (san is null)
                return false;

            foreach (var list in san)
            {
                // Each SAN entry is a list, and only its string items are compared; OfType skips
                // items that are not strings.
                if (list.OfType<string>().Contains(fqdn, StringComparer.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        public static bool IsMatchesKey(X509Certificate cert, byte[] data)
        {
            // The bytes are read as UTF-8 PEM text, and ReadObject returns the first PEM object,
            // which can be a key pair or a bare private key.
            using var reader = new StreamReader(new MemoryStream(data), Encoding.UTF8);
            var pemReader = new PemReader(reader);
            var pemObject = pemReader.ReadObject();
            return IsMatchesKey(cert, pemObject);
        }

        public static bool IsMatchesKey(X509Certificate cert, object pemObject)
        {
            var publicKey = cert.GetPublicKey();
            // A key pair is reduced to its private half only after its public half has matched the
            // certificate.
            if (pemObject is AsymmetricCipherKeyPair keyPair)
            {
                pemObject = keyPair.Private;
                if (!publicKey.Equals(keyPair.Public))
                    return false;
            }

            if (publicKey is RsaKeyParameters rsaPublic)
            {
                if (pemObject is RsaPrivateCrtKeyParameters rsaPrivate)
                {
                    // An RSA CRT private key carries the modulus and public exponent, so both must
                    // equal the certificate's values.
                    return rsaPrivate.Modulus.Equals(rsaPublic.Modulus)
                        && rsaPrivate.PublicExponent.Equals(rsaPublic.Exponent);
                }
            }

            if (publicKey is DsaPublicKeyParameters dsaPublic)
            {
                if (pemObject is DsaPrivateKeyParameters dsaPrivate)
                {
                    // Recomputes y = g^x mod p from the private x; for example g=2, x=3 and p=11
                    // give 8, which must equal the certificate's y.
                    return dsaPrivate.Parameters.Equals(dsaPublic.Parameters)
                        && dsaPublic.Parameters.G.ModPow(dsaPrivate.X, dsaPublic.Parameters.P).Equals(dsaPublic.Y);
                }
            }

            if (publicKey is ECPublicKeyParameters ecPublic)
            {
                if (pemObject is ECPrivateKeyParameters ecPrivate)
                {
                    // Recomputes Q = d·G and normalizes it to affine coordinates so the comparison
                    // with the certificate's point is valid.
                    return ecPrivate.Parameters.Equals(ecPublic.Parameters)
                        && ecPublic.Parameters.G.Multiply(ecPrivate.D).Normalize().Equals(ecPublic.Q);
                }
            }

            // Key types other than these, or a private key of a different algorithm family, give
            // false.
            return false;
        }
    }
}
