/*
 * Parses PEM certificate text and writes or deletes certificate files in the folder named by the
 * SECURESIPPATH parameter. SetSecureSipFileContents reports through updateRequired whether
 * anything on disk changed, so callers can apply the new certificate only when needed.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using GenericUtilsNet;
using Org.BouncyCastle.X509;
using SOLLAVEX.Configuration;

namespace XAPI.Extensions;

internal static class SecureSIPExtensions
{
    public static bool TryReadCertificate(this string certificateData, [NotNullWhen(true)] out X509Certificate? cert)
    {
        try
        {
            // Only the first certificate in the data is returned. If none parses, First throws,
            // and the catch turns that into false.
            cert = new X509CertificateParser().ReadCertificates(Encoding.ASCII.GetBytes(certificateData)).First();
            return true;
        }
        catch (Exception)
        {
            // Every exception, including one from null input, gives false with cert set to null.
            cert = null;
            return false;
        }
    }

    /// <summary>
    ///     Writes string certificate content to a file
    /// </summary>
    /// <param name="phoneSystem">IPhoneSystem</param>
    /// <param name="fileName"> Name of the certificate file</param>
    /// <param name="fileContents">File with certificate content as a string</param>
    /// <param name="updateRequired">If certificate update is required (contents were changed)</param>
    public static void SetSecureSipFileContents(this IPhoneSystem phoneSystem, string fileName, string fileContents,
        out bool updateRequired)
    {
        updateRequired = false;

        if (string.IsNullOrEmpty(fileName))
        {
            //the certificate file name is empty - no action can be performed
            return;
        }

        // The file name is joined to this folder path, so nothing can be written while the
        // parameter is unset.
        var securePath = phoneSystem.GetParameterValue("SECURESIPPATH");
        if (string.IsNullOrEmpty(securePath))
        {
            //the SECURESIPPATH parameter is empty - the secure SIP folder can not be found - no action can be performed
            return;
        }

        // Names that fail IsValidFilename are ignored without an error, and updateRequired stays
        // false.
        if (!Utilities.IsValidFilename(fileName))
        {
            return;
        }

        var filePath = Path.Combine(securePath, fileName);

        // The StreamWriter's false argument overwrites any existing file. Empty contents mean the
        // file is removed instead.
        if (!string.IsNullOrEmpty(fileContents))
        {
            // writing certificate to file
            using var writer = new StreamWriter(filePath, false);
            writer.Write(fileContents);
            updateRequired = true;
        }
        else if (File.Exists(filePath))
        {
            // deleting certificate file
            File.Delete(filePath);
            // Set only when a file really existed, so clearing a certificate that was never saved
            // reports no change.
            updateRequired = true;
        }
    }
}
