/*
 * Backs up a folder tree, skipping every subfolder when includeSubDirs is false. It otherwise
 * skips subfolders and files whose bare names appear in ExcludeFolders or ExcludeFiles, compared
 * case-insensitively.
 */
using _BRIVOLIA.Filesystem.Local;
using System;
using System.Linq;

namespace _BRIVOLIA.BackupRestore.BackupTasks
{
	internal class FilesTask : BaseFilesTask
	{
		private readonly bool _includeSubDirs;

		/// <summary>
		/// Both lists start empty and can be set after construction, before the task runs.
		/// </summary>
		public string[] ExcludeFolders = Array.Empty<string>();
		public string[] ExcludeFiles = Array.Empty<string>();

		public FilesTask(_brivoliaBackup owner, string name, string destDir, Func<bool> skipTask, bool includeSubDirs = true) :
			base(owner, name, destDir, skipTask)
		{
			_includeSubDirs = includeSubDirs;
		}

		public FilesTask(_brivoliaBackup owner, string name, string destDir, Func<bool> skipTask, Func<FsFolder> getFrom, bool includeSubDirs = true) :
			base(owner, name, destDir, skipTask, getFrom)
		{
			_includeSubDirs = includeSubDirs;
		}

		protected override bool ExcludeFolder(FsFolder curFolder, string subDir)
		{
			return !_includeSubDirs || ExcludeFolders.Contains(subDir, StringComparer.OrdinalIgnoreCase);
		}

		protected override bool ExcludeFile(FsFolder curFolder, string file)
		{
			return ExcludeFiles.Contains(file, StringComparer.OrdinalIgnoreCase);
		}
	}
}
