/*
 * After an update, copies the instance's web certificate and key into the phone system's secure
 * SIP configuration when the phone system's settings call for it. PbxUpdated is the entry point
 * and calls CopySipCertificatesIfNeed. That method loads the configuration server settings,
 * connects through PhoneSystemConnector, checks the phone system parameters and the certificate
 * files, and then hands the bytes to SecureSipConfigurationUpdater. Once a connection exists it is
 * released in a finally block, and every failure is caught and logged, so neither method throws.
 */
using ExtensionUtils;
using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using PostInstall.Services.ConfigurationServerSettings;
using System;
using System.IO;
using SOLLAVEX.Configuration;

namespace PostInstall;

public class PbxUpdate
{
    private readonly ILogger<PbxUpdate> logger;

    private readonly IInstallConfig config;

    private readonly IConfigurationServerSettingsProvider configurationServerSettingsProvider;

    private readonly PhoneSystemConnector phoneSystemConnector;

    private readonly SecureSipConfigurationUpdater secureSipConfigurationUpdater;

    public PbxUpdate(
        ILogger<PbxUpdate> logger,
        IInstallConfig config,
        IConfigurationServerSettingsProvider configurationServerSettingsProvider,
        PhoneSystemConnector phoneSystemConnector,
        SecureSipConfigurationUpdater secureSipConfigurationUpdater)
    {
        this.logger = logger;
        this.config = config;
        this.configurationServerSettingsProvider = configurationServerSettingsProvider;
        this.phoneSystemConnector = phoneSystemConnector;
        this.secureSipConfigurationUpdater = secureSipConfigurationUpdater;
    }

    /// <summary>
    /// Each unmet condition returns early with a log entry; those returns still pass through the
    /// inner finally, so the disconnect runs before the completion message is logged.
    /// </summary>
    private void CopySipCertificatesIfNeed(string nginxConfigFolder)
    {
        try
        {
            var cfgServerSettings = configurationServerSettingsProvider.Load();
            var ps = phoneSystemConnector.ConnectToPhoneSystem(cfgServerSettings);
                
            // ConnectToPhoneSystem returns null on timeout or when Reset throws. Throwing here
            // goes straight to the outer catch and skips the inner finally, so no disconnect is
            // attempted in that case.
            if (ps == null)
            {
                throw new Exception("Can't connect to PhoneSystem");
            }

            try
            {
                var use3CXFQDN = ps.Is3CXFQDN();
                logger.LogInformation("INST_USE3CXFQDN = `{Value}`", use3CXFQDN);

                // The copy only applies when this flag from the phone system is set; otherwise
                // nothing is changed.
                if (!use3CXFQDN)
                {
                    logger.LogInformation("use3cxFqdn is false. Skip.");
                    return;
                }

                // A value of "1", compared ignoring case, marks the current certificate as a
                // temporary self-signed one, which is not copied. Any other value, including null,
                // lets the copy go ahead.
                bool isTemporaryCertificateGenerated = string.Equals(ps.GetParameterValue(config.TemporarySelfSignedCertificateGeneratedParameterName), "1", StringComparison.OrdinalIgnoreCase);
                logger.LogInformation("Is temporary certificate generated = `{Value}`", isTemporaryCertificateGenerated);
                if (isTemporaryCertificateGenerated)
                {
                    logger.LogInformation("Do not copy self-signed certificate to SIP certificates folder");
                    return;
                }

                // Certificates are looked up in a per-instance subfolder; for example, folder
                // /etc/nginx with instance name inst1 gives /etc/nginx/inst1.
                var nginxConfigPath = Path.Combine(nginxConfigFolder, config.InstanceName);
                logger.LogInformation("Instance certificates folder = `{Value}`", nginxConfigPath);

                if (!Directory.Exists(nginxConfigPath))
                {
                    logger.LogInformation("Instance configuration nginx folder is not found. Skip.");
                    return;
                }

                // PBXPUBLICIP is used as the file-name prefix; for example, pbx.example.com gives
                // pbx.example.com-crt.pem and pbx.example.com-key.pem in that folder.
                var fqdn = ps.GetParameterValue("PBXPUBLICIP");
                logger.LogInformation("FQDN = `{Value}`", fqdn);

                var certFilePath = Path.Combine(nginxConfigPath, fqdn + "-crt.pem");
                var certKeyFilePath = Path.Combine(nginxConfigPath, fqdn + "-key.pem");

                logger.LogInformation("Certificate file path = `{Certificate}`, Certificate key file path = `{CertificateKey}`", certFilePath, certKeyFilePath);

                // Both files must exist; if either is missing, the method ends without touching
                // the SIP configuration.
                if (!File.Exists(certFilePath))
                {
                    logger.LogInformation("Certificate file not found. Skip.");
                    return;
                }
                if (!File.Exists(certKeyFilePath))
                {
                    logger.LogInformation("Certificate key file path");
                    return;
                }

                var cert = File.ReadAllBytes(certFilePath);
                logger.LogInformation("Certificate loaded. Size = `{Value}`", cert.Length);
                var certKey = File.ReadAllBytes(certKeyFilePath);
                logger.LogInformation("Certificate key loaded. Size = `{Value}`", certKey.Length);

                // Passes the whole files' bytes as read, with cluster-wide mode on and cluster
                // installation and mTLS off. The open session ps is passed so the updater works on
                // the same connection.
                secureSipConfigurationUpdater.UpdateSecureSipConfiguration(cert, certKey, clusterWideModeIsOn: true, isClusterInstallation: false, isPBXMTLS: false, ps);
            }
            finally
            {
                // Runs on every exit from the inner try, including the early returns and an
                // exception from the updater.
                phoneSystemConnector.DisconnectFromPhoneSystem();
            }
        }
        catch (Exception ex)
        {
            logger.LogInformation(ex, "CopySipCertificatesIfNeed error");
        }

        logger.LogInformation("CopySipCertificatesIfNeed completed");
    }

    /// <summary>
    /// CopySipCertificatesIfNeed already catches its own exceptions, so this catch only covers the
    /// version lookup and logging around the call.
    /// </summary>
    public void PbxUpdated(string nginxConfigFolder)
    {
        try
        {
            logger.LogInformation("PbxUpdated, tool version: `{Version}`, nginxConfigFolder = `{Path}`", StaticVersion.FileVersion, nginxConfigFolder);
            CopySipCertificatesIfNeed(nginxConfigFolder);
        }
        catch (Exception ex)
        {
            logger.LogInformation(ex, "Error on PbxUpdate");
        }

        logger.LogInformation("PbxUpdated completed");
    }
}
