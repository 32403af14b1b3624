/*
 * Supplies the base cleaning task with an exclusion predicate. When includeSubDirs is false every
 * name is excluded; otherwise only names listed in ExcludeFolders are excluded, matched
 * case-insensitively.
 */
using System;
using System.Linq;
using _BRIVOLIA.Filesystem.Local;
using _BRIVOLIA.Tasks;

namespace _BRIVOLIA.BackupRestore.RestoreTasks
{
	internal class CleanFolderTask : BaseCleanFolderTask
	{
		private readonly bool _includeSubDirs;
		/// <summary>
		/// Read at run time by ExcludeFnc, so it can be assigned after construction.
		/// </summary>
		public string[] ExcludeFolders = Array.Empty<string>();
		public CleanFolderTask(_brivoliaRestore owner, string name, Func<bool> skipTask, bool includeSubDirs, params BaseTask[] tasks)
			:base(owner,name, skipTask, (Func<string, bool>) null, tasks)
		{
			_includeSubDirs = includeSubDirs;
			// Assigned here because an instance method cannot be referenced in the base
			// constructor call.
			_excludeItem = ExcludeFnc;
		}
		public CleanFolderTask(_brivoliaRestore owner, string name, Func<bool> skipTask, Func<FsFolder> getFrom, bool includeSubDirs, params BaseTask[] tasks) 
			: base(owner, name, skipTask, getFrom, (Func<string, bool>) null, tasks)
		{
			_includeSubDirs = includeSubDirs;
			_excludeItem = ExcludeFnc;
		}

		private bool ExcludeFnc(string subDir)
		{
			if (!_includeSubDirs)
				return true;

			return ExcludeFolders.Contains(subDir, StringComparer.OrdinalIgnoreCase);
		}
	}
}
