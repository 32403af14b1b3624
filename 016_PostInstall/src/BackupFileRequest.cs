/*
 * Takes a backup location typed by the user, either a local file or an http(s) address, and loads
 * that backup into the setup settings. RequestData trims surrounding quotes and only pre-checks
 * that a local file exists, letting web addresses through. ProcessResult then downloads a web
 * address to a temporary file, reads the backup header for encryption and version, and validates
 * the version. An unencrypted backup is loaded and copied into the settings straight away. An
 * encrypted one stops after the header, so BackupPasswordRequest, which reads BackupEncrypted and
 * BackupFilePath, can finish with the password.
 */
using _BRIVOLIACloudDBManager;
using PostInstall.Services.BackupSettingsLoading;
using PostInstall.Services.BackupSettingsValidation;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net.Http;
using PostInstall.DataProviders;
using _BRIVOLIA.BackupRestore;

namespace PostInstall
{
  internal sealed class BackupFileRequest : RequestBase
  {
    private IHttpClientFactory _httpClientFactory;
    private IBackupSettingsValidator _validator;
    private IBackupSettingsLoader _loader;
    private IRestorer _restorer;
    private ILogger<MenuBuilder> _logger;
    private readonly StringProvider stringProvider;

    public BackupFileRequest(IDataProviderFactory dataProviderFactory, IHttpClientFactory httpClientFactory, IBackupSettingsValidator validator,
      IBackupSettingsLoader loader, IRestorer restorer, bool isManualInputAllowed, ILogger<MenuBuilder> logger)
      : base("BackupFile")
    {
      _httpClientFactory = httpClientFactory;
      _validator = validator;
      _loader = loader;
      _restorer = restorer;
      _logger = logger;
      IsManualInputAllowed = isManualInputAllowed;
      stringProvider = dataProviderFactory.CreateStringProvider(Strings.Get("BACKUP_FILE_REQUEST"), Strings.Get("BACKUP_FILE_PROMPT"));
    }

    public override bool IsManualInputAllowed { get; set; }

    public override object CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
    {
      return StdRequestResults.NotSkipRequest;
    }

    public override object RequestData(IConsoleWrapper console, SetupSettings settings, string existingValue)
    {
      // Both delegates trim surrounding double quotes first, so a path pasted as "C:\b.bak" is
      // looked up as C:\b.bak. The second delegate only turns a missing local file into a
      // FILE_NOT_FOUND repeat and returns null otherwise.
      return stringProvider.RequestData(
        existingValue,
        path => ProcessResult(settings, TrimmQuifedPath(path)),
        path =>
        {
          path = TrimmQuifedPath(path);
          if (IsInternetPath(path))
          {
            return null;
          }
          else if (!File.Exists(path))
          {
            return new Repeat("FILE_NOT_FOUND");
          }
          return null;
        });
    }

    object ProcessResult(SetupSettings settings, string value)
    {
      // For a web address, the response body is streamed into a new temporary file and value is
      // replaced by that file's path, so everything below works on a local path either way.
      if (IsInternetPath(value))
      {
        _logger.LogInformation("Downloading backup from `{Path}`", value);

        try
        {
          // Downloading backup from internet
          using (var httpClient = _httpClientFactory.CreateClient())
          {
            using (var remoteStream = httpClient.GetStreamAsync(value).Result)
            {
              value = Path.GetTempFileName();
              using (var f = File.OpenWrite(value))
              {
                remoteStream.CopyTo(f);
              }
            }
          }

          _logger.LogInformation("Backup file saved to `{Path}`", value);
        }
        catch (Exception ex)
        {
          // A failed download is logged and the user is asked for the location again, since no
          // complete local copy of the backup exists.
          _logger.LogWarning(ex, "Exception downloading file: `{Path}`", value);
          return new Repeat("FILE_NOT_FOUND");
        }
      }

      // BackupVersion is cleared first so a version from an earlier attempt cannot carry over into
      // this one. If the header is unreadable it stays null until the loaded settings supply it.
      settings.BackupVersion = null;
      BackupHeader header = null;
      bool backupOpened = false;

      _logger.LogInformation("Reading backup header");
      try
      {
        using (var fs = File.OpenRead(value))
        {
          // Any exception from opening or parsing is caught below, leaving backupOpened false and
          // header null. The header is logged as JSON either way, which gives null when nothing
          // was read.
          backupOpened = _BRIVOLIA.BackupRestore._brivoliaRestore.ReadHeader(fs, _logger, out header);
        }
      } catch (Exception ex) {
        _logger.LogInformation(ex, "Error reading backup header");
      }
      _logger.LogInformation("Backup Header = {Data}", JsonConvert.SerializeObject(header, Formatting.Indented));

      if (backupOpened) 
      {
        settings.BackupEncrypted = header.IsEncrypted;
        settings.BackupVersion = header.PbxVersion;
      }
      else
      {
        settings.BackupEncrypted = false;
      }

      settings.BackupFilePath = value;

      // This first version check also runs while BackupVersion may still be null. It passes true,
      // while the re-check below, made once the version comes from the loaded settings, passes
      // false.
      if (_validator.Validate(settings.BackupVersion, true) is ValidationResult.Invalid backupVersionNotAllowed)
      {
        return new Repeat(backupVersionNotAllowed.ErrorCode, backupVersionNotAllowed);
      }

      // An encrypted backup cannot be loaded without its password, so the request succeeds here
      // and leaves the loading to the password step.
      if (backupOpened && header.IsEncrypted)
      {
        return true;
      }

      var backupSettings = _loader.Load(value, null);

      _logger.Debug("Settings readed from backup: {0}", backupSettings);

      if (backupSettings == null)
      {
        return new Repeat("INVALID_ARCHIVE");
      }

      if (backupSettings.SystemOwnerSettings == null)
      {
        // No system owner settings, so we can not restore the backup
        return new Repeat("CANNOT_RESTORE_BACKUP_WITHOUT_SYSTEM_OWNER");
      }

      // When the header gave no version, or could not be read, the version stored inside the
      // backup is used instead, and it must pass validation as well.
      if (settings.BackupVersion == null)
      {
        settings.BackupVersion = backupSettings.Version;

        // Check again version
        if (_validator.Validate(settings.BackupVersion, false) is ValidationResult.Invalid backupVersionNotAllowed2)
        {
          return new Repeat(backupVersionNotAllowed2.ErrorCode, backupVersionNotAllowed2);
        }
      }

      _restorer.CopyBackupDataToSetupSettings(backupSettings, settings, value, null);

      // The result is true only when the restored settings carry a licence key; an empty or null
      // LicenseKey gives false.
      return !string.IsNullOrEmpty(settings.LicenseKey); // If we have licence we could go to the end
    }

    static bool IsInternetPath(string value)
    {
      if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
        value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
      {
        // An internet path
        return true;
      }
      return false;
    }

    internal static string TrimmQuifedPath(string value)
    {
      return value.Trim('"');
    }
  }
}
