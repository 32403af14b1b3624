/*
 * Serves the JSON API behind a browser setup wizard. It checks ports and DNS names, takes
 * certificate, key, backup and setup-config uploads, starts PBX creation, reports progress, and
 * can tear down an earlier install. State between requests lives in the HTTP session: a serialized
 * SetupSettings under one key and an installation-initiator flag under another. On success, the
 * upload and decrypt actions write answers into SetupConfig with ReplaceOrAddOption and finish
 * through SetUpSettings, which applies the config through PbxSetupService and saves settings back.
 * Some actions clear the session first and restart the wizard; CreatePBX needs settings already
 * stored.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;

namespace PbxWebConfigTool.Controllers;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using _BRIVOLIA.BackupRestore;
using _BRIVOLIA.ServiceManager;
using _BRIVOLIACloudDBManager;
using GenericUtilsNet;
using IniParser;
using IniParser.Model;
using IniParser.Parser;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using PostInstall;
using PostInstall.Services;
using PostInstall.Services.BackupSettingsValidation;
using PostInstall.Services.DnsNamesChecking;
using PostInstall.Services.FqdnLicenseProviding;
using PostInstall.Services.PortFreeChecking;

/// <summary>
/// The "[controller]" token makes every route start with "Home", so actions are reached as, for
/// example, GET Home/CheckPorts or POST Home/CreatePBX.
/// </summary>
[Route("[controller]")]
public sealed class HomeController : Controller
{
    /// <summary>
    /// Used only by CheckDnsNames, against the URL list from the install config.
    /// </summary>
    private readonly IDnsNamesChecker dnsNamesChecker;

    private readonly ILogger<HomeController> logger;

    private readonly SettingsService settingsService;

    private readonly PbxSetupService pbxSetupService;

    private readonly CommandLineArguments commandLineArguments;

    private readonly IInstallConfig config;

    /// <summary>
    /// Lets InstallationResult stop the whole host some time after a successful installation result
    /// has been read.
    /// </summary>
    private readonly IHostApplicationLifetime appLifetime;

    /// <summary>
    /// HTTP and HTTPS ports go through this helper, which can also report that a default site was
    /// stopped; SIP and tunnel ports only go through portFreeChecker.
    /// </summary>
    private readonly PortHelper portHelper;

    private readonly IPortFreeChecker portFreeChecker;

    private readonly IServiceManager serviceManager;

    private readonly IFqdnLicenseProvider fqdnLicenseProvider;

    private readonly IBackupSettingsValidator backupSettingsValidator;

    /// <summary>
    /// Used only to test whether a password decrypts the stored PEM key; the decrypted value itself
    /// is never kept.
    /// </summary>
    private readonly ICertificateGenerator certificateHelper;

    /// <summary>
    /// A delegate invoked in Cleanup to open a database connection from connection parameters.
    /// </summary>
    private readonly CreateDBConnection createDBConnection;

    /// <summary>
    /// Session key for the serialized SetupSettings. CleanSetupSettings writes an empty string
    /// here, and LoadSetupSettings treats that the same as no entry.
    /// </summary>
    private const string settingsSessionKey = "SetupSettings";

    /// <summary>
    /// Session key set to bool.TrueString by CreatePBX once setup has started; InstallationResult
    /// compares it ordinally, so only that exact text counts.
    /// </summary>
    private const string installationInitiatorSessionKey = "InstallationInitiator";

    public HomeController(
        IDnsNamesChecker dnsNamesChecker,
        ILogger<HomeController> logger,
        SettingsService settingsService,
        PbxSetupService pbxSetupService,
        CommandLineArguments commandLineArguments,
        IInstallConfig config,
        IHostApplicationLifetime appLifetime,
        PortHelper portHelper,
        IPortFreeChecker portFreeChecker,
        IServiceManager serviceManager,
        IFqdnLicenseProvider fqdnLicenseProvider,
        IBackupSettingsValidator backupSettingsValidator,
        ICertificateGenerator certificateHelper,
        CreateDBConnection createDBConnection)
    {
        this.dnsNamesChecker = dnsNamesChecker;
        this.logger = logger;
        this.settingsService = settingsService;
        this.pbxSetupService = pbxSetupService;
        this.commandLineArguments = commandLineArguments;
        this.config = config;
        this.appLifetime = appLifetime;
        this.portHelper = portHelper;
        this.portFreeChecker = portFreeChecker;
        this.serviceManager = serviceManager;
        this.fqdnLicenseProvider = fqdnLicenseProvider;
        this.backupSettingsValidator = backupSettingsValidator;
        this.certificateHelper = certificateHelper;
        this.createDBConnection = createDBConnection;
    }

    /// <summary>
    /// Every action reads and writes wizard state through this session, so the state is per browser
    /// session and needs session middleware in the pipeline.
    /// </summary>
    private ISession Session => this.HttpContext.Session;

    [HttpGet("DomainNameSuffixes")]
    [Produces("application/json")]
    public DomainSuffixesReult DomainNameSuffixes()
    {
        return this.pbxSetupService.GetDomainNameSuffixes();
    }

    /// <summary>
    /// With createNewIfNotfoundInSession false this returns whatever the session holds, which is
    /// null when nothing is stored. Defaults built by the other branch are returned but not saved
    /// to the session.
    /// </summary>
    [HttpGet("GetSetupSettings")]
    public SetupSettings GetSetupSettings(bool createNewIfNotfoundInSession = true)
    {
        if (!createNewIfNotfoundInSession)
        {
            return this.LoadSetupSettings();
        }
        return this.LoadOrCreateSetupSettings();
    }

    [HttpGet("PortDefaults")]
    [Produces("application/json")]
    public PortDefaultsResponse PortDefaults()
    {
        // Default ports come straight from the install config; each forbidden range list is turned
        // into display text by PortHelper.PortRangesToString.
        return new()
        {
            HttpPort = this.config.NginxHttpPort,
            HttpsPort = this.config.NginxHttpsPort,
            SipPort = this.config.SipPort,
            TunnelPort = this.config.TunnelPort,

            NotAllowedHttpPorts = PortHelper.PortRangesToString(
                this.config.NotAllowedHttpPorts),
            NotAllowedHttpsPorts = PortHelper.PortRangesToString(
                this.config.NotAllowedHttpsPorts),
            NotAllowedSipPorts = PortHelper.PortRangesToString(
                this.config.NotAllowedSipPorts),
            NotAllowedTunnelPorts = PortHelper.PortRangesToString(
                this.config.NotAllowedTunnelPorts)
        };
    }

    [HttpGet("CheckPorts")]
    [Produces("application/json")]
    public CheckPortsResult CheckPorts(
        [Required] ushort httpPort,
        [Required] ushort httpsPort,
        [Required] ushort sipPort,
        [Required] ushort tunnelPort)
    {
        // Conflicts between the chosen ports are checked before any real availability test. Each
        // conflict branch sets the Free flags to true so the client shows only the conflict, and
        // exactly one Selected flag, so HTTP/HTTPS clashes win over SIP and SIP over tunnel.
        if (httpPort == httpsPort)
        {
            return new()
            {
                HttpPortSelected = true,
                AllValid = false,

                HttpPortFree = true,
                HttpsPortFree = true,
                SipPortFree = true,
                TunnelPortFree = true
            };
        }

        // The SIP port also reserves the next port. For example sipPort 5060 clashes with httpPort
        // 5061. sipPort + 1 is computed as int, so sipPort 65535 gives 65536, which no ushort
        // equals, and no wraparound to 0 occurs.
        if (sipPort == httpsPort || sipPort == httpPort ||
            httpPort == sipPort + 1 || httpsPort == sipPort + 1)
        {
            return new()
            {
                SipPortSelected = true,
                AllValid = false,

                HttpPortFree = true,
                HttpsPortFree = true,
                SipPortFree = true,
                TunnelPortFree = true
            };
        }

        // The tunnel port must differ from HTTP, HTTPS, SIP and the port after SIP; for example
        // tunnel 5061 with SIP 5060 is rejected here.
        if (tunnelPort == httpsPort || tunnelPort == httpPort ||
            tunnelPort == sipPort || tunnelPort == sipPort + 1)
        {
            return new()
            {
                TunnelPortSelected = true,
                AllValid = false,

                HttpPortFree = true,
                HttpsPortFree = true,
                SipPortFree = true,
                TunnelPortFree = true
            };
        }

        CheckPortsResult result;

        // CheckOrReleasePort reports IsFree and DefaultSiteStopped for the web ports; the SIP and
        // tunnel ports are only probed with IsFree below.
        var httpPortValidationResult = this.portHelper
            .CheckOrReleasePort(httpPort);
        var httpsPortValidationResult = this.portHelper
            .CheckOrReleasePort(httpsPort);

        // Each NotAllowed field holds the text of the forbidden range that contains the port, or
        // null when FindIntersectedPortRange finds none, so null means the port is allowed.
        result =
            new()
            {
                HttpPortFree = httpPortValidationResult.IsFree,
                HttpsPortFree = httpsPortValidationResult.IsFree,
                SipPortFree = this.portFreeChecker.IsFree(sipPort),
                TunnelPortFree = this.portFreeChecker.IsFree(tunnelPort),

                HttpPortNotAllowed = PortHelper.FindIntersectedPortRange(
                    this.config.NotAllowedHttpPorts, httpPort)?.ToString(),
                HttpsPortNotAllowed = PortHelper.FindIntersectedPortRange(
                    this.config.NotAllowedHttpsPorts, httpsPort)?.ToString(),
                SipPortNotAllowed = PortHelper.FindIntersectedPortRange(
                    this.config.NotAllowedSipPorts, sipPort)?.ToString(),
                TunnelPortNotAllowed = PortHelper.FindIntersectedPortRange(
                    this.config.NotAllowedTunnelPorts, tunnelPort)?.ToString(),

                DefaultSiteStopped =
                    (httpPortValidationResult.IsFree &&
                     httpPortValidationResult.DefaultSiteStopped) ||
                    (httpsPortValidationResult.IsFree &&
                     httpsPortValidationResult.DefaultSiteStopped)
            };

        // Valid only when all four ports are free and none falls in a forbidden range; e.g. a free
        // SIP port inside a forbidden SIP range still fails.
        result.AllValid =
            httpPortValidationResult.IsFree &&
            httpsPortValidationResult.IsFree &&
            result.SipPortFree &&
            result.TunnelPortFree &&
            result.HttpPortNotAllowed == null &&
            result.HttpsPortNotAllowed == null &&
            result.SipPortNotAllowed == null &&
            result.TunnelPortNotAllowed == null;

        if (result.AllValid)
        {
            // Only a fully valid set is written to the session; a failed check leaves any earlier
            // stored ports as they were.
            var settings = this.LoadOrCreateSetupSettings();
            settings.NetworkSettings.TunnelPort = tunnelPort;
            settings.NetworkSettings.SipPort = sipPort;
            settings.NetworkSettings.NginxHttpPort = httpPort;
            settings.NetworkSettings.NginxHttpsPort = httpsPort;
            this.SaveSetupSettings(settings);
        }

        this.logger.LogInformation(
            "CheckPorts: httpPort={HttpPort}, httpsPort={HttpsPort}, sipPort={SipPort}, tunnelPort={TunnelPort}; result=`{Result}`",
            httpPort, httpsPort, sipPort, tunnelPort,
            JsonConvert.SerializeObject(result));

        return result;
    }

    [HttpGet("FqdnCreationState")]
    [Produces("application/json")]
    public CreateFqdnState FqdnCreationState()
    {
        return this.pbxSetupService.GetFqdnAndCertificateGenerationState();
    }

    [HttpGet("PbxCreationState")]
    [Produces("application/json")]
    public CreatePbxState PbxCreationState()
    {
        return this.pbxSetupService.GetPbxCreationState();
    }

    [HttpGet("InstallationResult")]
    [Produces("application/json")]
    public PbxInstallationResult? InstallationResult()
    {
        // Only the session that started the installation through CreatePBX may read its result;
        // any other session gets Success false with SESSION_EXPIRED.
        var installationInitiator =
            this.Session.GetString(installationInitiatorSessionKey);
        if (!string.Equals(
                installationInitiator, bool.TrueString, StringComparison.Ordinal))
        {
            return new()
            {
                Success = false,
                ErrorMessage = "SESSION_EXPIRED"
            };
        }

        // The service result may be null, and it is then returned unchanged; only an explicit
        // Success true schedules shutdown.
        var result = this.pbxSetupService.GetInstallationResult();
        if (result?.Success == true)
        {
            this.logger.LogInformation("Installation result = Success");

            // Leaves one minute before the host stops, so calls that arrive within that window
            // still get the result.
            StopApplicationAfterTimeout(TimeSpan.FromMinutes(1));
        }

        return result;

        // The Task.Delay continuation is not awaited, so the request returns at once and
        // StopApplication runs later on a thread-pool thread.
        void StopApplicationAfterTimeout(TimeSpan timeSpan)
        {
            this.logger.LogInformation("Stop application request in {Delay}", timeSpan);

            Task.Delay(timeSpan).ContinueWith(
                t =>
                {
                    this.logger.LogInformation("Stopping application");
                    this.appLifetime.StopApplication();
                });
        }
    }

    [HttpPost("CreatePBX")]
    [Produces("application/json")]
    [ProducesResponseType(200, Type = typeof(CreatePbxResult))]
    public IActionResult CreatePBX()
    {
        try
        {
            var settings = this.LoadSetupSettings();
            // A missing session yields HTTP 401 with plain text rather than a CreatePbxResult
            // body.
            if (settings == null)
            {
                return this.StatusCode(401, "Session expired");
            }

            // A new-PBX setup without a loaded SetupConfig is answered the same way as an expired
            // session.
            if (settings.SetupType == SetupType.NewPbx &&
                settings.SetupConfig == null)
            {
                return this.StatusCode(401, "Session expired");
            }

            // CreatePbx returns a bool; false is reported to the client as SetupInProgress, and
            // WrongResellerId is always false here.
            var result = this.pbxSetupService.CreatePbx(settings);

            this.logger.LogInformation(
                "CreatePBX: result = {IStarted}", result);

            if (result)
            {
                // The initiator flag is set only when setup started, which is what later unlocks
                // InstallationResult for this session.
                this.Session.SetString(
                    installationInitiatorSessionKey, bool.TrueString);
            }

            return this.Json(new CreatePbxResult()
            {
                Success = result,
                SetupInProgress = !result,
                WrongResellerId = false
            });
        }
        catch (Exception e)
        {
            // Logged, then rethrown, so the framework's own error handling produces the response.
            this.logger.LogInformation(e, "CreatePBX: exception");
            throw;
        }
    }

    /// <summary>
    /// Accepts either a PEM text certificate or a binary PFX file and stores it as the answer of
    /// the CertificatePath option.
    /// </summary>
    [HttpPost("GetCertificateInfo")]
    [Produces("application/json")]
    [ProducesResponseType(200, Type = typeof(UploadFileResult))]
    public IActionResult GetCertificateInfo(IFormFile certificateFile)
    {
        // A missing file gives HTTP 200 with a failure code, not an HTTP error, as the other
        // upload failures in this action do.
        if (certificateFile == null)
        {
            this.logger.LogInformation("File not found");
            return this.Ok(UploadFileResult.Failed("INVALID_CERTIFICATE_FORMAT"));
        }

        this.logger.LogInformation(
            "GetCertificateInfo: fileName=`{Filename}`, name=`{Name}`",
            certificateFile.FileName, certificateFile.Name);

        // Path.GetExtension keeps the leading dot, e.g. ".pfx", and the comparison ignores case,
        // so ".PFX" matches a configured ".pfx".
        var extention = Path.GetExtension(certificateFile.FileName);
        if (!this.config.CertificateFileExtensions.Any(
                e => string.Equals(
                    extention, e, StringComparison.OrdinalIgnoreCase)))
        {
            this.logger.LogInformation("Unknown certificate extension");
            return this.Ok(
                UploadFileResult.Failed("UNSUPPORTED_CERTIFICATE_FILE_EXTENSION"));
        }

        var isPfx = string.Equals(
            extention, this.config.PfxFileExtension, StringComparison.OrdinalIgnoreCase);

        byte[] bytes;
        // The whole upload is read into memory before any check of its content.
        using (var ms = new MemoryStream())
        {
            using (var stream = certificateFile.OpenReadStream())
            {
                stream.CopyTo(ms);
                bytes = ms.ToArray();
            }
        }

        // Unlike the key and decrypt actions, this works without stored settings, falling back to
        // defaults.
        var settings = this.LoadOrCreateSetupSettings();

        if (!isPfx)
        {
            string content;
            using (var ms = new MemoryStream(bytes))
            {
                using (var reader = new StreamReader(ms, Encoding.UTF8))
                {
                    content = reader.ReadToEnd();
                }
            }

            // The first line ends at the first CR or LF; content with no line break is taken whole
            // as its first line.
            var firstLineEnd = content.IndexOfAny(new[] { '\r', '\n' });
            var firstLine = content;
            if (firstLineEnd >= 0)
            {
                firstLine = content.Substring(0, firstLineEnd);
            }

            // Only the first line's header is checked; the certificate body is not parsed here.
            if (!CertificateValidationHelper.CertificateHasHeader(
                    firstLine, new[] { "BEGIN CERTIFICATE" }))
            {
                this.logger.LogInformation("Invalid certificate header");
                return this.Ok(
                    UploadFileResult.Failed("INVALID_CERTIFICATE_FORMAT"));
            }

            // For PEM files the answer is the full decoded text of the file, not a path.
            settings.SetupConfig!.ReplaceOrAddOption(new()
            {
                Code = "CertificatePath",
                Answer = content
            });
        }
        else
        {
            // PFX bytes are stored as Base64 followed by a newline, since binary content cannot be
            // held as text directly.
            settings.SetupConfig!.ReplaceOrAddOption(new()
            {
                Code = "CertificatePath",
                Answer = Convert.ToBase64String(bytes) + "\n"
            });
        }

        this.SaveSetupSettings(settings);

        // Only the file name part is echoed back, with any client-supplied directory removed.
        return this.SetUpSettings(settings, Path.GetFileName(certificateFile.FileName));
    }

    [HttpPost("DecryptPfxCertificate")]
    [Produces("application/json")]
    [ProducesResponseType(200, Type = typeof(UploadFileResult))]
    public IActionResult DecryptPfxCertificate(
        [FromBody][Required] DecryptRequest decryptRequest)
    {
        var settings = this.LoadSetupSettings();
        if (settings == null)
        {
            return this.StatusCode(401, "Session expired");
        }

        // The PFX password is only recorded as an answer; no decryption happens in this action,
        // and the updated config is applied through SetUpSettings.
        settings.SetupConfig!.ReplaceOrAddOption(new()
        {
            Code = "CertificatePassword",
            Answer = decryptRequest.Password
        });

        this.SaveSetupSettings(settings);

        return this.SetUpSettings(settings);
    }

    [HttpPost("GetCertificateKeyInfo")]
    [Produces("application/json")]
    [ProducesResponseType(200, Type = typeof(UploadFileResult))]
    public IActionResult GetCertificateKeyInfo(IFormFile certificateKeyFile)
    {
        if (certificateKeyFile == null)
        {
            this.logger.LogInformation("Certificate key not found");
            // Failures here go through Json with a second argument of false, while the certificate
            // action uses Ok with a single code.
            return this.Json(UploadFileResult.Failed(
                "INVALID_CERTIFICATE_KEY", false));
        }

        // The key can only be added to settings already in the session; unlike GetCertificateInfo,
        // no defaults are created.
        var settings = this.LoadSetupSettings();
        if (settings == null)
        {
            return this.StatusCode(401, "Session expired");
        }

        GetCertificateContentInfo(
            certificateKeyFile, out var content, out var firstLine);

        // Any header listed in CertificateKeyHeaders is accepted, unlike the single certificate
        // header used above.
        if (!CertificateValidationHelper.CertificateHasHeader(
                firstLine, CertificateValidationHelper.CertificateKeyHeaders))
        {
            this.logger.LogInformation("No valid certificate key header");
            return this.Json(UploadFileResult.Failed(
                "INVALID_CERTIFICATE_KEY", false));
        }

        // The full key text becomes the answer of the CertificateKey option.
        settings.SetupConfig!.ReplaceOrAddOption(new()
        {
            Code = "CertificateKey",
            Answer = content
        });

        this.SaveSetupSettings(settings);

        return this.SetUpSettings(
            settings, Path.GetFileName(certificateKeyFile.FileName));
    }

    [HttpPost("DecryptPemCertificateKey")]
    [Produces("application/json")]
    [ProducesResponseType(200, Type = typeof(UploadFileResult))]
    public IActionResult DecryptPemCertificateKey(
        [FromBody] [Required] DecryptRequest decryptRequest)
    {
        var settings = this.LoadSetupSettings();
        if (settings == null)
        {
            return this.StatusCode(401, "Session expired");
        }

        // The key bytes come from CertificateSettings, not from the CertificateKey option answer;
        // when they are null the failure carries a plain message instead of a translation code.
        var bytes = settings.CertificateSettings.CertificateKey;
        if (bytes == null)
        {
            return this.Ok(
                UploadFileResult.Failed("Empty certificate key"));
        }

        // The decrypted value is only tested for null; the password is stored only when decryption
        // produced a result.
        var result = this.certificateHelper.DecryptPemCertificateKey(
            bytes, decryptRequest.Password);
        if (result == null)
        {
            return this.Ok(
                UploadFileResult.Failed("Can't decrypt certificate key"));
        }

        settings.SetupConfig!.ReplaceOrAddOption(new()
        {
            Code = "CertificateKeyPasswordRequest",
            Answer = decryptRequest.Password
        });

        this.SaveSetupSettings(settings);

        return this.SetUpSettings(settings);
    }

    [HttpPost("UploadBackup")]
    [Produces("application/json")]
    [ProducesResponseType(200, Type = typeof(BackupUploadingResult))]
    public IActionResult UploadBackup(IFormFile backupFile)
    {
        if (backupFile == null)
        {
            return this.Ok(BackupUploadingResult.Failed());
        }

        var backupFilename = backupFile.FileName;
        // The client-supplied name is checked with IsValidFilename before it is combined with the
        // backups folder.
        if (!Utilities.IsValidFilename(backupFilename))
        {
            return this.Ok(BackupUploadingResult.Failed());
        }

        this.logger.LogInformation(
            "Backup file name=`{Filename}`", backupFilename);

        // Uploading a backup restarts the wizard: stored settings are dropped and fresh defaults
        // are marked as a restore with no known backup version.
        this.CleanSetupSettings();
        var settings = this.LoadOrCreateSetupSettings();
        settings.BackupVersion = null;
        settings.SetupType = SetupType.Restore;

        // The backups folder sits under AppData and is created if missing.
        var backupPath = Path.Combine(settings.AppData, this.config.BackupsFolder);
        if (!Directory.Exists(backupPath))
        {
            Directory.CreateDirectory(backupPath);
        }

        backupPath = Path.Combine(backupPath, backupFilename);

        this.logger.LogInformation("Path to save backup=`{Path}`", backupPath);

        using (var stream = backupFile.OpenReadStream())
        {
            // File.Create overwrites an existing file with the same name in the backups folder.
            using (var fileStream = System.IO.File.Create(backupPath))
            {
                stream.CopyTo(fileStream);
            }
        }

        this.logger.LogInformation("Backup uploaded");

        this.logger.LogInformation("Getting backup information");

        BackupHeader? header = null;
        var headerRead = false;
        this.logger.LogInformation("Reading backup header");

        // A failure to read the header is logged and not thrown, leaving headerRead false and
        // header null.
        try
        {
            using (var fileStream = System.IO.File.OpenRead(backupPath))
            {
                headerRead = _brivoliaRestore.ReadHeader(fileStream, this.logger, out header);
            }
        }
        catch (Exception e)
        {
            this.logger.LogInformation(e, "Error reading backup header");
        }

        this.logger.LogInformation(
            "Backup Header=`{Data}`",
            JsonConvert.SerializeObject(header, Formatting.Indented));

        // With no readable header the backup counts as unencrypted and BackupVersion stays null,
        // which is then validated with canBeNull false.
        if (headerRead)
        {
            settings.BackupEncrypted = header!.IsEncrypted;
            settings.BackupVersion = header.PbxVersion;
        }
        else
        {
            settings.BackupEncrypted = false;
        }

        settings.BackupFilePath = backupPath;

        var backupValidationResult = this.backupSettingsValidator.Validate(
            settings.BackupVersion, canBeNull: false);

        // On an invalid version the settings are not saved. Because the session was cleared above,
        // no settings remain stored after this response. CurrentBackupVersion is null in
        // ErrorParams but an empty string at the top level.
        if (backupValidationResult is
            ValidationResult.Invalid invalid)
        {
            return this.Ok(new BackupUploadingResult()
            {
                IsValid = false,
                ErrorMessage = invalid.ErrorCode,
                ErrorParams = new
                {
                    CurrentBackupVersion = invalid.CurrentBackupVersion?.ToString(),
                    PbxVersion = invalid.PbxVersion.ToString()
                },
                MinimalBackupVersion = invalid.MinimalAllowedBackupVersion.ToString(),
                CurrentBackupVersion = invalid.CurrentBackupVersion?.ToString()
                                       ?? string.Empty,
                PbxVersion = invalid.PbxVersion.ToString(),
            });
        }

        // Saved before the backup options are added; SetUpSettings saves again in its finally
        // block.
        this.SaveSetupSettings(settings);

        // Marks the installation as a restore and points the BackupFile option at the saved file,
        // so SetUpSettings keeps the restore type.
        AddBackupOptions(settings);

        return this.SetUpSettings(
            settings, Path.GetFileName(backupFile.FileName));
    }

    [HttpPost("DecryptBackup")]
    [Produces("application/json")]
    [ProducesResponseType(200, Type = typeof(UploadFileResult))]
    public IActionResult DecryptBackup(
        [FromBody] [Required] DecryptBackupRequest decryptBackupRequest)
    {
        var settings = this.LoadSetupSettings();
        if (settings == null)
        {
            return this.StatusCode(401, "Session expired");
        }

        // The password and all four ports from the request are written into settings; nothing is
        // saved here, and SetUpSettings persists them in its finally block.
        settings.BackupPassword = decryptBackupRequest.BackupPassword;
        settings.NetworkSettings.TunnelPort = decryptBackupRequest.TunnelPort;
        settings.NetworkSettings.SipPort = decryptBackupRequest.SipPort;
        settings.NetworkSettings.NginxHttpPort = decryptBackupRequest.HttpPort;
        settings.NetworkSettings.NginxHttpsPort = decryptBackupRequest.HttpsPort;
        settings.SetupConfig!.ReplaceOrAddOption(new()
        {
            Code = "BackupPassword",
            Answer = decryptBackupRequest.BackupPassword
        });

        AddBackupOptions(settings);

        return this.SetUpSettings(settings);
    }

    [HttpGet("CheckDnsNames")]
    [Produces("application/json")]
    public string[] CheckDnsNames()
    {
        // The second argument passed to Check is false. Only names that did not resolve are
        // returned, so an empty array means every configured URL resolved.
        var result = this.dnsNamesChecker.Check(
            this.config.UrlsToResolveBeforeInstallation, false);

        this.logger.LogInformation(
            "CheckDNSNames: unresolved=`{Data}`",
            string.Join(", ", result.Unresolved));

        // Clears stored wizard settings as a side effect, so this call also starts the wizard
        // over.
        this.CleanSetupSettings();

        return result.Unresolved.ToArray();
    }

    [HttpGet("LicenseInfo")]
    [Produces("application/json")]
    public async Task<FqdnLicenseInfo> LicenseInfo(
        [Required] string license)
    {
        // Called with retry false, so the license lookup is made without the provider's retry
        // option.
        var result = await this.fqdnLicenseProvider.GetAsync(
            license: license,
            retry: false);

        return result;
    }

    /// <summary>
    /// Tears down a previous install: stops all known services, starts the database service again,
    /// drops two databases and resets a user password. The result is plain text: "Success", a short
    /// reason, or an exception's full text.
    /// </summary>
    [HttpGet("Cleanup")]
    [Produces("application/json")]
    public string Cleanup()
    {
        // The host is always localhost. The port comes from DBPort in the QMDatabase section,
        // parsed with the invariant culture, and the user and password from the DbAdminREADONLY
        // section. A missing file or key throws, which the outer catch turns into the response
        // text.
        DatabaseCredentails LoadCredentailsFromIni()
        {
            var settings = this.settingsService.GetDefaultSettings(this.commandLineArguments);

            IniDataParser parser = new IniDataParser();
            var configPath = Path.Combine(settings.AppData, "Bin", "BRIVOLIAPhoneSystem.ini");
            IniData content = parser.Parse(System.IO.File.ReadAllText(configPath));

            return new DatabaseCredentails(
                Host: "localhost",
                Port: int.Parse(
                    content["QMDatabase"]["DBPort"], CultureInfo.InvariantCulture),
                Username: content["DbAdminREADONLY"]["User"],
                Password: content["DbAdminREADONLY"]["Password"]);
        }

        // Connects to the postgres maintenance database, since PostgreSQL cannot drop a database
        // while connected to it. IF EXISTS lets missing databases pass, and the three statements
        // run in order, so a failure stops at that statement.
        void DropDatabase(DatabaseCredentails credentails)
        {
            IDBConnection connection = this.createDBConnection.Invoke(
                new DBConnectionParams(
                    credentails.Host,
                    credentails.Port,
                    "postgres",
                    credentails.Username,
                    credentails.Password));

            connection.ExecuteScript(
                "DROP DATABASE IF EXISTS database_single", new Dictionary<string, object>());
            connection.ExecuteScript(
                "DROP DATABASE IF EXISTS masterprofiles", new Dictionary<string, object>());
            connection.ExecuteScript(
                "alter user phonesystem password 'DB_PASSWORD_PLACEHOLDER'", new Dictionary<string, object>());
        }

        try
        {
            // Stopping is retried for up to this many rounds before the cleanup gives up.
            const int TryCount = 10;

            this.logger.LogInformation("RemovePBX: ...");
            var servicesToStop = ServiceManagerUtils.AllServices
                .Select(x => x.Name)
                .ToArray();

            // Each round asks for the remaining services to stop, then keeps only those still
            // running. For example 12 services with 2 still running after round one means round
            // two stops just those 2. A Stop exception is logged and the round still filters.
            for (int i = 0; i < TryCount; i++)
            {
                try
                {
                    this.serviceManager.Stop(servicesToStop);
                }
                catch (Exception e)
                {
                    this.logger.LogInformation(
                        e, "RemovePBX: stop services exception");
                }

                servicesToStop = servicesToStop
                    .Where(x => this.serviceManager.IsRunning(x))
                    .ToArray();

                if (servicesToStop.Length == 0)
                {
                    break;
                }
            }

            // Services still running after every round abort the cleanup before the database is
            // touched.
            if (servicesToStop.Length != 0)
            {
                this.logger.LogInformation(
                    "RemovePBX: can't stop services after {Count} tries",
                    TryCount);
                return $"Can't stop services. Tries count = {TryCount}";
            }

            // The database service must be running again for the DROP statements to connect.
            if (!ServiceManagerUtils.StartDatabase(this.serviceManager))
            {
                this.logger.LogInformation(
                    "RemovePBX: can't start DB service for clearing");
                return "Can't start DB service for clearing";
            }

            var credentials = LoadCredentailsFromIni();

            this.logger.LogInformation("RemovePBX: clearing the database");

            // If an earlier run already executed the ALTER statement, the ini password may no
            // longer match; the retry uses the literal that statement sets. A second failure goes
            // to the outer catch.
            try
            {
                DropDatabase(credentials);
            }
            catch (Exception e)
            {
                this.logger.LogInformation(
                    e, "RemovePBX: droping database exception, try old password");

                credentials = credentials with { Password = "DB_PASSWORD_PLACEHOLDER" };

                DropDatabase(credentials);
            }

            this.logger.LogInformation("RemovePBX: completed");
        }
        catch (Exception e)
        {
            // The exception's full text, stack trace included, becomes the response body.
            this.logger.LogInformation(e, "RemovePBX: general exception");

            return e.ToString();
        }

        return "Success";
    }

    [HttpPost("UploadSetupConfigUrl")]
    [Produces("application/json")]
    public async Task<IActionResult> UploadSetupConfigUrl(
        [FromBody] UploadSetupUrlRequest request,
        [FromServices] IHttpClientFactory httpClientFactory)
    {
        // Clears stored settings before downloading, so a failed download also leaves the session
        // empty.
        this.CleanSetupSettings();

        try
        {
            using (var httpClient = httpClientFactory.CreateClient())
            {
                this.logger.LogInformation(
                    "Uploading SetupConfig file: download from `{Url}`", request.Url);

                // The response body is read as a string and parsed as a SetupConfig over fresh
                // default settings.
                var result = await httpClient.GetStringAsync(request.Url);

                var json = result;
                var settings = this.LoadOrCreateSetupSettings();
                settings.SetupConfig = SetupConfig.Deserialize(
                    json);

                return this.SetUpSettings(settings);
            }
        }
        catch (HttpRequestException e)
        {
            this.logger.LogInformation(
                e, "Uploading SetupConfig file: exception");

            return this.Ok(UploadFileResult.Failed(
                "LOAD_SETUP_CONFIG_ERROR",
                new { error = e.Message }));
        }
        catch (Exception e)
        {
            this.logger.LogInformation(e, "Uploading SetupConfig file: exception");

            return this.Ok(UploadFileResult.Failed(
                "LOAD_SETUP_CONFIG_ERROR",
                new { error = e.Message }));
        }
    }

    [HttpPost("UploadSetupConfigFile")]
    [Produces("application/json")]
    public async Task<IActionResult> UploadSetupConfigFile(IFormFile setupConfigFile)
    {
        if (setupConfigFile == null)
        {
            this.logger.LogInformation(
                "Uploading SetupConfig file: file not found");

            return this.Ok(UploadFileResult.Failed(
                "INVALID_SETUP_CONFIG_FILE"));
        }

        // Clearing happens only after the null check, so a missing file keeps the current session
        // state.
        this.CleanSetupSettings();

        try
        {
            this.logger.LogInformation(
                "Uploading SetupConfig file: fileName=`{FileName}`, name=`{Name}`",
                setupConfigFile.FileName, setupConfigFile.Name);

            using (var stream = setupConfigFile.OpenReadStream())
            {
                using (var sr = new StreamReader(stream))
                {
                    var json = await sr.ReadToEndAsync();
                    var settings = this.LoadOrCreateSetupSettings();
                    settings.SetupConfig = SetupConfig.Deserialize(
                        json);

                    return this.SetUpSettings(
                        settings, Path.GetFileName(setupConfigFile.FileName));
                }
            }
        }
        catch (InvalidOperationException)
        {
            return this.Ok(UploadFileResult.Failed(
                "INVALID_SETUP_CONFIG_FILE"));
        }
        catch (Exception e)
        {
            this.logger.LogInformation(e, "Uploading SetupConfig file: exception");

            var result = UploadFileResult.Failed(
                "LOAD_SETUP_CONFIG_ERROR",
                new { error = e.Message });
            // The general error also echoes the full client file name.
            result.Name = setupConfigFile.FileName;
            return this.Ok(result);
        }
    }

    /// <summary>
    /// Defaults created here are not written to the session; callers must call SaveSetupSettings to
    /// keep them.
    /// </summary>
    private SetupSettings LoadOrCreateSetupSettings()
    {
        var settings = this.LoadSetupSettings();
        if (settings == null)
        {
            this.logger.LogInformation(
                "Setup settings in session is empty. Creating default settings");
            settings = this.settingsService.GetDefaultSettings(
                this.commandLineArguments);
        }

        return settings;
    }

    /// <summary>
    /// Returns null both when the key was never set and when it holds the empty string written by
    /// CleanSetupSettings.
    /// </summary>
    private SetupSettings? LoadSetupSettings()
    {
        SetupSettings? settings = null;

        var serializedSettings = this.Session.GetString(settingsSessionKey);
        if (!string.IsNullOrEmpty(serializedSettings))
        {
            this.logger.LogInformation(
                "Setup settings found in session. Deserializing.");
            settings = SetupSettingsSerializer.Deserialize(
                serializedSettings);
            this.logger.LogInformation(
                "Deserialized settings");
        }

        return settings;
    }

    private void SaveSetupSettings(SetupSettings settings)
    {
        var serializedSettings = SetupSettingsSerializer.Serialize(settings);
        this.logger.LogInformation(
            "Saving settings in session");
        this.Session.SetString(settingsSessionKey, serializedSettings);
    }

    /// <summary>
    /// Writes an empty string instead of removing the key; LoadSetupSettings treats both the same.
    /// </summary>
    private void CleanSetupSettings()
    {
        this.Session.SetString(settingsSessionKey, string.Empty);
    }

    /// <summary>
    /// Setting InstallationType to restore keeps SetUpSettings from defaulting it to new.
    /// </summary>
    private static void AddBackupOptions(SetupSettings settings)
    {
        settings.SetupConfig!.ReplaceOrAddOption(new()
        {
            Code = "InstallationType",
            Answer = "restore"
        });

        settings.SetupConfig!.ReplaceOrAddOption(new()
        {
            Code = "BackupFile",
            Answer = settings.BackupFilePath
        });
    }

    /// <summary>
    /// Forces WebOrConsole to console, defaults InstallationType to new, then applies the config. A
    /// service error gives 409, an InvalidAnswerException gives 200 with its translation key and
    /// step code, and any other exception gives 400. The finally block saves settings on every
    /// path.
    /// </summary>
    private IActionResult SetUpSettings(
        SetupSettings settings,
        string? fileName = null)
    {
        try
        {
            // A null SetupConfig throws NullReferenceException at this line, which the general
            // catch turns into a 400 response.
            settings.SetupConfig!.ReplaceOrAddOption(new()
            {
                Code = "WebOrConsole",
                Answer = "console"
            });

            // Matches the option code with ordinal, case-sensitive comparison and takes the first
            // match.
            var installationType = settings.SetupConfig.Options.FirstOrDefault(
                    o => string.Equals(
                        o.Code, "InstallationType", StringComparison.Ordinal))?
                .Answer;

            // A missing option and an empty answer are both treated as no installation type.
            if (string.IsNullOrEmpty(installationType))
            {
                // take default value = new
                settings.SetupConfig.ReplaceOrAddOption(new()
                {
                    Code = "InstallationType",
                    Answer = "new"
                });
            }

            var error = this.pbxSetupService.LoadSettingsFromSetupConfig(settings);
            if (error != null)
            {
                return this.StatusCode(409, error);
            }
        }
        catch (InvalidAnswerException e)
        {
            this.logger.LogInformation(
                e, "Invalid answer error");

            // StepCode tells the client which wizard step holds the invalid answer.
            var result = UploadFileResult.Failed(e.TranslationKey, e.TranslationParameters);
            result.StepCode = e.RequestCode;
            result.Name = fileName;
            return this.Ok(result);
        }
        catch (Exception e)
        {
            this.logger.LogError(e, "General error");

            var result = UploadFileResult.Failed(
                "LOAD_SETUP_CONFIG_ERROR",
                new { error = e.Message });
            result.Name = fileName;
            return this.StatusCode(400, result);
        }
        finally
        {
            this.SaveSetupSettings(settings);
        }

        return Ok(UploadFileResult.Successed());
    }

    /// <summary>
    /// Reads the whole upload as UTF-8, dropping a leading byte order mark, which StreamReader
    /// detects by default. firstLine excludes its terminator: content "A\r\nB" gives firstLineEnd 1
    /// and firstLine "A".
    /// </summary>
    internal static void GetCertificateContentInfo(
        IFormFile certificateKeyFile,
        out string content,
        out string firstLine)
    {
        byte[] bytes;
        using (var ms = new MemoryStream())
        {
            using (var stream = certificateKeyFile.OpenReadStream())
            {
                stream.CopyTo(ms);
                bytes = ms.ToArray();
            }
        }

        using (var ms = new MemoryStream(bytes))
        {
            using (var reader = new StreamReader(ms, Encoding.UTF8))
            {
                content = reader.ReadToEnd();
            }
        }

        var firstLineEnd = content.IndexOfAny(new[] { '\r', '\n' });
        firstLine = content;
        if (firstLineEnd >= 0)
        {
            firstLine = content.Substring(0, firstLineEnd);
        }
    }

    /// <summary>
    /// A record, so Cleanup can swap only the password with a with expression while keeping host,
    /// port and user.
    /// </summary>
    private sealed record DatabaseCredentails(
        string Host,
        int Port,
        string Username,
        string Password);
}
