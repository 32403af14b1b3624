/*
 * Moves the contents of a restored backup into the setup settings that drive the rest of the
 * install, changing the passed SetupSettings in place. CopyBackupDataToSetupSettings copies the
 * license, certificate and FQDN data. It sets skip flags so questions the backup already answers
 * are not asked again. It then picks the certificate issuer from those results and adds the
 * current port settings to the setup options as reusable answers. The ERP service is called only
 * when the backup names a domain code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using PostInstall.Services.PasswordGeneration;

namespace PostInstall;

public class Restorer : IRestorer
{
    private readonly ILogger<Restorer> _logger;
    private readonly IErpService _erpService;
    private readonly IPasswordGenerationService _passwordGenerationService;

    public Restorer(ILogger<Restorer> logger, IErpService erpService, IPasswordGenerationService passwordGenerationService)
    {
        _logger = logger;
        _erpService = erpService;
        _passwordGenerationService = passwordGenerationService;
    }

    public void CopyBackupDataToSetupSettings(BackupSettings backupSettings, SetupSettings setupSettings, string backupFilePath, string backupPassword)
    {
        setupSettings.BackupSettings = backupSettings;
        // An empty or null password means the backup is treated as unencrypted.
        setupSettings.BackupEncrypted = !string.IsNullOrEmpty(backupPassword);
        setupSettings.BackupPassword = backupPassword;
        setupSettings.LicenseKey = backupSettings.LicenseKey;

        if (backupSettings.Certificate != null)
        {
            setupSettings.CertificateSettings.Certificate = backupSettings.Certificate.CertificateContent;
            // Each loaded-from-backup flag is set only for a part that is present and is never
            // cleared here, so a backup with a key but no certificate marks only the key.
            if (setupSettings.CertificateSettings.Certificate is not null)
            {
                setupSettings.CertificateSettings.CertificateLoadedFromBackup = true;
            }

            setupSettings.CertificateSettings.CertificateKey = backupSettings.Certificate.CertificateKeyContent;
            if (setupSettings.CertificateSettings.CertificateKey is not null)
            {
                setupSettings.CertificateSettings.CertificateKeyLoadedFromBackup = true;
            }

            setupSettings.CertificateSettings.CsrPem = backupSettings.Certificate.CsrContent;
        }

        if (backupSettings.FqdnSettings is {} fqdnSettings)
        {
            // Either name being present is enough to skip the DNS name step, and each name also
            // skips its own questions. Both names are copied even when empty, overwriting earlier
            // values.
            if (!string.IsNullOrEmpty(fqdnSettings.ExternalFqdn) || !string.IsNullOrEmpty(fqdnSettings.InternalFqdn))
            {
                setupSettings.NetworkSettings.SkipFqdnDnsNameSettings = true;

                if (string.IsNullOrEmpty(fqdnSettings.ExternalFqdn) == false)
                {
                    setupSettings.NetworkSettings.Skip3cxFqdnSettings = true;
                    setupSettings.NetworkSettings.SkipExternalFqdnSettings = true;
                    setupSettings.NetworkSettings.SkipNeed3cxFqdnSettings = true;
                }

                if (string.IsNullOrEmpty(fqdnSettings.InternalFqdn) == false)
                {
                    setupSettings.NetworkSettings.SkipInternalFqdnSettings = true;
                }


                setupSettings.NetworkSettings.ExternalFqdn = fqdnSettings.ExternalFqdn;

                setupSettings.NetworkSettings.InternalFqdn = fqdnSettings.InternalFqdn;

                if (string.IsNullOrEmpty(fqdnSettings.FqdnDomainCode))
                {
                    setupSettings.NetworkSettings.Need3cxFqdn = false;
                }
                else
                {
                    setupSettings.NetworkSettings.Need3cxFqdn = true;

                    try
                    {
                        // The code must match exactly and case-sensitively; no match leaves
                        // FqdnDomain null.
                        setupSettings.NetworkSettings.FqdnDomain = _erpService.DnsSuffixes.FirstOrDefault(s => String.Equals(s.Code, fqdnSettings.FqdnDomainCode, StringComparison.Ordinal));
                    }
                    catch (AggregateException e)
                    {
                        _logger.LogInformation(e, "Exception receiving DnsSuffixes");

                        if (e.InnerException is not null)
                        {
                            _logger.LogInformation(e.InnerException, "Exception receiving DnsSuffixes (Inner Exception)");
                        }
                        // Only AggregateException is handled here: the DNS name step is turned
                        // back on so the user is asked again, and FqdnDomain keeps its previous
                        // value. Other exceptions propagate to the caller.
                        setupSettings.NetworkSettings.SkipFqdnDnsNameSettings = false;
                    }
                }
            }
        }

        // Custom is chosen only when the domain-code flag set above is false and the backup
        // carries certificate text. With the flag false and a certificate present the result is
        // Custom; with the flag true it is LetsEncrypt even if there is a certificate. When the
        // backup has no FQDN data, the flag keeps its prior value.
        setupSettings.CertificateSettings.CertificateIssuer = !setupSettings.NetworkSettings.Need3cxFqdn && backupSettings.Certificate is not null && backupSettings.Certificate.CertificateContent is not null ? CertificateIssuer.Custom : CertificateIssuer.LetsEncrypt;
        setupSettings.BackupFilePath = backupFilePath;

        setupSettings.SetupConfig ??= new SetupConfig();

        setupSettings.SetupConfig.ManagementConsoleWizardSettings = backupSettings.ManagementConsoleWizardSettings;

        if (!string.IsNullOrEmpty(setupSettings.SetupConfig.ManagementConsoleWizardSettings.OperatorExtension))
        {
            setupSettings.FillOperator(_passwordGenerationService);
        }

        // A missing value turns the helper off but leaves its skip flag untouched, so that
        // question can still be asked.
        if (backupSettings.EnableDnsHelper.HasValue)
        {
            setupSettings.NetworkSettings.EnableDnsHelper = backupSettings.EnableDnsHelper.Value;
            setupSettings.NetworkSettings.SkipEnableDnsHelper = true;
        }
        else
        {
            setupSettings.NetworkSettings.EnableDnsHelper = false;
        }

        setupSettings.InstallFromBackup = true;

        var reuseAnswers = new List<Option>();
        // Port answers come from the current settings, not from the backup, and ports of zero or
        // less are left out. For example, TunnelPort 5001 with SipPort 0 adds only a TunnelPort
        // option with the answer "5001".
        if (setupSettings.NetworkSettings.TunnelPort > 0)
        {
            reuseAnswers.Add(new Option { Code = "TunnelPort", Answer = setupSettings.NetworkSettings.TunnelPort.ToString() });
        }

        if (setupSettings.NetworkSettings.SipPort > 0)
        {
            reuseAnswers.Add(new Option { Code = "SipPort", Answer = setupSettings.NetworkSettings.SipPort.ToString() });
        }

        if (setupSettings.NetworkSettings.NginxHttpPort > 0)
        {
            reuseAnswers.Add(new Option { Code = "HttpPort", Answer = setupSettings.NetworkSettings.NginxHttpPort.ToString() });
        }

        if (setupSettings.NetworkSettings.NginxHttpsPort > 0)
        {
            reuseAnswers.Add(new Option { Code = "HttpsPort", Answer = setupSettings.NetworkSettings.NginxHttpsPort.ToString() });
        }

        // Union keeps the existing options first and drops a new one only if Option's equality
        // treats it as equal to one already present.
        setupSettings.SetupConfig.Options = (setupSettings.SetupConfig.Options ?? Array.Empty<Option>()).Union(reuseAnswers).ToArray();
    }
}
