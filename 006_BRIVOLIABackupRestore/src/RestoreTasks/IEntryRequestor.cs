/*
 * Lets a restore task name the archive entries it needs, then receive them keyed by name as pairs
 * of optional streams.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using static _BRIVOLIA.BackupRestore._brivoliaBackup;

namespace _BRIVOLIA.BackupRestore.RestoreTasks;
using System.Collections.Generic;
using System.IO;


interface IEntryRequestor
{
  public IEnumerable<string> WhichEntriesNeeded();
  public void Provide(Dictionary<string, (Stream?, Stream?)> entries);
}
