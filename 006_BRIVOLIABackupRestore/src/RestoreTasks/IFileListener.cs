/*
 * Contract for consumers that claim archive entries by name and restore each one from its stream
 * without owning the zip entry. Each consumer gets a single Finish call once all of its items are
 * handled.
 */
namespace _BRIVOLIA.BackupRestore.RestoreTasks;

using System.IO;
using System.Linq;


// Consumer of item: Restore_XXX, 
// Duty: 
// Identify item coming from Zip entry with IsMyFile
// Restore all the entry it interested in
// refused to take the ownership of the zip entry so it lives with File Extractor, all it can touch should be the stream
interface IFileListener
{
  bool IsMyFile(string name);
  void RestoreFile(string name, System.IO.Stream content, ref bool leaveOpen);
  // This receives notification from core to indicate being done since all eliments handled by this consumer finished.
  // Core receives this notification from Task level.
  void Finish();
}
