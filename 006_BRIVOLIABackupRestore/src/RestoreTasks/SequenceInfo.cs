/*
 * Pairs a table's id field name with its sequence name.
 */
using System.Diagnostics.CodeAnalysis;

namespace _BRIVOLIA.BackupRestore.RestoreTasks
{
  struct SequenceInfo
  {
    public string IdField;
    public string Sequence;
  }
}
