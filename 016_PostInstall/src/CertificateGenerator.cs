/*
 * Issues, stores and renews the TLS certificate that nginx serves for the phone system's domain.
 * During install, SendCreateFqdnReqeust prepares an RSA key and CSR for the Sollavex issuer and
 * posts the create-FQDN request to the ERP service. WaitCertificates then waits for the outcome
 * and copies the issued PEM and related values into SetupSettings, and SaveCertificates writes the
 * files, patches the nginx config and reloads or starts nginx. For renewal, RenewCertificates
 * reads thresholds and ports from phone-system parameters and lets ProcessCertificatesDirectory
 * decide, from an hour window and the expiry date, whether to request a new certificate. It then
 * writes results back as parameters, updates secure SIP, reloads nginx and notifies admins by
 * event log and email. ConvertPfxToPem and DecryptPemCertificateKey turn PFX or encrypted PEM
 * input into plain PEM bytes.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using UriBuilder = System.UriBuilder;


using _BRIVOLIA.Mail;
using ExtensionUtils;
using _BRIVOLIACloudDBManager;
using IpUpdater;
using Microsoft.Extensions.Logging;
using PostInstall.Services.ConfigurationServerSettings;
using SOLLAVEX.Configuration;

namespace PostInstall;

/// <summary>
/// All fields are readonly injected services, so the flows share no state through the instance;
/// data moves through the SetupSettings object or through phone-system parameters.
/// </summary>
internal sealed class CertificateGenerator : ICertificateGenerator
{
    private readonly INginxHelper _nginx;
    private readonly ILogger<CertificateGenerator> _logger;
    private readonly IConsoleWrapper _console;
    private readonly IInstallConfig _config;
    private readonly IConfigPatcher _configPatcher;
    private readonly IErpService _erpService;
    private readonly SecureSipConfigurationUpdater _secureSipConfigurationUpdater;
    private readonly IConfigurationServerSettingsProvider _configurationServerSettingsProvider;
    /// <summary>
    /// RenewCertificates connects through this at the start and always disconnects in its finally
    /// block, so ProcessCertificatesDirectory and NotifyAdmin only use the PhoneSystem while that
    /// connection is open.
    /// </summary>
    private readonly PhoneSystemConnector _phoneSystemConnector;

    /// <summary>
    /// Both arrays hold ASCII PEM text: the PKCS#10 request and the PKCS#1 RSA private key that
    /// signed it, so the certificate later issued for this CSR only works with this key.
    /// </summary>
    private record CsrAndCertificateKey(byte[] CsrPemFile, byte[] KeyFile);

    /// <summary>
    /// Phone-system parameter names read by RenewCertificates; an hour that is unparsable or
    /// outside 0–23 falls back to 0 for the start and 7 for the end.
    /// </summary>
    private const string RegenerateNotSelfSignedCertificatesFromHourParameterName = "REGENERATE_NOT_SELF_SIGNED_CERTIFICATES_FROM_HOUR";
    private const string RegenerateNotSelfSignedCertificatesToHourParameterName = "REGENERATE_NOT_SELF_SIGNED_CERTIFICATES_TO_HOUR";
    /// <summary>
    /// When this parameter is unparsable or negative, DaysBeforeExpireToRegenerateCertificate is
    /// used instead.
    /// </summary>
    private const string RegenerateCertificateExpiredInDaysParameterName = "REGENERATE_CERTIFICATE_EXPIRED_IN_DAYS";
    /// <summary>
    /// Default renewal threshold in days: with 25, a certificate expiring in 24.5 days is renewed
    /// while one with 30 days left is skipped.
    /// </summary>
    private const int DaysBeforeExpireToRegenerateCertificate = 25;

    public CertificateGenerator(
        INginxHelper nginx,
        ILogger<CertificateGenerator> logger,
        IConsoleWrapper console,
        IInstallConfig config,
        IConfigPatcher configPatcher,
        IErpService erpService,
        SecureSipConfigurationUpdater secureSipConfigurationUpdater,
        IConfigurationServerSettingsProvider configurationServerSettingsProvider,
        PhoneSystemConnector phoneSystemConnector)
    {
        _nginx = nginx;
        _logger = logger;
        _console = console;
        _config = config;
        _configPatcher = configPatcher;
        _erpService = erpService;
        _secureSipConfigurationUpdater = secureSipConfigurationUpdater;
        _configurationServerSettingsProvider = configurationServerSettingsProvider;
        _phoneSystemConnector = phoneSystemConnector;
    }

    /// <summary>
    /// Overwrites any existing file and creates the parent folder first. An empty path or null
    /// content is only logged and skipped, never thrown, so callers can pass optional parts such as
    /// a CSR that is null for custom certificates; the comment text only labels the log lines.
    /// </summary>
    private void SaveFile(string? fullPath, byte[]? content, string comment)
    {
        if (string.IsNullOrEmpty(fullPath))
        {
            _logger.LogInformation("{Comment}: path is empty", comment);
            return;
        }

        if (content == null)
        {
            _logger.LogInformation("{Comment}: content is null", comment);
            return;
        }

        var certificateDir = Path.GetDirectoryName(fullPath);
        if (!Directory.Exists(certificateDir))
        {
            Directory.CreateDirectory(certificateDir!);
        }

        File.WriteAllBytes(fullPath, content);
        _logger.LogInformation("{Comment}: saved {Count} bytes to `{Path}`", comment, content.Length, fullPath);
    }

    /// <summary>
    /// Deletes the certificate and key files; any failure, such as an access error or a missing
    /// folder, is logged as a warning and never thrown.
    /// </summary>
    public void RemoveNginxRegistration(string fullNginxConfigFilePath, string fullCertificatePath, string fullCertificateKeyPath, string fqdn)
    {
        try
        {
            File.Delete(fullCertificatePath);
            File.Delete(fullCertificateKeyPath);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Error removing certificates");
        }
    }

    /// <summary>
    /// Writes what WaitCertificates stored in CertificateSettings, so it must run after that step
    /// for the Sollavex issuer. Returns false only for an IOException, after telling the console
    /// user; any other exception is logged and rethrown.
    /// </summary>
    public bool SaveCertificates(SetupSettings settings)
    {
        _logger.LogInformation("SaveCertificates started");
        try
        {
            var fullCertificatePath = settings.CertificateSettings.CertificateFullPath;
            var fullCertificateKeyPath = settings.CertificateSettings.CertificateKeyFullPath;
            SaveFile(fullCertificatePath, settings.CertificateSettings.Certificate, "Certificate");
            SaveFile(fullCertificateKeyPath, settings.CertificateSettings.CertificateKey, "Certificate Key");
            // For custom certificates CsrPem is null, so SaveFile skips this file without error.
            SaveFile(settings.CertificateSettings.CsrPemFullPath, settings.CertificateSettings.CsrPem, "CSR PEM");

            // nginx is pointed at the files only when both paths are set; the two folders under
            // AppData are passed as the shared web root and the per-instance MyPhone interface
            // folder.
            if (!string.IsNullOrEmpty(fullCertificatePath) && !string.IsNullOrEmpty(fullCertificateKeyPath))
            {
                _configPatcher.PatchNginxConfig(
                    fullCertificatePath, 
                    fullCertificateKeyPath, 
                    settings.CertificateSettings.DomainName,
                    settings.NetworkSettings.BackendServerUrl,
                    settings.NetworkSettings.NginxHttpPort,
                    settings.NetworkSettings.NginxHttpsPort,
                    settings.PhoneSystemConfiguration.ReportsDirectoryPath,
                    Path.Combine(settings.AppData, "Data", "Http", "wwwroot"),
                    Path.Combine(settings.AppData, _config.InstanceName, "Data", "Http", "Interface", "MyPhone")
                    );
            }

            // On Linux the enable process is awaited before ReloadNginx runs, so the reload
            // follows its exit; on other platforms nginx is started instead of reloaded.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                using var call = Process.Start("/usr/sbin/BRIVOLIAEnableNginx");
                _logger.LogInformation("Process to expose BRIVOLIA in nginx started");
                call.WaitForExit();
                _logger.LogInformation("BRIVOLIA added to nginx");
                
                _nginx.ReloadNginx(settings.AppBin);
            }
            else
            {
                _nginx.StartNginx();
            }
        }
        catch (IOException e)
        {
            _console.WriteLine(string.Format(Strings.Get("CAN_NOT_SAVE_CERTIFICATE"), e.Message));
            _logger.LogInformation(e, "Can't save certificate");
            return false;
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Can't save certificate");
            throw;
        }

        _logger.LogInformation("SaveCertificates finished");
        return true;
    }

    /// <summary>
    /// Copies the certificate's private key into a new algorithm instance through an encrypted
    /// PKCS#8 export and import, then runs exportMethod on that copy and wraps the DER bytes in
    /// PEM. The password and single iteration are used only inside this method, and the encrypted
    /// bytes never leave it. The label is algName plus PRIVATE KEY: RSA gives RSA PRIVATE KEY, a
    /// null algName gives PRIVATE KEY.
    /// </summary>
    private static string ConvertKeyToPem<T>(T oldKey, Func<T> algConstructor, Func<T, byte[]> exportMethod, string algName)
        where T : AsymmetricAlgorithm
    {
        using var newKey = algConstructor();
        var keyPkcs8 = oldKey.ExportEncryptedPkcs8PrivateKey("temppass1", new PbeParameters(
            PbeEncryptionAlgorithm.Aes128Cbc,
            HashAlgorithmName.SHA256,
            1));

        newKey.ImportEncryptedPkcs8PrivateKey("temppass1", keyPkcs8, out _);
        return CertificateUtils.DerToPem(exportMethod(newKey), (string.IsNullOrEmpty(algName) ? string.Empty : algName + " ") + "PRIVATE KEY");
    }

    /// <summary>
    /// Chooses the converter by the public key's algorithm OID. RSA is written as PKCS#1, DSA as
    /// unlabelled PKCS#8, and an EC key is read as ECDiffieHellman and written as SEC1 EC PRIVATE
    /// KEY. Any other OID throws ApplicationException, which ConvertPfxToPem turns into null; a
    /// certificate without a private key returns null directly.
    /// </summary>
    private static string? GetPrivateKey(X509Certificate2 certificate)
    {
        if (!certificate.HasPrivateKey)
        {
            return null;
        }

        return certificate.PublicKey.Oid.Value switch
        {
            "1.2.840.113549.1.1.1" => ConvertKeyToPem(
                certificate.GetRSAPrivateKey(), RSA.Create, rsa => rsa.ExportRSAPrivateKey(), "RSA"),
            "1.2.840.10040.4.1" => ConvertKeyToPem(
                certificate.GetDSAPrivateKey(), DSA.Create, dsa => dsa.ExportPkcs8PrivateKey(), null),
            "1.2.840.10045.2.1" => ConvertKeyToPem(
                certificate.GetECDiffieHellmanPrivateKey(), ECDiffieHellman.Create, ecd => ecd.ExportECPrivateKey(), "EC"),
            _ => throw new ApplicationException("Unknown key type " + certificate.PublicKey.Oid.Value)
        };
    }

    /// <summary>
    /// Loads the PKCS#12 bytes with Exportable so the key can be read out, and returns the leaf
    /// plus intermediates as one PEM text and the key as PEM, both ASCII. A wrong password, bad
    /// data, or a missing or unsupported key gives null instead of an exception.
    /// </summary>
    public CertificateAndKey? ConvertPfxToPem(byte[] pfxBytes, string password)
    {
        try
        {
            _logger.LogInformation("ConvertPfxToPem");
            using var certificate = X509CertificateLoader.LoadPkcs12(pfxBytes, password, X509KeyStorageFlags.Exportable);
            
            // Export with X509ContentType.Cert gives only the DER certificate without the key,
            // which GetPrivateKey reads separately.
            var certificateText = CertificateUtils.DerToPem(certificate.Export(X509ContentType.Cert), "CERTIFICATE");

            var privateKey = GetPrivateKey(certificate);
            if (privateKey == null)
            {
                _logger.LogInformation("Certificate has no private key");
                return null;
            }

            // Chain building is best effort: a failure, or the 10-second limit on downloading
            // missing issuers, still returns the leaf on its own.
            try
            {
                _logger.LogInformation("Obtaining certificate chain");
                using var chain = X509Chain.Create();
                chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(10);

                chain.Build(certificate);
                // Index 0 is the leaf, already written, and the last element is the root, so only
                // the elements in between are appended. For example, leaf, intermediate and root
                // yields the leaf plus one intermediate, and a two-element chain adds nothing.
                for (var i = 1; i < chain.ChainElements.Count - 1; i++)
                {
                    var cert = chain.ChainElements[i].Certificate.Export(X509ContentType.Cert);
                    certificateText += CertificateUtils.DerToPem(cert, "CERTIFICATE");
                }
            }
            catch (Exception e)
            {
                _logger.LogInformation(e, "Error receiving certificate chain");
            }

            _logger.LogInformation("Certificate files converted");
            // PEM is base64 text with ASCII headers, so ASCII encoding loses nothing.
            return new CertificateAndKey(Encoding.ASCII.GetBytes(certificateText), Encoding.ASCII.GetBytes(privateKey));
        }
        catch (Exception e)
        {
            _logger.LogInformation(e, "Can not convert certificate");
            return null;
        }
    }

    /// <summary>
    /// Turns an encrypted PEM RSA key into a plain one using the given password; any failure,
    /// including a wrong password, is logged and returns null instead of throwing.
    /// </summary>
    public byte[]? DecryptPemCertificateKey(byte[] pemCertificateKey, string password)
    {
        try
        {
            var decryptedKey = CertificateUtils.DecryptRsaKey(Encoding.ASCII.GetString(pemCertificateKey), password);
            return Encoding.ASCII.GetBytes(decryptedKey);
        }
        catch (Exception e)
        {
            _logger.LogInformation(e, "Can not decrypt certificate key");
            return null;
        }
    }

    /// <summary>
    /// Makes a fresh 2048-bit RSA key on every call, so each install or renewal request gets a new
    /// pair that must be stored together with the certificate issued for its CSR.
    /// </summary>
    private CsrAndCertificateKey CreateCertificateKeyAndCsr(string domainName)
    {
        string GeneratePrivateKey()
        {
            using var rsa = RSA.Create(2048);
            return CertificateUtils.DerToPem(rsa.ExportRSAPrivateKey(), "RSA PRIVATE KEY");
        }

        // The key is parsed back from the PEM just produced, so the CSR is signed by exactly the
        // key returned to the caller. The subject holds only CN set to host, signed with SHA-256
        // and PKCS#1 v1.5 padding.
        string GenerateCsr(string host, string rsaPrivateKeyInPemFormat)
        {
            var certificationRequest = new X500DistinguishedName($"CN={host}");
            using var rsa = RSA.Create();
            var (rsaPrivateKeyData, _) = CertificateUtils.PemToDer(rsaPrivateKeyInPemFormat);
            rsa.ImportRSAPrivateKey(rsaPrivateKeyData, out _);
            var req = new CertificateRequest(certificationRequest, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var r = req.CreateSigningRequest();
            return CertificateUtils.DerToPem(r, "CERTIFICATE REQUEST");
        }

        _logger.LogInformation("CreateCerttificateKeyAndCsr");

        var privateKey = GeneratePrivateKey();
        var keyBytes = Encoding.ASCII.GetBytes(privateKey);

        var csr = GenerateCsr(domainName, privateKey);
        var csrBytes = Encoding.ASCII.GetBytes(csr);

        _logger.LogInformation("CreateCerttificateKeyAndCsr completed");
        
        return new CsrAndCertificateKey(csrBytes, keyBytes);
    }

    /// <summary>
    /// First half of the install flow. It prepares the certificate folders, sets CsrPem and
    /// CertificateKey on settings according to the issuer, and posts the create-FQDN request,
    /// blocking until it completes. An FqdnGenerationException, raised directly or wrapped by
    /// Result, becomes Failed with its message; other exceptions propagate. The Success value is
    /// what WaitCertificates expects.
    /// </summary>
    public SendCreateFqdnResult SendCreateFqdnReqeust(
        SetupSettings settings,
        Action<string, TimeSpan>? errorCallback,
        Action? retryCallback,
        Action<CreateFqdnState>? stateChanged,
        Action<string>? errorNotifier)
    {
        stateChanged?.Invoke(new CreateFqdnState(CreateFqdnStep.Initial));
        _configPatcher.SetupCertificateFolders(settings);

        // Clearing the previous certificate keeps a stale one from being saved beside the new key;
        // the new key and CSR stay in settings until SaveCertificates writes them.
        if (settings.CertificateSettings.CertificateIssuer == CertificateIssuer.SollavexCertificate)
        {
            settings.CertificateSettings.Certificate = null;
            _logger.LogInformation("Sollavex certificate - creating new CSR");
            stateChanged?.Invoke(new CreateFqdnState(CreateFqdnStep.GeneratingCsr));
            var (csrPemFile, keyFile) = CreateCertificateKeyAndCsr(settings.CertificateSettings.DomainName);
            settings.CertificateSettings.CertificateKey = keyFile;
            settings.CertificateSettings.CsrPem = csrPemFile;
        }
        else
        {
            // A custom certificate keeps its own key and certificate; a null CsrPem means the
            // request carries no CSR and SaveCertificates writes no CSR file.
            _logger.LogInformation("Custom certificate - we should clear CSR");
            settings.CertificateSettings.CsrPem = null;
        }

        stateChanged?.Invoke(new CreateFqdnState(CreateFqdnStep.CallingErpToCreateFqdn));
        PostCreateFqdnResponse? result;
        try
        {
            // Blocking on Result wraps failures in AggregateException, which is why the second
            // catch unwraps FqdnGenerationException.
            result = _erpService.PostCreateFqdnRequest(
                settings.NetworkSettings.ExternalFqdn,
                settings.NetworkSettings.FqdnDomain,
                settings.NetworkSettings.PublicIp,
                settings.LicenseKey,
                false,
                settings.CertificateSettings.CsrPem,
                false,
                settings.NetworkSettings.Need3cxFqdn ? null : settings.NetworkSettings.ExternalFqdn,
                settings.NetworkSettings.SipPort,
                settings.NetworkSettings.TunnelPort,
                settings.NetworkSettings.NginxHttpPort,
                settings.NetworkSettings.NginxHttpsPort,
                settings.NetworkSettings.EnableDnsHelper,
                errorCallback,
                retryCallback).Result;
        }
        catch (FqdnGenerationException e)
        {
            _logger.LogInformation(e, "Error creating FQDN");
            errorNotifier?.Invoke(e.Message);
            return new SendCreateFqdnResult.Failed(e.Message);
        }
        catch (AggregateException e) when (e.InnerException is FqdnGenerationException ex)
        {
            _logger.LogInformation(e, "Error creating FQDN");
            errorNotifier?.Invoke(ex.Message);
            return new SendCreateFqdnResult.Failed(ex.Message);
        }

        _logger.Debug("Request to create ERP sent: {0}", result);
        
        return new SendCreateFqdnResult.Success(result);
    }

    /// <summary>
    /// Translates ERP progress strings into UI steps. Any unlisted or null state maps to null and
    /// is then dropped by ErpFqdnStatusChanged, so an unknown state from the service is ignored
    /// rather than failing.
    /// </summary>
    private static CreateFqdnStep? MapErpCreateFqdnState(string? erpState)
    {
        return erpState switch
        {
            "START" => CreateFqdnStep.WaitingForMessageToBeProcessed,
            "INITIALIZING" => CreateFqdnStep.StartProcessingErpCreationMessage,
            "RECEIVING_CERTIFICATE_CHALLENGE" => CreateFqdnStep.ReceivingCertificateChallenge,
            "CREATING_DOMAIN_NAMES" => CreateFqdnStep.CreatingDomainNames,
            "CHECKING_DNS" => CreateFqdnStep.CheckingDns,
            "WAITING_FOR_DNS" => CreateFqdnStep.WaitingForDns,
            "REQUESTING_CERTIFICATE" => CreateFqdnStep.RequestingCertificate,
            _ => null
        };
    }

    /// <summary>
    /// Forwards a state change only when a callback exists and the state is one
    /// MapErpCreateFqdnState knows.
    /// </summary>
    private static void ErpFqdnStatusChanged(string? newState, Action<CreateFqdnState>? stateChanged)
    {
        if (stateChanged == null)
        {
            return;
        }

        var step = MapErpCreateFqdnState(newState);
        if (step == null)
        {
            return;
        }

        var state = new CreateFqdnState(step.Value);
        stateChanged(state);
    }

    /// <summary>
    /// Second half of the install flow: waits on the ERP service for the request returned by
    /// SendCreateFqdnReqeust. An FqdnGenerationException becomes a returned FqdnCreationResult
    /// carrying its result type. A non-success result is returned after calling errorNotifier, and
    /// in both cases settings are left unchanged. Any other exception calls errorNotifier and is
    /// rethrown.
    /// </summary>
    public FqdnCreationResult WaitCertificates(
        SetupSettings settings,
        PostCreateFqdnResponse parameters,
        Action<CreateFqdnState>? stateChanged,
        Action<string>? errorNotifier)
    {
        try
        {
            stateChanged?.Invoke(new CreateFqdnState(CreateFqdnStep.WaitingForMessageToBeProcessed));
            FqdnCreationResult result;
            try
            {
                // The callback ignores its first argument and passes only the new state on, which
                // is blocked on through Result like the request.
                result = _erpService.WaitForFqdnCreation(parameters, (_, newState) => { ErpFqdnStatusChanged(newState, stateChanged); }).Result;
            }
            catch (FqdnGenerationException e)
            {
                _logger.LogError(e, "Error generating FQDN");
                return new FqdnCreationResult(e.FqdnCreationResultType, e.Message);
            }
            catch (AggregateException e) when (e.InnerException is FqdnGenerationException ex)
            {
                _logger.LogError(ex, "Error generating FQDN");
                return new FqdnCreationResult(ex.FqdnCreationResultType, ex.Message);
            }

            _logger.Debug("ERP FQDN wait result {0}", result);
            if (result.FqdnCreationResultType != FqdnCreationResultType.Success)
            {
                _logger.LogInformation(
                    "ERP return invalid status `{Status}`, error = `{ErrorMessage}`",
                    result.FqdnCreationResultType,
                    result.ErrorMessage);
                errorNotifier?.Invoke(result.ErrorMessage);
                return result;
            }

            // Only a successful result changes settings: the web meeting FQDN and renewal
            // threshold always, and the certificate only for the Sollavex issuer, since a custom
            // issuer supplies its own.
            settings.NetworkSettings.WebmeetingFqdn = result.WebmeetingFqdn;
            stateChanged?.Invoke(new CreateFqdnState(CreateFqdnStep.GeneratingDHParam));
            if (settings.CertificateSettings.CertificateIssuer == CertificateIssuer.SollavexCertificate)
            {
                settings.CertificateSettings.Certificate = result.CertificateInPemFormat;
            }

            settings.SetupConfig.ManagementConsoleWizardSettings.RegenerateCertificateExpiredInDays = result.RegenerateCertificateExpiredInDays;

            stateChanged?.Invoke(new CreateFqdnState(CreateFqdnStep.Completed));
            _logger.LogInformation("WaitCertificates completed, webmeeting FQDN = `{Value}`", settings.NetworkSettings.WebmeetingFqdn);
            return result;
        }
        catch (Exception e)
        {
            _logger.LogInformation(e, "Certificate generation exception");
            errorNotifier?.Invoke(e.Message);
            throw;
        }
    }

    /// <summary>
    /// Reads the saved PEM file and returns the certificate's NotAfter, which X509Certificate2
    /// reports in local time, matching the DateTime.Now comparison in ProcessCertificatesDirectory.
    /// A block of another type, an unreadable file or a parse error returns null, and the caller
    /// then skips renewal.
    /// </summary>
    private DateTime? GetCertificateExpiryDate(string fullCertificatePath)
    {
        try
        {
            var (file, type) = CertificateUtils.PemToDer(File.ReadAllBytes(fullCertificatePath));
            if (!string.Equals(type, "CERTIFICATE", StringComparison.Ordinal))
            {
                _logger.LogInformation("Unknown file type `{Value}`", type);
                return null;
            }

            using var x509 = X509CertificateLoader.LoadCertificate(file);
            
            return x509.NotAfter;
        }
        catch (Exception e)
        {
            _logger.LogInformation(e, "Can not convert certificate");
            return null;
        }
    }

    /// <summary>
    /// Decides whether renewal is due and, if so, requests a new certificate from the ERP service,
    /// waits for it and writes certificate and key into directory. Returns null when skipped. ERP
    /// failures come out as FqdnGenerationException, unwrapped from AggregateException, and any
    /// other exception passes through to RenewCertificates.
    /// </summary>
    private CertificateGenerationResult? ProcessCertificatesDirectory(
        string directory, 
        bool temporaryCertificateGenerated, 
        int regenerateNotSelfSignedCertificatesFrom, 
        int regenerateNotSelfSignedCertificatesTo,
        PhoneSystem? ps,
        int regenerateCertificateExiredInDays,
        ushort sipPort,
        ushort tunnelPort,
        ushort? httpPort,
        ushort? httpsPort,
        bool isPassiveFailoverMode,
        bool enableDnsHelper)
    {
        try
        {
            _logger.LogInformation("Processing directory = {Path}", directory);
            _logger.LogInformation("Regenerate certificate expired in fays = {Days}, regenerateNotSelfSignedCertificates: from = {From}, to = {To}", 
                regenerateCertificateExiredInDays, 
                regenerateNotSelfSignedCertificatesFrom,
                regenerateNotSelfSignedCertificatesTo);
            _logger.LogInformation("TemporaryCertificateGenerated = {IsGenerated}, isPassiveFailoverMode = {IsPassiveMode}, enableDnsHelper = {IsDnsHelperEnabled}",
                temporaryCertificateGenerated,
                isPassiveFailoverMode,
                enableDnsHelper);
            // A temporary self-signed certificate is replaced at any hour and regardless of
            // expiry; only a real certificate waits for the hour window and the day threshold.
            if (!temporaryCertificateGenerated)
            {
                var now = DateTime.Now;
                var currentHour = now.Hour;
                var isCorrectTime = false;

                // The window includes from, excludes to and may wrap past midnight: 1 to 5 allows
                // hours 1–4, and 22 to 4 allows 22, 23 and 0–3. Equal bounds take the wrapping
                // branch and allow every hour; for example 3 and 3 gives hour >= 3 or hour < 3.
                if (regenerateNotSelfSignedCertificatesFrom < regenerateNotSelfSignedCertificatesTo)
                {
                    isCorrectTime = regenerateNotSelfSignedCertificatesFrom <= currentHour && currentHour < regenerateNotSelfSignedCertificatesTo;
                }
                else
                {
                    isCorrectTime = currentHour >= regenerateNotSelfSignedCertificatesFrom || currentHour < regenerateNotSelfSignedCertificatesTo;
                }

                if (!isCorrectTime)
                {
                    _logger.LogInformation(
                        "Real (not self-signed) certificates regenerates from {From} to {To} hour. Skip", 
                        regenerateNotSelfSignedCertificatesFrom,
                        regenerateNotSelfSignedCertificatesTo);
                    return null;
                }
            }

            // When the phone system reports no vendor FQDN there is nothing to renew, so null is
            // returned before any file or ERP call.
            if (!ps.Is3CXFQDN())
            {
                _logger.LogInformation("No brivolia FQDN. Skip certificate generation");
                return null;
            }

            // PBXPUBLICIP supplies the domain name used both for the file names under directory
            // and for the CSR subject.
            var domainName = ps.GetParameterValue("PBXPUBLICIP");
            _logger.LogInformation("DomainName = `{Value}`", domainName);

            var certificatePaths = CertificateUtils.GetCertificatePathsForNginx(directory, domainName);
            var privateKeyFullPath = certificatePaths.CertificateKeyFullPath;
            var certificateFullPath = certificatePaths.CertificateFullPath;

            // A missing certificate file counts as due for renewal, as does a temporary
            // certificate; an existing file whose date cannot be read is skipped.
            if (!temporaryCertificateGenerated && File.Exists(certificateFullPath))
            {
                var expiryDate = GetCertificateExpiryDate(certificateFullPath);
                if (expiryDate == null)
                {
                    _logger.LogInformation("Can't get certificate data. Skip certificate");
                    return null;
                }

                _logger.LogInformation("Certificate `{Path}` not valid after {ExpiredAt}", certificateFullPath, expiryDate);
                // Fractional days are compared: with a threshold of 25, 25.4 days left is skipped
                // and 24.9 renews. An expired certificate gives a negative value and always
                // renews.
                var days = expiryDate.Value - DateTime.Now;

                var daysBeforeExpire = days.TotalDays;
                _logger.LogInformation("Days before expire: {Value}", daysBeforeExpire);
                if (daysBeforeExpire > regenerateCertificateExiredInDays)
                {
                    _logger.LogInformation("Days before expire > {Value}. Skip", regenerateCertificateExiredInDays);
                    return null;
                }
            }

            // IPAddress.Parse throws on a missing or malformed DEFAULT_CONFIGURED_PUBLIC_IP, which
            // ends the attempt before any ERP call and reaches RenewCertificates as a failure to
            // report.
            var publicIp = IPAddress.Parse(ps.GetParameterValue("DEFAULT_CONFIGURED_PUBLIC_IP"));
            // A new key is made on each attempt but written only after a certificate for its CSR
            // arrives, so a failed attempt leaves the previous pair on disk.
            var (csrPemFile, keyFile) = CreateCertificateKeyAndCsr(domainName);
            _logger.LogInformation("Sending request to ERP to create FQDN and certificates");
            var erpExternalFqdn = ps.GetParameterValue("INST_ERPEXTERNALFQDN");
            var erpFqdnCode = ps.GetParameterValue("INST_ERPFQDNCODE");
            var licenceKey = ps.GetParameterValue("PBX_LICKEY");
            // The fifth argument is true for a real certificate and false for a temporary one. The
            // error and retry callbacks here only log, and Result blocks until the request
            // completes.
            var erpResult = _erpService.PostCreateFqdnRequest(
                erpExternalFqdn,
                new FqdnDomain(erpFqdnCode),
                publicIp,
                licenceKey,
                !temporaryCertificateGenerated,
                csrPemFile,
                isPassiveFailoverMode,
                customFqdn: null,
                sipPort: sipPort,
                tunnelPort: tunnelPort,
                httpPort: httpPort,
                httpsPort: httpsPort,
                enableDnsHelper: enableDnsHelper,
                errorCallback: (error, timeout) =>
                {
                    _logger.LogInformation("Error sending request to ERP: {ErrorMessage}. Try again after {Delay}", error, timeout);
                },
                retryCallback: () =>
                {
                    _logger.LogInformation("Retry request");
                }).Result;
            
            _logger.Debug("Certificate generation started: {0}", erpResult);
            
            var result = _erpService.WaitForFqdnCreation(erpResult, (_, newState) =>
            {
                _logger.LogInformation("FQDN generation state changed. Nes state: {Value}", newState);
            }).Result;
            
            _logger.Debug("Certificate generation ERP result: {0}", result);
            
            // A non-success result is raised as FqdnGenerationException so RenewCertificates can
            // report it with its result type through Convert.
            if (result.FqdnCreationResultType != FqdnCreationResultType.Success)
            {
                _logger.LogInformation("Error generating certificates: {ErrorMessage}", result.ErrorMessage);
                throw new FqdnGenerationException(result.FqdnCreationResultType, result.ErrorMessage);
            }

            // Certificate and key are written only after success, to the paths derived for this
            // domain under the nginx certificate folder.
            var certificateFiles = new CertificateAndKey(result.CertificateInPemFormat, keyFile);
            SaveFile(certificateFullPath, certificateFiles.Certificate, "Certificate");
            SaveFile(privateKeyFullPath, certificateFiles.Key, "Certificate Key");

            return new CertificateGenerationResult(result.RegenerateCertificateExpiredInDays, result.WebmeetingFqdn, certificateFiles);
        }
        catch (FqdnGenerationException e)
        {
            _logger.LogInformation(e, "ProcessCertificatesDirectory exception");
            throw;
        }
        catch (AggregateException e) when (e.InnerException is FqdnGenerationException ex)
        {
            _logger.LogInformation(ex, "ProcessCertificatesDirectory exception");
            throw ex;
        }
    }

    /// <summary>
    /// DaysBeforeExpiration is the threshold returned by the ERP service; RenewCertificates stores
    /// it back into the phone-system parameter for the next run.
    /// </summary>
    private record CertificateGenerationResult(int DaysBeforeExpiration, string WebmeetingFqdn, CertificateAndKey CertificateFiles);

    /// <summary>
    /// Renewal entry point: loads server settings, connects to the phone system and derives every
    /// input for ProcessCertificatesDirectory from its parameters with fallbacks, then applies the
    /// result. Errors inside renewal are caught so the nginx reload and admin notification still
    /// run, and the connection is always closed. Only errors outside that block, such as loading
    /// settings, are rethrown.
    /// </summary>
    public void RenewCertificates(string appBin, string appData)
    {
        try
        {
            _logger.LogInformation("Renew certificates. appBin = `{AppBin}`, appData = '{AppData}'", appBin, appData);
            var settings = _configurationServerSettingsProvider.Load();

            var directory = CertificateUtils.GetCertificateFolderPathForNginx(appData, _config.InstanceName);
            var needRestartNginx = false;
            var sipRestarted = false;
            var count = 0;

            _logger.LogInformation("Processing directory: {Path}", directory);

            try
            {
                // ps may be null; every parameter read then yields null so the defaults below
                // apply, and the steps that need ps are skipped.
                var ps = _phoneSystemConnector.ConnectToPhoneSystem(settings);
                
                var regenerateCertificateExpiredInDays = DaysBeforeExpireToRegenerateCertificate;
                var value = ps?.GetParameterValue(RegenerateCertificateExpiredInDaysParameterName);
                _logger.LogInformation("Parameter: `{Name}` = `{Value}`", RegenerateCertificateExpiredInDaysParameterName, value);
                // Zero is accepted and means renew only once expired; values such as abc or -3
                // fall back to 25.
                if (!string.IsNullOrEmpty(value))
                {
                    if (!int.TryParse(value, out regenerateCertificateExpiredInDays))
                    {
                        regenerateCertificateExpiredInDays = DaysBeforeExpireToRegenerateCertificate;
                    }

                    if (regenerateCertificateExpiredInDays < 0)
                    {
                        regenerateCertificateExpiredInDays = DaysBeforeExpireToRegenerateCertificate;
                    }
                }

                // Only the exact string 1 marks the current certificate as temporary.
                var isGenerated = ps?.GetParameterValue(_config.TemporarySelfSignedCertificateGeneratedParameterName) == "1";
                _logger.LogInformation("Is temporary certificate generated = {Value}", isGenerated);

                var from = ps?.GetParameterValue(RegenerateNotSelfSignedCertificatesFromHourParameterName);
                var to = ps?.GetParameterValue(RegenerateNotSelfSignedCertificatesToHourParameterName);
                _logger.LogInformation("regenerate: from = `{From}`, to = `{To}`", from, to);
                // The defaults give a window from 0 to 7, so hours 0 through 6. Each bound is
                // checked on its own, so a valid from of 2 with an invalid to gives 2 to 7.
                if (!int.TryParse(from, out var regenerateNotSelfSignedCertificatesFrom) || regenerateNotSelfSignedCertificatesFrom < 0 || regenerateNotSelfSignedCertificatesFrom >= 24)
                {
                    regenerateNotSelfSignedCertificatesFrom = 0;
                }

                if (!int.TryParse(to, out var regenerateNotSelfSignedCertificatesTo) || regenerateNotSelfSignedCertificatesTo < 0 || regenerateNotSelfSignedCertificatesTo >= 24)
                {
                    regenerateNotSelfSignedCertificatesTo = 7;
                }
                
                ushort sipPort = _config.SipPort;
                var sipPortValue = ps?.GetParameterValue("SIPPORT");
                _logger.LogInformation("SIPPORT port in PBX = `{Value}`", sipPortValue);
                // TryParse writes 0 when it fails, so the port is reset to the install config
                // value whenever the parameter is empty or not a valid 0–65535 number.
                if (string.IsNullOrEmpty(sipPortValue)  || !ushort.TryParse(sipPortValue, out sipPort))
                {
                    sipPort = _config.SipPort;
                }
                _logger.LogInformation("Using SipPort = `{Value}`", sipPort);
                    
                var dnsHelper = ps?.GetParameterValue("ENABLE_DNS_HELPER");
                _logger.LogInformation("ENABLE_DNS_HELPER = `{Value}`", dnsHelper);
                // Only the exact string 1 enables the DNS helper; null or any other value disables
                // it.
                var enableDnsHelper = string.Equals(dnsHelper, "1", StringComparison.Ordinal);
                
                ushort tunnelPort = _config.TunnelPort;
                var tunnelPortValue = ps?.GetParameterValue("TNL_CLIENT_LISTEN_PORT");
                _logger.LogInformation("TNL_CLIENT_LISTEN_PORT port in PBX = `{Value}`", tunnelPortValue);
                if (string.IsNullOrEmpty(tunnelPortValue)  || !ushort.TryParse(tunnelPortValue, out tunnelPort))
                {
                    tunnelPort = _config.TunnelPort;
                }
                _logger.LogInformation("Using TunnelPort = `{Value}`", tunnelPort);
                
                var isPassiveFailoverMode = false;
                ushort? managementLinkExtPort = null;
                ushort? managementLinkExSecPort = null;
                // The ports of the two management link URLs are sent as the http and https ports.
                // Without ps they stay null and the passive failover check is not made.
                if (ps != null)
                {
                    isPassiveFailoverMode = ObjectModelUtilities.IsInPassiveMode();
                    var managementLinkExt = ps.GetParameterValue("MANAGEMENT_LINK_EXT");
                    managementLinkExtPort = (ushort?)new UriBuilder(managementLinkExt).Port;
                    var managementLinkExtSecondary = ps.GetParameterValue("MANAGEMENT_LINK_EXT_SEC");
                    managementLinkExSecPort = (ushort?)new UriBuilder(managementLinkExtSecondary).Port;
                }
                var updateSipService = false;
                Exception? exception = null;
                // Capturing the exception instead of rethrowing lets the nginx reload and admin
                // notification below still run, and decides which message the admin receives.
                try
                {
                    var certificateGenerationResult = ProcessCertificatesDirectory(
                        directory, 
                        isGenerated, 
                        regenerateNotSelfSignedCertificatesFrom, 
                        regenerateNotSelfSignedCertificatesTo, 
                        ps, 
                        regenerateCertificateExpiredInDays,
                        sipPort,
                        tunnelPort,
                        managementLinkExtPort,
                        managementLinkExSecPort,
                        isPassiveFailoverMode,
                        enableDnsHelper);

                    // A non-null result means new files were written, so count becomes 1 and nginx
                    // must reload. The temporary flag is reset to 0, so the next run applies the
                    // hour window and expiry check.
                    if (certificateGenerationResult != null)
                    {
                        needRestartNginx = true;
                        count++;
                        updateSipService = true;

                        _logger.LogInformation("Setting parameter `{Name}` to `{Value}`", RegenerateCertificateExpiredInDaysParameterName, certificateGenerationResult.DaysBeforeExpiration);
                        ps?.SetParameter(RegenerateCertificateExpiredInDaysParameterName, certificateGenerationResult.DaysBeforeExpiration.ToString(CultureInfo.InvariantCulture), SOLLAVEX.Configuration.ParameterType.Integer, null);
                        
                        _logger.LogInformation("Setting parameter `{Name}` to `{Value}`", "WEBMEETING_FQDN", certificateGenerationResult.WebmeetingFqdn);
                        ps?.SetParameter("WEBMEETING_FQDN", certificateGenerationResult.WebmeetingFqdn);

                        _logger.LogInformation("Setting parameter `{Name}` to `0`", _config.TemporarySelfSignedCertificateGeneratedParameterName);
                        ps?.SetParameter(_config.TemporarySelfSignedCertificateGeneratedParameterName, "0", SOLLAVEX.Configuration.ParameterType.Integer, null);

                        if (ps != null)
                        {
                            var cf = certificateGenerationResult.CertificateFiles;
                            // The secure SIP configuration gets the same new certificate and key;
                            // its boolean result only changes the success email.
                            sipRestarted = _secureSipConfigurationUpdater.UpdateSecureSipConfiguration(
                                cf.Certificate,
                                cf.Key,
                                true,
                                false,
                                true, 
                                ps);
                            _logger.LogInformation("SIP service restarted = {Value}", sipRestarted);
                        }
                        else
                        {
                            _logger.LogInformation("Can't update SIP service: phone system is null");
                        }
                    }
                }
                catch (Exception e)
                {
                    updateSipService = true;
                    exception = e;
                }

                // The flag is set before the parameter updates, so nginx still reloads when a
                // later step after a successful renewal throws.
                if (needRestartNginx)
                {
                    _logger.LogInformation("Need to restart nginx");
                    _nginx.ReloadNginx(appBin);
                    _logger.LogInformation("Nginx restarted");
                }

                // Admins are notified after a renewal or any failure, never when renewal was
                // skipped, and never without a phone system. Notification errors are only logged.
                if (updateSipService && ps != null)
                {
                    try
                    {
                        _logger.LogInformation("Notifying admin");
                        NotifyAdmin(ps, exception, sipRestarted, _logger);
                        _logger.LogInformation("Notification completed");
                    }
                    catch (Exception e)
                    {
                        _logger.LogWarning(e, "Notifying exception");
                    }
                }
                _logger.LogInformation("Processing directory `{Path}` completed", directory);
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Error regenerating certificate");
            }
            finally
            {
                // Runs whether or not renewal succeeded, so no connection stays open after this
                // method.
                _phoneSystemConnector.DisconnectFromPhoneSystem();
            }

            _logger.LogInformation("Finish updating certificates. Updated {Count} certificates", count);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Renew exception");
            throw;
        }
    }

    /// <summary>
    /// On success, writes information event 10023 with an empty argument and sends the success
    /// email. On failure, writes error event 50011 with text from Convert and sends the failure
    /// email. The email is skipped when no admin address is configured, and sending blocks on Wait.
    /// </summary>
    private static void NotifyAdmin(PhoneSystem ps, Exception? failure, bool sipServiceRestarted,ILogger<CertificateGenerator> logger)
    {
        var adminEmail = MailTemplateFuncs.GetAdminEmails(ps);
        var sipdomain = ps.GetParameterValue("SIPDOMAIN");
        logger.LogInformation("Admin email: `{Email}`", adminEmail);

        if (failure == null)
        {
            logger.LogInformation("Starting saving log event '10023' ...");
            ps.ReportLogEvent(
                PhoneSystem.LogEventEntryType.Information,
                "System Manager",
                10023,
                new[] { "" },
                false);
            logger.LogInformation("Finished saving log event");

            if (!string.IsNullOrEmpty(adminEmail))
            {
                logger.LogInformation("Notify admin about success");
                SendEmailAboutSuccess(adminEmail, sipdomain, sipServiceRestarted).Wait();
            }
            return;
        }

        var (shortMessage, longMessage) = Convert(failure);
        logger.LogInformation("Starting saving log event '50011' ...");
        ps.ReportLogEvent(
            PhoneSystem.LogEventEntryType.Error,
            "System Manager",
            50011,
            new[] { shortMessage },
            false);
        logger.LogInformation("Finished saving log event");

        if (!string.IsNullOrEmpty(adminEmail))
        {
            logger.LogInformation("Notify admin about failure");
            SendEmailAboutFailure(adminEmail, sipdomain, longMessage, shortMessage).Wait();
        }
    }

    /// <summary>
    /// Maps known FqdnGenerationException result types to a short title and explanatory text; any
    /// other exception keeps the title Error: and the full exception text. The checks run in order,
    /// so a listed result type wins over a network cause, and SepPaException only appends a note to
    /// the full exception text.
    /// </summary>
    private static (string shortMessage, string longMessage) Convert(Exception failure)
    {
        string longMessage = failure.ToString();
        string shortMessage = "Error:";

        if (failure is IpUpdater.FqdnGenerationException exception)
        {
            if (exception.FqdnCreationResultType == FqdnCreationResultType.MaxCertificateLimit)
            {
                shortMessage = "Max certificate limit";
                longMessage =
                    "Exceeded the maximum number of certificate requests. Limit to 5 certificates per domain per week. The SSL certificate is no longer valid or will expire. This is a sign of multiple active installations using the same FQDN.";
            }
            else if (exception.FqdnCreationResultType == FqdnCreationResultType.FqdnAlreadyInUse)
            {
                shortMessage = "FQDN is already in use";
                longMessage =
                    "This FQDN is already taken. If the FQDN was previously available upon installation but now is unavailable, this means that the FQDN is bound to another license key. If you need to keep on using this FQDN, login to your customer portal and confirm which license key this FQDN is bound to. If it is bound to another license key, then you will need to release it from that license key and use the FQDN reservation for this installation."; 
            }
            else if (exception.FqdnCreationResultType == FqdnCreationResultType.LicenseAndFqdnMismatch)
            {
                shortMessage = "License Key and FQDN mismatch";
                longMessage =
                    "The license key and FQDN are not linked. This occurs when  a number of simultaneous installations share the same license keys and FQDNs. A license key should be linked to only one FQDN which should be installed on one system.";
            }
            else if (exception.FqdnCreationResultType == FqdnCreationResultType.InvalidLicenseKey)
            {
                shortMessage = "Invalid License Key";
                longMessage =
                    "Certificate generation failed because the license key is not valid or its maintenance has expired. For an SSL certificate to be renewed, you must have a valid key with valid maintenance.";
            }
            else if (exception.FqdnCreationResultType == FqdnCreationResultType.DnsZoneIsFull)
            {
                shortMessage = "The DNS zone that contains your FQDN is full";
                longMessage =
                    "Certificates cannot be generated using this DNS zone. If the DNS was available when you installed BRIVOLIA, then your FQDN should have been reserved in this zone. Check that the maintenance or key is not expired and make sure you have not activated your license on another server.";
            }
            else if (exception.FqdnCreationResultType == FqdnCreationResultType.AcmeClientError)
            {
                shortMessage = "Let's Encrypt SSL Certificate Authority Error";
                longMessage =
                    "SSL certificate cannot be generated / renewed. BRIVOLIA will automatically attempt to request your certificates at a later time.";
            }
            else if (exception.InnerException is HttpRequestException || exception.InnerException is TaskCanceledException)
            {
                shortMessage = "Network problem";
                longMessage =
                    "SSL certificate failed due to network conditions. Unable to reach Certificate Issuing Servers. We will try again in a couple of hours.";
            }
            else if (exception.FqdnCreationResultType == FqdnCreationResultType.SepPaException)
            {
                longMessage +=
                    "\r\n\r\n A communication error occurred between the DNS Servers and LetsEncrypt. This rarely happens and is usually resolved on the second attempt. BRIVOLIA will try again.";
            }
        }
        
        return (shortMessage, longMessage);
    }

    /// <summary>
    /// Loads the SSLRENEWAL_SUCCESS template. When SIP was restarted, the block between the
    /// IFSERVICESFAILED markers is removed; otherwise it stays in the mail. Only %%SIPDOMAIN%% is
    /// filled, and every other placeholder becomes empty.
    /// </summary>
    private static Task SendEmailAboutSuccess(string adminEmail, string? sipdomain, bool sipServiceRestarted)
    {
        // send also if services are restarted!!!
        string templ = MailTemplateFuncs.GetMailTemplate(PhoneSystem.Root,  "SSLRENEWAL_SUCCESS");
        if (sipServiceRestarted)
        {
            templ = MailTemplateSender.RemoveMarkedBlock(templ, "%%IFSERVICESFAILED_START%%", "%%IFSERVICESFAILED_END%%");
        }

        var envelope = GenericUtilsNet.SafeXDocument.Parse(templ);
        return MailSenderService.Instance.SendMailAsync(
            envelope,
            x => x == "%%SIPDOMAIN%%" ? sipdomain : "",
            adminEmail);
    }
    
    /// <summary>
    /// Fills %%SIPDOMAIN%%, %%SHORTMESSAGE%% and %%LONGMESSAGE%% in the SSLRENEWAL_FAILED template
    /// from the arguments and blanks any other placeholder.
    /// </summary>
    private static Task SendEmailAboutFailure(string adminEmail, string? sipdomain, string longMessage, string shortMessage)
    {
        var envelope = GenericUtilsNet.SafeXDocument.Parse(MailTemplateFuncs.GetMailTemplate(PhoneSystem.Root,  "SSLRENEWAL_FAILED"));
        return MailSenderService.Instance.SendMailAsync(
            envelope,
            x => x switch { "%%SIPDOMAIN%%" => sipdomain, "%%SHORTMESSAGE%%" => shortMessage, "%%LONGMESSAGE%%" => longMessage, _ => "" },
            adminEmail);
    }
}
