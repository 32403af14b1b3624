/*
 * Carries one certificate-related file as a name, a base64 body and the XML element name it maps
 * to. The private constructor means instances come only from FromXml, which wraps values already
 * read, or FromFile, which picks the element name from the file name and reads the bytes.
 */
using System;
using System.IO;

namespace _BRIVOLIA.BackupRestore;

public class CertificateDetails
{
    public static CertificateDetails? FromXml(string fileName, string content, string xmlName)
    {
        // The XML name is not checked, so it may be null or empty. Only a missing file name or
        // content gives null.
        if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(content))
        {
            return null;
        }

        return new CertificateDetails { CertificateFileName = fileName, CertificateContent = content, CertificateXmlName = xmlName };
    }

    private CertificateDetails()
    {
    }

    public static CertificateDetails? FromFile(string file)
    {
        var fileName = Path.GetFileName(file);
        var result = new CertificateDetails();
        // The checks run in order, on the file name only, ignoring case. For example,
        // "Server-Key.PEM" maps to "certificateKey". Any other name returns null before the file
        // is read.
        if (fileName.Equals("dhparam.pem", StringComparison.OrdinalIgnoreCase))
        {
            result.CertificateXmlName = "dhParam";
        }
        else if (fileName.EndsWith("-cert.der", StringComparison.OrdinalIgnoreCase))
        {
            result.CertificateXmlName = "certificateDer";
        }
        else if (fileName.EndsWith("-crt.pem", StringComparison.OrdinalIgnoreCase))
        {
            result.CertificateXmlName = "certificate";
        }
        else if (fileName.EndsWith("-csr.pem", StringComparison.OrdinalIgnoreCase))
        {
            result.CertificateXmlName = "csr";
        }
        else if (fileName.EndsWith("-key.pem", StringComparison.OrdinalIgnoreCase))
        {
            result.CertificateXmlName = "certificateKey";
        }
        else
        {
            return null;
        }

        result.CertificateFileName = fileName;
        // The raw bytes are base64-encoded, so binary DER files and text PEM files are stored the
        // same way.
        result.CertificateContent = Convert.ToBase64String(File.ReadAllBytes(file));
        return result;
    }


    public string? CertificateFileName { get; set; }

    public string? CertificateContent { get; set; }

    public string? CertificateXmlName { get; set; }
}
