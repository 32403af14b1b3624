/*
 * Extends the file listener with a restore call that gets the raw zip entry alongside its stream.
 */
using System.IO.Compression;

namespace _BRIVOLIA.BackupRestore.RestoreTasks;

using System.IO;
using static _BRIVOLIA.BackupRestore._brivoliaBackup;

// special listener for ManageMyPhoneFiles because it needs entries untouched
interface IFileListenerEx : IFileListener
{
  void RestoreFromStream(string name, ZipArchiveEntry entry, Stream stream);
}
