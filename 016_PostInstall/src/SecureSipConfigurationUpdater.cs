/*
 * Hands the web certificate and its key to the phone system's secure SIP configuration: the two
 * PEM files in the folder named by SECURESIPPATH, named after the public host name, and a
 * certificate update notice to the phone system when either file changed.
 */
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;

namespace PostInstall;

public class SecureSipConfigurationUpdater(ILogger<SecureSipConfigurationUpdater> logger)
{
    /// <summary>
    /// Only a certificate of the cluster-wide host name goes to secure SIP; any other one (a
    /// custom certificate) leaves the configuration as it is. Returns true when the SIP service
    /// was told to take the new files.
    /// </summary>
    public bool UpdateSecureSipConfiguration(byte[] certificate, byte[] certificateKey, bool clusterWideModeIsOn,
        bool isClusterInstallation, bool isPBXMTLS, IPhoneSystem ps)
    {
        if (!clusterWideModeIsOn || certificate == null || certificateKey == null || ps == null)
        {
            logger.LogInformation("Secure SIP configuration is not changed");
            return false;
        }

        var folder = ps.GetParameterValue("SECURESIPPATH");
        var fqdn = ps.GetParameterValue("PBXPUBLICIP");
        if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(fqdn))
        {
            logger.LogInformation("SECURESIPPATH or PBXPUBLICIP is not set: secure SIP configuration is not changed");
            return false;
        }

        Directory.CreateDirectory(folder);
        var changed = WriteIfChanged(Path.Combine(folder, fqdn + "-crt.pem"), certificate)
            | WriteIfChanged(Path.Combine(folder, fqdn + "-key.pem"), certificateKey);
        logger.LogInformation("Secure SIP certificate files in `{Folder}` changed = {Changed}", folder, changed);
        if (changed)
        {
            ps.NotifyParameterUpdate("UPDATE_CERTIFICATES", null);
        }

        return changed;
    }

    private static bool WriteIfChanged(string path, byte[] contents)
    {
        if (File.Exists(path) && File.ReadAllBytes(path).AsSpan().SequenceEqual(contents))
        {
            return false;
        }

        File.WriteAllBytes(path, contents);
        return true;
    }
}
