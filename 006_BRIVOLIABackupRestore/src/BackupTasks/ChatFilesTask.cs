/*
 * Keeps only files whose first dot-separated part is 64 characters long and that have no further
 * part or exactly ".preview". A 64-character name ending ".jpg" is excluded.
 */
using _BRIVOLIA.Filesystem.Local;
using System;

namespace _BRIVOLIA.BackupRestore.BackupTasks
{
	internal class ChatFilesTask : BaseFilesTask
	{
		public ChatFilesTask(_brivoliaBackup owner, string name, string destDir, Func<bool> skip, Func<FsFolder> getFrom) : base(owner, name, destDir, skip, getFrom)
		{
		}

		protected override bool ExcludeFile(FsFolder curFolder, string file)
		{
			var tokens = file.Split('.', StringSplitOptions.RemoveEmptyEntries);
			if (tokens[0].Length != 64) return true;

			if (tokens.Length == 1)
				return false;
			if (tokens.Length == 2 && tokens[1] == "preview")
				return false;

			return true;
		}
	}
}
