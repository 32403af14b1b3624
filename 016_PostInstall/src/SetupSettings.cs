/*
 * Holds the setup state for one install run: the parsed SetupConfig, backup details, license
 * flags, and the network, certificate and phone system sections. SettingsConstructor fills it from
 * command-line options and derives paths and URLs into those sections. FillOperator then replaces
 * the extension list with one default operator extension built from the wizard settings.
 */
using Microsoft.Win32;
using System.Xml.Serialization;
using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using PostInstall.DataProviders;
using PostInstall.Services.PasswordGeneration;

namespace PostInstall
{
    public class SetupSettings
    {
        /// <summary>
        /// These three sections start as new objects, so SettingsConstructor can write into them
        /// without null checks.
        /// </summary>
        public PhoneSystemConfiguration PhoneSystemConfiguration { get; set; } = new PhoneSystemConfiguration();
        public CertificateSettings CertificateSettings { get; set; } = new CertificateSettings();
        public NetworkSettings NetworkSettings { get; set; } = new NetworkSettings();

        public bool SetupCancelled { get; set; }
        public bool WebConfigTool { get; set; }
        public string[] ApplicationStartArgs { get; set; }

        public bool InstallFromConfig { get; set; }

        public bool ManualInstallation { get; set; }

        /// <summary>
        /// Always the inverse of ManualInstallation; it has no storage of its own.
        /// </summary>
        public bool IsAutoInstallation => !ManualInstallation;

        public bool InstallFromBackup { get; set; }
        public bool PredifinedSetupConfig { get; set; }

        public SetupType SetupType { get; set; }

        public bool Multiinstance { get; set; }

        public string AppBin { get; set; }
        public string AppData { get; set; }

        public string LicenseKey { get; set; }
        public bool IsRestrictedLicenseKey { get; set; }
        public bool IsPbxEditionLicenseKey { get; set; }
        public bool IsEnterpriseLicenseKey { get; set; }
        /// <summary>
        /// True for any unrestricted license. A restricted license allows it only for a main setup
        /// that uses the issuer SettingsConstructor sets by default, with the FQDN requirement flag
        /// in NetworkSettings off.
        /// </summary>
        public bool AllowCustomFqdn => IsRestrictedLicenseKey == false || (SetupType == SetupType.Main && CertificateSettings.CertificateIssuer == CertificateIssuer.SollavexCertificate && NetworkSettings.Need3cxFqdn == false);
        /// <summary>
        /// True only for installs driven by a config file outside the web configuration tool.
        /// </summary>
        public bool ShouldRetryCallsToErp => InstallFromConfig && !WebConfigTool;

        public string BackupFilePath { get; set; }
        public bool BackupEncrypted { get; set; }
        public Version BackupVersion { get; set; }
        public string BackupPassword { get; set; }

        public SetupConfig SetupConfig { get; set; }
        public BackupSettings BackupSettings { get; set; }

        /// <summary>
        /// Needs SetupConfig and its wizard settings to be non-null, and the password service
        /// supplies the auth ID and generated passwords.
        /// </summary>
        public void FillOperator(IPasswordGenerationService passwordGenerationService)
        {
            // Replaces any extensions already read from the file with exactly this one entry.
            SetupConfig.Extensions = new[] { new Extension()
                {
                    // An explicit operator password wins even when empty, and only null falls back
                    // to a generated one. The rest are fixed device defaults: generic SIP
                    // provisioning, LAN-only access, SIP port 5065, and audio ports 14000 through
                    // 14019, a range of 20.
                    Number = SetupConfig.ManagementConsoleWizardSettings.OperatorExtension,
                    AuthID = passwordGenerationService.DefaultAuthId(),
                    AuthPassword = passwordGenerationService.DefaultPassword(),
                    EmailAddress = SetupConfig.ManagementConsoleWizardSettings.OperatorExtensionEmailAddress,
                    WebclientPassword = SetupConfig.ManagementConsoleWizardSettings.OperatorExtensionPassword ?? passwordGenerationService.DefaultPassword(),
                    FirstName = SetupConfig.ManagementConsoleWizardSettings.OperatorExtensionFirstName,
                    LastName = SetupConfig.ManagementConsoleWizardSettings.OperatorExtensionLastName,
                    Language = SetupConfig.ManagementConsoleWizardSettings.PromptSetNodeName,
                    ProvisionType = SOLLAVEX.Configuration.Templates.ProvType.GenericSIPDevice,
                    PbxDeliversAudio = false,
                    SupportReinvites = true,
                    SupportReplacesHeader = true,
                    SipPort = 5065,
                    AudioFirts = 14000,
                    AudioLast = 14019,
                    AllowLanOnly = true
                }
            };
        }
    }
}
