/*
 * Gives restore tasks the phone system configuration root, its clean manager, an error sink, and
 * the provisioning mode and action.
 */
using SOLLAVEX.Configuration;
using System;

namespace _BRIVOLIA.BackupRestore.RestoreTasks;

public interface IRestoreOMContext
{
  IPhoneSystem PhoneSystemRoot { get; }
  IPhoneSystemCleanManager PhoneSystemCleanManager { get; }
  // Replace System.Windows.Forms.MessageBox since this is not supported on Linux  
  void FireError(Exception e);
  bool IsProvisioning { get; }
  ProvisioningAction Action { get; }
}
