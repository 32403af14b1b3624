/*
 * Cleans the folder returned by getFrom. It keeps any file or subfolder named web.config, bin or
 * provsubdir, compared case-insensitively, at any depth.
 */
using System;
using _BRIVOLIA.Filesystem.Local;
using _BRIVOLIA.Tasks;

namespace _BRIVOLIA.BackupRestore.RestoreTasks
{
	internal class CleanProvFolderTask : BaseCleanFolderTask
	{
		public CleanProvFolderTask(_brivoliaRestore owner, string name, Func<bool> skipTask, Func<FsFolder> getFrom, params BaseTask[] tasks) : base(owner, name, skipTask, getFrom,  (Func < string, bool>) null, tasks)
		{
			// Set after the base call, since an instance method cannot be passed in the
			// constructor initializer.
			_excludeItem = ExcludeFnc;
		}
		private bool ExcludeFnc(string item)
		{
			if (item.Equals("web.config", StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
			if (item.Equals("bin", StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
			if (item.Equals("provsubdir", StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
			return false;
		}
	}
}
