/*
 * Stores and reads the TLS certificate and private key PEM files for the phone system's local SIP
 * domain, and parses IP:port text into endpoints. GetCertificateInfo reads the domain from a
 * system parameter and uses it as the name part of both file names, which are placed under the
 * certificate directory. SetCertificateInfo writes both files through SetCertificate, which
 * normalizes, compares and touches disk only when the text changed or was cleared. File errors
 * never escape; they become empty content or a false result.
 */
using System;
using System.IO;
using System.Net;
using ExtensionUtils;
using GenericUtilsNet;
using SOLLAVEX.Configuration;

namespace ConfigurationManagementModel;

public static class NetworkUtils
{
    public static string GetDomainCertName(string networkInterface) => $"domain_cert_{networkInterface}.pem";
    
    public static string GetDomainPrivateKeyName(string networkInterface) => $"domain_key_{networkInterface}.pem";
    
    static string GetDomainCertPath(this IPhoneSystem ps, string networkInterface) => 
        Path.Combine(ps.GetCertPath(), GetDomainCertName(networkInterface));

    static string GetDomainPrivateKeyPath(this IPhoneSystem ps, string networkInterface) => 
        Path.Combine(ps.GetCertPath(), GetDomainPrivateKeyName(networkInterface));
    
    /// <summary>
    /// Drops every carriage return and ensures one trailing newline, so "A\r\nB" and "A\nB\n" both
    /// become "A\nB\n" and compare equal.
    /// </summary>
    static string ProcessCertificateContent(string content)
    {
        content = content.Replace("\r", "");
        content += content.EndsWith('\n') ? "" : "\n";
        return content;
    }

    static string GetCertificate(string path)
    {
        try
        {
            if (!File.Exists(path))
                return "";

            using var reader = File.OpenText(path);
            return reader.ReadToEnd();
        }
        catch
        {
            return "";
        }
    }

    static bool SetCertificate(string path, string content)
    {
        try
        {
            // Blank content means removal: returns true only when a file was actually deleted, and
            // false when there was nothing to remove.
            if (string.IsNullOrWhiteSpace(content))
            {
                if (File.Exists(path))
                {
                    File.Delete(path);

                    return true;
                }

                return false;
            }

            var dir = Path.GetDirectoryName(path);

            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // Both sides are normalized before the ordinal compare, so differing line endings
            // alone never cause a rewrite or a true result.
            var currentContent = File.Exists(path)
                ? ProcessCertificateContent(File.ReadAllText(path))
                : null;

            content = ProcessCertificateContent(content);

            if (!string.Equals(content, currentContent, StringComparison.Ordinal))
            {
                File.WriteAllText(path, content);

                return true;
            }
        }
        catch { }

        return false;
    }
    
    /// <summary>
    /// Each file reads as an empty string when absent or unreadable; Enabled is true when either
    /// file exists, even if only one of the pair is present.
    /// </summary>
    static CertificateInfo ReadCertificateInfo(this IPhoneSystem ps, string networkInterface) =>
        new()
        {
            Interface = networkInterface,
            Certificate = GetCertificate(ps.GetDomainCertPath(networkInterface)),
            PrivateKey = GetCertificate(ps.GetDomainPrivateKeyPath(networkInterface)),
            Enabled = File.Exists(ps.GetDomainCertPath(networkInterface)) || File.Exists(ps.GetDomainPrivateKeyPath(networkInterface)),
        };

    static bool WriteCertificateInfo(this IPhoneSystem ps, CertificateInfo info)
    {
        bool updated = false;

        // The non-short-circuiting |= means the key file is still written even when the
        // certificate write already returned true.
        updated |= SetCertificate(ps.GetDomainCertPath(info.Interface), info.Certificate);
        updated |= SetCertificate(ps.GetDomainPrivateKeyPath(info.Interface), info.PrivateKey);

        return updated;
    }
    
    public static CertificateInfo GetCertificateInfo(this IPhoneSystem ps)
    {
        var domain = ps.GetParameter<string>(CustomProperties.PsDirectSIPLocalDomain);

        // Without a configured domain no files are looked up, and the result carries empty texts
        // with Interface and Enabled left at their defaults.
        return string.IsNullOrEmpty(domain) 
            ? new()
            {
                PrivateKey = string.Empty,
                Certificate = string.Empty,
            }
            : ps.ReadCertificateInfo(domain);
    }

    public static bool SetCertificateInfo(this IPhoneSystem ps, CertificateInfo certificate) => 
        ps.WriteCertificateInfo(certificate);
    
    public static IPEndPoint? ParseIpAddressWithPort(string ipAddressWithPort)
    {
        var parsedAddress = GenericValidators.ParseDomainOrIpWithPort(ipAddressWithPort);
        
        if (parsedAddress is null)
            return null;

        // Only literal IP addresses pass, so any host name text yields null here; a missing port
        // becomes 0 through GetValueOrDefault.
        if (!IPAddress.TryParse(parsedAddress.Value.Item1, out var ip))
            return null;

        return new(ip, parsedAddress.Value.Item2.GetValueOrDefault());
    }
}
