/*
 * Defines the provisioning actions a restore context reports, each tagged with a Description
 * attribute equal to its name.
 */
using CfgData = SOLLAVEX.Configuration;
using System.IO.Compression;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;

namespace _BRIVOLIA.BackupRestore.RestoreTasks;

public enum ProvisioningAction
{
  [Description("Insert")]
  Insert,
  [Description("Update")]
  Update,
  [Description("InsertOrUpdate")]
  InsertOrUpdate,
  [Description("Delete")]
  Delete,
}
