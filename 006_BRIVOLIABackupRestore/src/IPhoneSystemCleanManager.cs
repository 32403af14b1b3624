/*
 * Contract for deleting, restoring and adjusting configuration objects during restore, carrying
 * the backup's version and the IgnoreWmKeys and IncludePrivateInfo flags.
 */
using System;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.BackupRestore;

public interface IPhoneSystemCleanManager
{
  void SetBackupVersion(Version version);
  Version GetBackupVersion();
  bool IgnoreWmKeys { get; set; }
    
  bool IncludePrivateInfo { get; set; }

  bool DeleteExistedObject(object psObject);
  bool RestoreFromBackup(IOMSnapshot value, IOMSnapshot theOwner, string localName);
  void AdjustObject(object val, params object[] args);
}
