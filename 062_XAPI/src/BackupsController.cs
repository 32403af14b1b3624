/*
 * Exposes OData endpoints that manage configuration backups through the backup service, and reads
 * and writes backup, restore, failover and storage-location settings as separate phone-system
 * properties and parameters. Most settings endpoints follow one pattern: load the current state
 * into an API model, apply only the fields the request sets, write those back, and audit the
 * change. Read endpoints return stored passwords concealed, while the copies loaded for auditing
 * are loaded with concealment off. The backup and restore settings share the same encryption
 * properties and the same fixed scheduled-backup file name, so a change made through one is seen
 * by the other. Failover endpoints answer Forbid unless the deployment passes the failover
 * eligibility check.
 */
using _BRIVOLIA.AuditLog;
using _BRIVOLIA.BackupRestore.Helpers;
using XAPI.Models;
using XAPI.Models.Backups;
using XAPI.Services;
using _BRIVOLIA.Filesystem;
using ConfigurationManagementModel;
using ExtensionUtils;
using GenericUtilsNet;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Routing.Attributes;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Microsoft.Extensions.Logging;
using System.ComponentModel.DataAnnotations;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Encoding = System.Text.Encoding;
using SOLLAVEX.Configuration;

namespace XAPI;

using XAPI.Validators;

[ApiExplorerSettings(IgnoreApi = true)]
[ElectronCorsPolicyAttribute()]
[Authorize(Policy = "BackupAndRestore")]
public sealed partial class BackupsController(
  IFilesystemFactory filesystemFactory,
  IPhoneSystem phoneSystem,
  IBackupService backupService,
  IRequestAudit auditLog,
  ILogger<BackupsController> logger) : ODataController
{
  private ILogger<BackupsController> _logger = logger;
  // Backup
  private const string TOO_MANY_BACKUPS = "WARNINGS.TOO_MANY_BACKUPS";
  private readonly IBackupService _backupService = backupService;
  private readonly IRequestAudit _auditLog = auditLog;
  private readonly IPhoneSystem _phoneSystem = phoneSystem;
  private readonly IFilesystemFactory _filesystemFactory = filesystemFactory;

  /// <summary>
  /// EnableQuery applies any OData query options in the request, such as filtering or ordering, to
  /// the returned backup list.
  /// </summary>
  [EnableQuery]
  public IActionResult Get()
  {
    try
    {
      return Ok(_backupService.GetBackups());
    }
    catch (Exception exc)
    {
      // Any failure while listing is logged with its message only, and the client receives a fixed
      // configuration-error code.
      _logger.LogWarning("{ErrorMessage}", exc.Message);
      return BadRequest("WARNINGS.BACKUP_LOCATION_CONFIG_ERROR");
    }
  }

  [HttpGet]
  public IActionResult GetBackupExtras([Required] [BackupName] string key)
  {
    var tags = _backupService.GetBackupExtras(key);

    // The service returns null for a key that does not resolve to a readable backup, and that is
    // reported as a problem response.
    return tags is null ?
      Problem("WARNINGS.BACKUP_NOT_FOUND_OR_INVALID") :
      Ok(tags);

  }

  public async Task<IActionResult> Delete([Required][BackupName] string key, CancellationToken token)
  {
    _logger.LogTrace("Delete({Key})", key);

    try
    {
      // The audit entry is written only after the service finishes deleting. A thrown exception
      // skips the audit and its message is returned as a problem response.
      await _backupService.DeleteBackup(key, token);
      _auditLog.AuditDelete(CfgItemType.Backup, key);
    }
    catch (Exception exc)
    {
      return Problem(exc.Message);
    }

    return NoContent();
  }

  [HttpPost]
  public IActionResult Restore(
    [Required][BackupName] string key,
    [FromODataBody][LongString] string? password,
    [FromODataBody][Required] long footprint)
  {
    // The empty prefix attaches the errors below to the model as a whole rather than to one
    // parameter.
    var ms = new ModelStack(ModelState, string.Empty);

    var backup = _backupService.GetBackupExtras(key);
    // A missing backup returns at once, so no password check is attempted.
    if (backup is null)
    {
      ms.AddModelError("WARNINGS.XAPI.NOT_FOUND"); //Not found
      return BadRequest(ModelState);
    }

    // The password is checked only for encrypted backups; for an unencrypted one, a wrong or null
    // password is ignored. The footprint value is passed to the check together with the password.
    if (backup.IsEncrypted && !_backupService.IsPasswordValid(footprint, password))
    {
      ms.AddModelError("WARNINGS.XAPI.INVALID_PASSWORD");
    }

    // Also catches binding and validation errors from the attributed parameters, not only the
    // password error added above.
    if (!ModelState.IsValid)
      return BadRequest(ModelState);

    // The restore is audited before it runs, so an attempt that then throws is still recorded.
    _auditLog.AuditAction(AuditActionType.Restore, CfgItemType.Backup, key);
    try
    {
      _backupService.Restore(key, password);
    }
    catch (Exception exc)
    {
      return Problem(exc.Message);
    }

    return NoContent();
  }

  [HttpPost]
  public async Task<IActionResult> Backup([FromODataBody][Required] XCreateBackup description, [FromServices] XAPI.Services.IBackupService backupService)
  {
    if (!CanManualBackup())
    {
      return BadRequest(TOO_MANY_BACKUPS);
    }

    //Duplicate check: [WARNINGS.XAPI.DUPLICATE]
    try
    {
      // A name matches an existing file either exactly or with ".zip" appended, ignoring case. For
      // example, a request named "Daily" clashes with an existing "daily.zip".
      var backups = backupService.GetBackups();
      var isDup = backups.Any(x =>
        string.Equals(x.FileName, description.Name, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(x.FileName, description.Name + ".zip", StringComparison.OrdinalIgnoreCase));
      if (isDup)
      {
        var ms = new ModelStack(ModelState);
        ms.AddModelError(nameof(description.Name), "WARNINGS.XAPI.DUPLICATE");
        return BadRequest(ModelState);
      }
    }
    catch (Exception exc)
    {
      // Only a failure of the listing itself lands here. A detected duplicate has already returned
      // BadRequest.
      _logger.LogWarning("Duplicate check failed: {ErrorMessage}", exc.Message);
      // Do not fail backup due to listing errors; just skip duplicate check
    }

    // If encrypt backup is enabled then password get from settings if concealed else take from value.
    //BUG 153213 - Manual Encrypted Backups | Concealed password state from backup settings ui has null value for the password and that could be an invalid (0 length) password
    if (description.Contents is { EncryptBackup: true, EncryptBackupPassword.Concealed: true }) // password has privacy enabled (concealed)
    {
      // A concealed password in the request carries no usable value, so the stored encryption
      // password is loaded unconcealed and used in its place.
      description.Contents.EncryptBackupPassword = ConcealedPassword.Create(_phoneSystem.GetProperty(ParameterDefinitions.PsBackupEncryptPassword), false);
    }

    await _backupService.Backup(description);

    // The audit runs only if the service call above returns without throwing; an exception from it
    // propagates to the caller.
    _auditLog.AuditAction(AuditActionType.Create, CfgItemType.Backup, description.Name);

    return NoContent();
  }

  private static bool CanScheduleBackup(int rotation)
  {
    // The upper limit is inclusive: a rotation of 30 passes and 31 is rejected. Values below 30,
    // zero and negatives included, pass.
    return rotation <= 30;
  }

  private static bool CanManualBackup()
  {
    return true;
  }

  [HttpGet]
  public IActionResult GetCanCreateBackup()
  {
    return Ok(CanManualBackup());
  }

  /// <summary>
  /// Anonymous access is allowed because the secret in the route is itself the authorization: it
  /// must unprotect to a backup id.
  /// </summary>
  [AllowAnonymous]
  [ODataIgnored]
  [HttpGet("/xapi/v1/Backups/download/{secret}")]
  public IActionResult Download([FromRoute][Required] string secret)
  {
    try
    {
      // A secret that cannot be unprotected throws CryptographicException and is answered with
      // Forbid. Any other exception, for example from reading the content, propagates.
      var id = _backupService.Unprotect(secret);
      _logger.LogTrace("Download({Id})", id);
      // The unprotected id serves both to open the content and as the file name the client
      // downloads it under.
      return new FileStreamResult(_backupService.GetContent(id), "application/zip")
      {
        FileDownloadName = id
      };
    }
    catch (CryptographicException)
    {
      return Forbid();
    }
  }

  [HttpGet]
  public IActionResult GetBackupSettings()
  {
    // Passwords are concealed here because this result goes to the client.
    return Ok(LoadBackupSettings(true));
  }

  /// <summary>
  /// The concealPasswords flag controls only how the encryption password is wrapped. Callers that
  /// need the real value for auditing pass false.
  /// </summary>
  private XBackupSettings LoadBackupSettings(bool concealPasswords)
  {
    IPhoneSystem phoneSystem = _phoneSystem;
    var backupSchedule = phoneSystem.GetBackupSchedule();
    // An empty or missing schedule string means scheduling is off and yields a default schedule
    // object; otherwise the stored string is parsed. License and FQDN are always reported as
    // included.
    var r = new XBackupSettings
    {
      ScheduleEnabled = !string.IsNullOrEmpty(backupSchedule),
      Contents = new XBackupContents
      {
        License = true,
        FQDN = true,
        Prompts = phoneSystem.GetProperty(CustomProperties.PsBackupBackupPrompts),
        VoiceMails = phoneSystem.GetProperty(CustomProperties.PsBackupBackupVoiceMails),
        Recordings = phoneSystem.GetProperty(CustomProperties.PsBackupBackupRecordings),
        CallHistory = phoneSystem.GetProperty(CustomProperties.PsBackupBackupCallHistory),
        PhoneProvisioning = phoneSystem.GetProperty(CustomProperties.PsBackupBackupPhoneFirmwares),
        EncryptBackup = phoneSystem.GetProperty(CustomProperties.PsBackupEncryptEnabled),
        EncryptBackupPassword = ConcealedPassword.Create(phoneSystem.GetProperty(CustomProperties.PsBackupEncryptPassword), concealPasswords),
        DisableBackupCompression = phoneSystem.GetProperty(ParameterDefinitions.PsBackupNoCompression),
      },
      Rotation = phoneSystem.GetProperty(CustomProperties.PsBackupBackupRotationCount),
      Schedule = string.IsNullOrEmpty(backupSchedule) ? new XBackupSchedule() : XBackupSchedule.Parse(backupSchedule)
    };
    return r;
  }

  private bool IsFailoverAllowed()
  {
    // Eligibility requires a non-hosted system, a secondary SIP domain parameter, and a primary
    // SIP domain that is not written as an IP address.
    if (_phoneSystem.IsHosted3CX()) return false;

    var fqdn = _phoneSystem.GetRequiredParameterValue("SIPDOMAIN");
    var altFqdn = _phoneSystem.GetParameterValue("SIPDOMAIN2");

    if (altFqdn is null) return false;
    // A primary domain matching the IPv4 pattern below, surrounding whitespace allowed, disables
    // failover.
    if (IpAddressV4NotTrimmedRegex().IsMatch(fqdn)) return false;

    return true;
  }

  [HttpGet]
  public IActionResult GetBackupFailoverSettings()
  {
    // Reading and writing both use this check, so an ineligible system can neither see nor change
    // failover settings.
    if (!IsFailoverAllowed())
      return Forbid();

    return Ok(LoadBackupFailoverSettings());
  }

  private XBackupFailoverSettings LoadBackupFailoverSettings()
  {
    // Copies every stored option into the API model, so the model holds a complete snapshot for
    // the merge and audit in SetBackupFailoverSettings.
    FailoverOptions opts = _phoneSystem.GetFailoverOptions();
    var result = new XBackupFailoverSettings()
    {
      Enabled = opts.Enabled,
      Condition = opts.Condition,
      Interval = opts.Interval,
      Mode = opts.Mode,
      RemoteServer = opts.RemoteServer,
      TestSIPServer = opts.TestSIPServer,
      TestTunnel = opts.TestTunnel,
      TestWebServer = opts.TestWebServer,
      PreStartScript = opts.PreStartScript,
      PostStartScript = opts.PostStartScript,
    };
    return result;
  }

  private void SaveBackupFailoverSettings(XBackupFailoverSettings model)
  {
    // Any field still null falls back to a default: disabled, condition Both, a 30 interval,
    // manual mode, no tests, and empty strings for the server and scripts.
    var opts = new FailoverOptions()
    {
      Enabled = model.Enabled ?? false,
      Condition = model.Condition ?? FailoverCondition.Both,
      Interval = model.Interval ?? 30,
      Mode = model.Mode ?? FailoverMode.Manual,
      RemoteServer = model.RemoteServer ?? "",
      TestSIPServer = model.TestSIPServer ?? false,
      TestTunnel = model.TestTunnel ?? false,
      TestWebServer = model.TestWebServer ?? false,
      PreStartScript = model.PreStartScript ?? "",
      PostStartScript = model.PostStartScript ?? "",
    };
    _phoneSystem.SetFailoverOptions(opts);
  }

  /// <summary>
  /// Writing needs the Enterprise policy on top of the class-level BackupAndRestore policy; reading
  /// does not.
  /// </summary>
  [Authorize(Policy = "Enterprise")]
  [HttpPost]
  public IActionResult SetBackupFailoverSettings([Required][FromODataBody] XBackupFailoverSettings settings)
  {
    if (!IsFailoverAllowed())
      return Forbid();

    var oldValue = LoadBackupFailoverSettings();
    // The empty with expression makes a separate copy, so oldValue stays unchanged for the audit
    // while newValue is edited.
    var newValue = oldValue with { };
    // Partial update: only fields present in the request overwrite the loaded values. A body with
    // only Interval = 60 changes the interval and keeps every other stored option.
    if (settings.Enabled is { } enabled)
      newValue.Enabled = enabled;
    if (settings.Interval is { } interval)
      newValue.Interval = interval;
    if (settings.Mode is { } mode)
      newValue.Mode = mode;
    if (settings.Condition is { } condition)
      newValue.Condition = condition;
    if (settings.RemoteServer is { } remoteServer)
      newValue.RemoteServer = remoteServer;
    if (settings.TestSIPServer is { } testSipServer)
      newValue.TestSIPServer = testSipServer;
    if (settings.TestWebServer is { } testWebServer)
      newValue.TestWebServer = testWebServer;
    if (settings.TestTunnel is { } testTunnel)
      newValue.TestTunnel = testTunnel;
    if (settings.PreStartScript is { } preStartScript)
      newValue.PreStartScript = preStartScript;
    if (settings.PostStartScript is { } postStartScript)
      newValue.PostStartScript = postStartScript;

    SaveBackupFailoverSettings(newValue);

    _auditLog.AuditUpdate(CfgItemType.BackupFailover, null, oldValue, newValue);

    return NoContent();
  }








  // Failover scripts

  private static readonly int FailoverScriptsMaxCount = 10;

  [HttpGet]
  public IActionResult GetFailoverScripts()
  {
    // A null path or a missing folder yields an empty list rather than an error.
    var fileSystemRoot = _phoneSystem.GetFailoverScriptPath();
    // Only file names are returned, from the top level of the folder. The query is lazy, so the
    // directory is read when the result is serialized.
    IEnumerable<XFailoverScriptFile> result = fileSystemRoot is not null && Directory.Exists(fileSystemRoot)
      ? Directory.EnumerateFiles(fileSystemRoot).Select(file =>
      {
        var filename = Path.GetFileName(file);
        var item = new XFailoverScriptFile
        {
          Filename = filename,
        };
        return item;
      })
      : Array.Empty<XFailoverScriptFile>();

    return Ok(result);
  }

  /// <summary>
  /// The multipart body is limited to 1 * 1024 * 1024 = 1,048,576 bytes.
  /// </summary>
  [RequestFormLimits(MultipartBodyLengthLimit = 1 * 1024 * 1024)]
  [HttpPost("xapi/v1/Backups/UploadFailoverScript")]
  [ODataIgnored]
  public IActionResult UploadFailoverScript(
    [Required] IFormFile file)
  {
    var fileSystemRoot = _phoneSystem.GetFailoverScriptPath();

    // The name is checked before any path work, because it is joined onto the scripts folder
    // below.
    if (!Utilities.IsValidFilename(file.FileName))
    {
      return BadRequest("File name is incorrect");
    }
    if (fileSystemRoot is null)
    {
      return BadRequest("Failover scripts path is not defined");
    }
    if (!Directory.Exists(fileSystemRoot))
    {
      // The scripts folder is created on first upload, so the count below starts from an empty
      // folder.
      Directory.CreateDirectory(fileSystemRoot);
    }

    var newFilePath = Path.Combine(fileSystemRoot, file.FileName);

    if (!System.IO.File.Exists(newFilePath) && Directory.EnumerateFiles(fileSystemRoot).Count() >= FailoverScriptsMaxCount)
    {
      return BadRequest("Too many failover scripts");
    }

    using (var stream = file.OpenReadStream())
    {
      // File.Create overwrites an existing script of the same name. Both streams are disposed as
      // the using blocks exit, before the response is sent.
      using (var fsd = System.IO.File.Create(newFilePath))
      {
        stream.CopyTo(fsd);
        return NoContent();
      }
    }
  }








  [HttpPost]
  public IActionResult SetBackupSettings([Required][FromODataBody] XBackupSettings settings)
  {
    IPhoneSystem phoneSystem = _phoneSystem;
    // Loaded unconcealed as the old value for the audit, and as the stored rotation fallback for
    // the check below.
    var oldValue = LoadBackupSettings(false);
    var schedEnabled = settings.ScheduleEnabled;
    if (schedEnabled.HasValue)
    {
      var _schedEnabled = schedEnabled.GetValueOrDefault();
      if (_schedEnabled)
      {
        // The rotation limit is checked only when the request enables the schedule. A rotation
        // left out of the request falls back to the stored count; with a stored 40 and no rotation
        // in the body, enabling is rejected.
        var rotation = settings.Rotation ?? oldValue.Rotation.GetValueOrDefault();
        const string tooManyBackups = TOO_MANY_BACKUPS;
        if (!CanScheduleBackup(rotation))
        {
          var ms = new ModelStack(ModelState);
          ms.AddModelError(nameof(settings.Rotation), tooManyBackups);
          return BadRequest(ModelState);
        }
        var _schedule = settings.Schedule;
        // Enabling without a schedule object keeps whatever schedule string is already stored.
        if (_schedule is not null)
        {
          phoneSystem.SetBackupSchedule(_schedule.ToString());
        }
      }
      else
      {
        // Disabling removes the stored schedule parameter, which LoadBackupSettings then reads as
        // ScheduleEnabled false.
        phoneSystem.DeleteParameter("BACKUP_SCHEDULE");
      }
    }
    // The rotation count is written whenever it is supplied, whether or not the request touches
    // the schedule flag.
    var rotationCount = settings.Rotation;
    if (rotationCount.HasValue)
    {
      var _rotationCount = rotationCount.GetValueOrDefault();
      phoneSystem.SetProperty(CustomProperties.PsBackupBackupRotationCount, _rotationCount);
    }

    var _contents = settings.Contents;
    // Each content flag is written only when the request supplies it; a null flag leaves the
    // stored property as it is.
    if (_contents is not null)
    {
      var backupPrompts = _contents.Prompts;
      if (backupPrompts.HasValue)
      {
        var _backupPrompts = backupPrompts.GetValueOrDefault();
        phoneSystem.SetProperty(CustomProperties.PsBackupBackupPrompts, _backupPrompts);
      }
      var backupVoiceMails = _contents.VoiceMails;
      if (backupVoiceMails.HasValue)
      {
        var _backupVoiceMails = backupVoiceMails.GetValueOrDefault();
        phoneSystem.SetProperty(CustomProperties.PsBackupBackupVoiceMails, _backupVoiceMails);
      }
      var backupRecordings = _contents.Recordings;
      if (backupRecordings.HasValue)
      {
        var _backupRecordings = backupRecordings.GetValueOrDefault();
        phoneSystem.SetProperty(CustomProperties.PsBackupBackupRecordings, _backupRecordings);
      }
      var backupCallHistory = _contents.CallHistory;
      if (backupCallHistory.HasValue)
      {
        var _backupCallHistory = backupCallHistory.GetValueOrDefault();
        phoneSystem.SetProperty(CustomProperties.PsBackupBackupCallHistory, _backupCallHistory);
      }
      var backupPhoneFirmwares = _contents.PhoneProvisioning;
      if (backupPhoneFirmwares.HasValue)
      {
        var _backupPhoneFirmwares = backupPhoneFirmwares.GetValueOrDefault();
        phoneSystem.SetProperty(CustomProperties.PsBackupBackupPhoneFirmwares, _backupPhoneFirmwares);
      }
      var encryptBackup = _contents.EncryptBackup;
      if (encryptBackup.HasValue)
      {
        var _encryptBackup = encryptBackup.GetValueOrDefault();
        phoneSystem.SetProperty(CustomProperties.PsBackupEncryptEnabled, _encryptBackup);
      }
      // A password with no value, such as a concealed one echoed back from GetBackupSettings,
      // leaves the stored password as it is.
      var encryptBackupPassword = _contents.EncryptBackupPassword?.Value;
      if (encryptBackupPassword is not null)
      {
        phoneSystem.SetProperty(CustomProperties.PsBackupEncryptPassword, encryptBackupPassword);
      }
      var enabledBackupCompression = _contents.DisableBackupCompression;
      if (enabledBackupCompression.HasValue)
      {
        var _enabledBackupCompression = enabledBackupCompression.GetValueOrDefault();
        phoneSystem.SetProperty(ParameterDefinitions.PsBackupNoCompression, _enabledBackupCompression);
      }
    }
    // The scheduled backup file name is reset to a fixed name on every save; SetRestoreSettings
    // points the restore at the same name.
    phoneSystem.SetProperty("BACKUP_FILENAME", "BRIVOLIAScheduledBackup.zip");
    // The request model, not a reloaded state, is audited as the new value, so fields the request
    // left null show as null there.
    _auditLog.AuditUpdate(CfgItemType.BackupScheduler, null, oldValue, settings);
    return NoContent();
  }

  [HttpGet]
  public IActionResult GetBackupRepositorySettings()
  {
    var backupRepositorySettings = BackupRepositorySettings.Read(_phoneSystem);

    return Ok(new XBackupRepositorySettings
    {
      Location = backupRepositorySettings.Location.ToXapiLocationSettings(true)
    });
  }

  [HttpPost]
  public async Task<IActionResult> SetBackupRepositorySettings([Required][FromODataBody] XBackupRepositorySettings settings, CancellationToken cancellationToken)
  {
    if (_phoneSystem.IsHosted3CX())
    {
      // Hosted systems get BadRequest with no model errors added.
      return BadRequest(ModelState);
    }

    // Only LocalPath from the request is considered; other location fields in the body are
    // ignored.
    if (settings.Location is { LocalPath: { } local })
    {
      // The stored location is read without concealment so that its other fields can be carried
      // into the record that is written back.
      var previous = BackupRepositorySettings.Read(_phoneSystem, false).Location.ToXapiLocationSettings(false);
      // Validation runs on a copy forced to the default file system type, so the folder is checked
      // as a local path.
      var location = previous with
      {
        LocalPath = local,
        FileSystemType = default(FileSystemType) // Use local. Since we are using this for local backups
      };
      // Validate setting the local path as the backup folder
      var modelState = new ModelStack(ModelState, nameof(settings.Location));
      // Validation reports problems into ModelState under the Location prefix, which the next line
      // checks.
      await LocationExtension.Validate(_logger, modelState, _filesystemFactory, location, cancellationToken);
      if (!ModelState.IsValid)
        return BadRequest(ModelState);
      // The written record keeps every previous field, its file system type included, and changes
      // only LocalPath.
      var r = previous with { LocalPath = local };
      r.ToLocationSettings().Write(_phoneSystem);
      _auditLog.AuditUpdate(CfgItemType.Backup, null, previous, r);
    }

    return NoContent();
  }

  [HttpGet]
  public IActionResult GetRestoreSettings()
  {
    return Ok(LoadRestoreSettings(true));
  }

  /// <summary>
  /// Encryption here reads the same properties as the backup settings, so the restore side sees the
  /// same enabled flag and password.
  /// </summary>
  private XRestoreSettings LoadRestoreSettings(bool concealPasswords)
  {
    var backupRestoreSchedule = _phoneSystem.GetBackupRestoreSchedule();
    var r = new XRestoreSettings
    {
      ScheduleEnabled = !string.IsNullOrEmpty(backupRestoreSchedule),
      EncryptBackup = _phoneSystem.GetProperty(CustomProperties.PsBackupEncryptEnabled),
      EncryptBackupPassword = ConcealedPassword.Create(_phoneSystem.GetProperty(CustomProperties.PsBackupEncryptPassword), concealPasswords),
      Schedule = string.IsNullOrEmpty(backupRestoreSchedule) ? new XBackupSchedule() : XBackupSchedule.Parse(backupRestoreSchedule)
    };
    return r;
  }

  /// <summary>
  /// Writing needs the Enterprise policy on top of the class-level BackupAndRestore policy.
  /// </summary>
  [Authorize(Policy = "Enterprise")]
  [HttpPost]
  public IActionResult SetRestoreSettings([Required][FromODataBody] XRestoreSettings settings)
  {
    var oldValue = LoadRestoreSettings(false);
    var schedEnabled = settings.ScheduleEnabled;
    if (schedEnabled.HasValue)
    {
      var _schedEnabled = schedEnabled.GetValueOrDefault();
      if (_schedEnabled)
      {
        // As with the backup schedule, enabling without a schedule object keeps the stored restore
        // schedule.
        var schedule = settings.Schedule;
        if (schedule is not null)
        {
          _phoneSystem.SetBackupRestoreSchedule(schedule.ToString());
        }
      }
      else
      {
        _phoneSystem.DeleteBackupRestoreSchedule();
      }
    }
    var encryptBackup = settings.EncryptBackup;
    if (encryptBackup.HasValue)
    {
      var _encryptBackup = encryptBackup.GetValueOrDefault();
      _phoneSystem.SetProperty(CustomProperties.PsBackupEncryptEnabled, _encryptBackup);
    }
    // A password with no value leaves the stored password as it is. Because the property is
    // shared, a new password here also changes the one used for backups.
    var encryptBackupPassword = settings.EncryptBackupPassword?.Value;
    if (encryptBackupPassword is not null)
    {
      _phoneSystem.SetProperty(CustomProperties.PsBackupEncryptPassword, encryptBackupPassword);
    }
    // The restore file is always set to the same fixed name that SetBackupSettings gives scheduled
    // backups.
    _phoneSystem.SetBackupRestoreFile("BRIVOLIAScheduledBackup.zip");
    _auditLog.AuditUpdate(CfgItemType.RestoreScheduler, null, oldValue, settings);
    return NoContent();
  }

  // 10.0.2.250
  // 203.0.113.1
  [GeneratedRegex(@"^\s*(?<num1>0*(25[0-5])|(2[0-4][0-9])|(1[0-9]{2})|([1-9][0-9])|[0-9])\.(?<num2>0*(25[0-5])|(2[0-4][0-9])|(1[0-9]{2})|([1-9][0-9])|[0-9])\.(?<num3>0*(25[0-5])|(2[0-4][0-9])|(1[0-9]{2})|([1-9][0-9])|[0-9])\.(?<num4>0*(25[0-5])|(2[0-4][0-9])|(1[0-9]{2})|([1-9][0-9])|[0-9])\s*$")]
  private static partial Regex IpAddressV4NotTrimmedRegex();
}
