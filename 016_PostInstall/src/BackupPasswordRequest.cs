/*
 * Asks for the password of an encrypted backup and loads the backup with it. CheckBeforeRequest
 * prompts only when the backup step set BackupEncrypted and otherwise returns false. ProcessResult
 * loads BackupFilePath with the typed password and fills a missing version from the backup,
 * re-validating it. It then copies the backup data into the settings and returns true only if a
 * licence key was restored.
 */
using _BRIVOLIACloudDBManager;
using PostInstall.Services.BackupSettingsLoading;
using PostInstall.Services.BackupSettingsValidation;
using Microsoft.Extensions.Logging;
using System;
using PostInstall.DataProviders;

namespace PostInstall
{
  internal sealed class BackupPasswordRequest : RequestBase
  {
    private IBackupSettingsLoader _loader;
    private IRestorer _restorer;
    private IBackupSettingsValidator _validator;
    private ILogger<MenuBuilder> _logger;
    private readonly StringProvider passwordProvider;
    public BackupPasswordRequest(IDataProviderFactory dataProviderFactory, IBackupSettingsLoader loader, IRestorer restorer,
      IBackupSettingsValidator validator, bool isManualInputAllowed, ILogger<MenuBuilder> logger)
      : base("BackupPassword")
    {
      _loader = loader;
      _restorer = restorer;
      _validator = validator;
      _logger = logger;
      IsManualInputAllowed = isManualInputAllowed;
      passwordProvider = dataProviderFactory.CreatePasswordProvider(Strings.Get("BACKUP_PASSWORD_REQUEST"), Strings.Get("BACKUP_PASSWORD_PROMPT"));
    }

    public override bool IsManualInputAllowed { get; set; }
    

    public override object CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
    {
      if (settings.BackupEncrypted) return StdRequestResults.NotSkipRequest;
      return false;
    }

    public override object RequestData(IConsoleWrapper console, SetupSettings settings, string existingValue)
    {
      return passwordProvider.RequestData(existingValue, value => ProcessResult(settings, value));
    }

    object ProcessResult(SetupSettings settings, string value)
    {
      try
      {
        var backupSettings = _loader.Load(settings.BackupFilePath, value);

        _logger.Debug("Setings readed from backup: {0}", backupSettings);
        // A null load result is taken as a wrong password, so the user is asked again with
        // INVALID_PASSWORD.
        if (backupSettings == null)
        {
          return new Repeat("INVALID_PASSWORD");
        }

        if (settings.BackupVersion == null)
        {
          settings.BackupVersion = backupSettings.Version;

          // Check again version
          if (_validator.Validate(settings.BackupVersion, false) is ValidationResult.Invalid backupVersionNotAllowed2)
          {
            return new Repeat(backupVersionNotAllowed2.ErrorCode, backupVersionNotAllowed2);
          }
        }

        // Here the data is copied into the settings before the system owner check. A backup
        // without system owner settings has therefore already filled the settings when
        // CANNOT_RESTORE_BACKUP_WITHOUT_SYSTEM_OWNER is returned.
        _restorer.CopyBackupDataToSetupSettings(backupSettings, settings, settings.BackupFilePath, value);
        
        if (backupSettings.SystemOwnerSettings == null)
        {
          // No system owner settings, so we can not restore the backup
          return new Repeat("CANNOT_RESTORE_BACKUP_WITHOUT_SYSTEM_OWNER");
        }

        return !string.IsNullOrEmpty(settings.LicenseKey); // If we have licence we could go to the end
      }
      catch (Exception ex)
      {
        // Any exception while loading or copying becomes an INVALID_ARCHIVE repeat instead of
        // escaping the prompt.
        _logger.LogError(ex, "Error reading backup");
        return new Repeat("INVALID_ARCHIVE");
      }
    }
  }
}
