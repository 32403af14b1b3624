/*
 * File task whose filtering is supplied as predicates on bare folder and file names. By default
 * the predicates exclude nothing, and includeSubDirs false skips every subfolder without calling
 * ExcludeFolders.
 */
using _BRIVOLIA.Filesystem.Local;
using System;

namespace _BRIVOLIA.BackupRestore.BackupTasks
{
	internal class ControlledFilesTask : BaseFilesTask
	{
		private readonly bool _includeSubDirs;

		/// <summary>
		/// Setting either predicate to null makes the matching exclude check throw when it runs.
		/// </summary>
		public Func<string, bool> ExcludeFolders { get; set; } = x => false;
		public Func<string, bool> ExcludeFiles { get; set; } = x => false;

		public ControlledFilesTask(_brivoliaBackup owner, string name, string destDir, Func<bool> skipTask, bool includeSubDirs = true)
			: base(owner, name, destDir, skipTask)
		{
			_includeSubDirs = includeSubDirs;
		}

		public ControlledFilesTask(_brivoliaBackup owner, string name, string destDir, Func<bool> skipTask, Func<FsFolder> getFrom, bool includeSubDirs = true)
			: base(owner, name, destDir, skipTask, getFrom)
		{
			_includeSubDirs = includeSubDirs;
		}

		protected override bool ExcludeFolder(FsFolder curFolder, string subDir)
		{
			return !_includeSubDirs || ExcludeFolders(subDir);
		}

		protected override bool ExcludeFile(FsFolder curFolder, string file)
		{
			return ExcludeFiles(file);
		}
	}
}
