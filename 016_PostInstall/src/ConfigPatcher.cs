/*
 * Writes the web server (nginx) configuration of the instance: one file,
 * <nginx config folder>/<instance>.conf, with the HTTP and HTTPS ports, the host name, the
 * certificate and key files, the reports, web root and MyPhone folders and the back end the other
 * requests go to. Also places the certificate files of the instance (SetupCertificateFolders) and
 * rewrites the file of an installed phone system from the values it holds.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ExtensionUtils;
using Microsoft.Extensions.Logging;

namespace PostInstall;

public class ConfigPatcher(IInstallConfig config, ILogger<ConfigPatcher> logger) : IConfigPatcher
{
    private string ConfigFilePath => Path.Combine(Utils.NginxConfigFolder, config.InstanceName + ".conf");

    /// <summary>
    /// The certificate, key and CSR of the external host name go to the instance's certificate
    /// folder under the app data folder.
    /// </summary>
    public void SetupCertificateFolders(SetupSettings settings)
    {
        var cs = settings.CertificateSettings;
        cs.DomainName = settings.NetworkSettings.ExternalFqdn;
        var folder = CertificateUtils.GetCertificateFolderPathForNginx(settings.AppData, config.InstanceName);
        Directory.CreateDirectory(folder);
        var paths = CertificateUtils.GetCertificatePathsForNginx(folder, cs.DomainName);
        cs.CertificateFullPath = paths.CertificateFullPath;
        cs.CertificateKeyFullPath = paths.CertificateKeyFullPath;
        cs.CsrPemFullPath = Path.Combine(folder, cs.DomainName + "-csr.pem");
        logger.LogInformation("Certificate folder = `{Folder}`, domain = `{Domain}`", folder, cs.DomainName);
    }

    /// <summary>
    /// Returns true when the file changed (a new file counts as changed).
    /// </summary>
    public bool PatchNginxConfig(string fullCertificatePath, string fullCertificateKeyPath, string fqdn, string localLink,
        ushort httpPort, ushort httpsPort, string reportsDirectoryPath, string wwwRootPath, string myPhonePath)
    {
        var text = string.Join("\n",
            $"# {config.InstanceName}: written by the installer",
            "server {",
            $"    listen {httpPort.ToString(CultureInfo.InvariantCulture)};",
            $"    listen {httpsPort.ToString(CultureInfo.InvariantCulture)} ssl;",
            $"    server_name {fqdn};",
            $"    ssl_certificate {fullCertificatePath};",
            $"    ssl_certificate_key {fullCertificateKeyPath};",
            $"    location /reports/ {{ alias {reportsDirectoryPath}/; }}",
            $"    location /myphone/ {{ alias {myPhonePath}/; }}",
            $"    location / {{ root {wwwRootPath}; try_files $uri @backend; }}",
            $"    location @backend {{ proxy_pass {localLink}; }}",
            "}",
            "");
        var path = ConfigFilePath;
        if (File.Exists(path) && File.ReadAllText(path) == text)
        {
            logger.LogInformation("nginx config `{Path}` is up to date", path);
            return false;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        logger.LogInformation("nginx config `{Path}` written", path);
        return true;
    }

    /// <summary>
    /// Rewrites the installed instance's file in the current form, keeping its ports, host name,
    /// certificate files and back end; the folders are those of this installation.
    /// </summary>
    public void RegenerateNginxConfigForInstalledPbx(SetupSettings setupSettings)
    {
        var path = ConfigFilePath;
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("nginx config of the installed phone system not found", path);
        }

        var text = File.ReadAllText(path);
        string Value(string pattern) => Regex.Match(text, pattern, RegexOptions.Multiline).Groups[1].Value;
        PatchNginxConfig(
            Value(@"^\s*ssl_certificate (\S+);"),
            Value(@"^\s*ssl_certificate_key (\S+);"),
            Value(@"^\s*server_name (\S+);"),
            Value(@"proxy_pass (\S+);"),
            ushort.Parse(Value(@"^\s*listen (\d+);"), CultureInfo.InvariantCulture),
            ushort.Parse(Value(@"^\s*listen (\d+) ssl;"), CultureInfo.InvariantCulture),
            setupSettings.PhoneSystemConfiguration.ReportsDirectoryPath,
            Path.Combine(setupSettings.AppData, "Data", "Http", "wwwroot"),
            Path.Combine(setupSettings.AppData, config.InstanceName, "Data", "Http", "Interface", "MyPhone"));
    }
}
