/*
 * Empties a folder recursively as a dependent task. The target folder is resolved on the first
 * run. Files matching SearchPattern are deleted, then each subfolder is emptied and deleted. Any
 * file or subfolder name that the exclusion predicate accepts is left in place. Progress is reset
 * for each folder to that folder's file count. The run stops between items once CanContinue turns
 * false. A failed file delete is reported as an error, while a failed subfolder delete is only
 * logged.
 */
using System;
using System.Linq;
using _BRIVOLIA.Filesystem.Local;
using _BRIVOLIA.Tasks;
using LoggerNet;
using Microsoft.Extensions.Logging;

namespace _BRIVOLIA.BackupRestore.RestoreTasks
{
	internal class BaseCleanFolderTask : DependedTask
	{
		private readonly _brivoliaRestore _owner;
		private FsFolder _target;
		/// <summary>
		/// The same predicate is checked against file names and subfolder names at every depth;
		/// true means keep the item.
		/// </summary>
		protected Func<string, bool> _excludeItem;
		private readonly Func<FsFolder> _getTarget;

		public string SearchPattern = "*.*";

		public BaseCleanFolderTask(_brivoliaRestore owner, string name, Func<bool> skipTask, Func<string, bool> excludeSubDir, params BaseTask[] tasks) : base(owner, tasks)
		{
			_owner = owner;
			_excludeItem = excludeSubDir;

			Name = "Cleaning " + name;
			Description = "Cleaning " + name + "...";

			HasProgress = true;
			CurrentProgressValue = 0;

			SkipTask = skipTask;
			_action = CleanFiles;
		}

		public BaseCleanFolderTask(_brivoliaRestore owner, string name, Func<bool> skipTask, Func<FsFolder> getTarget, Func<string, bool> excludeSubDir, params BaseTask[] tasks)
			: this(owner, name, skipTask, excludeSubDir, tasks)
		{
			_getTarget = getTarget;
		}

		private void CleanFiles(BaseTask _)
		{
			if (!CanContinue)
				return;

			// Resolved only once; later runs reuse the cached folder.
			if (_getTarget != null && _target == null)
				_target = _getTarget();

			// Without a getTarget delegate nothing sets _target, so the run reports an error and
			// deletes nothing.
			if (_target == null)
			{
				FireError(new ArgumentException("Target"));
				_owner.Log.LogError("Invalid task configuration: Folder 'Target' is not specified");
				return;
			}

			Log.LogInformation("Cleaning folder: {FolderName}", _target.Name);
			CleanFilesRec(_target);
		}

		private void CleanFilesRec(FsFolder curFolder)
		{
			var files = curFolder.GetFiles(SearchPattern);
			if (_excludeItem != null)
			{
				files = files.Where(x => !_excludeItem(x));
			}

			var file = files.ToArray();
			// Progress is overwritten per folder, so after recursion it reflects whichever folder
			// was processed last.
			CurrentProgressValue = 0;
			MaxProgressValue = file.Length;
			// An empty folder still fires one event, so listeners see 0 of 0.
			if (MaxProgressValue == 0)
			{
				FireProgressChanged();
			}
			foreach (var s in file)
			{
				if (!CanContinue)
				{
					return;
				}
				Log.LogInformation("Deleting file: {Filename}", s);
				try
				{
					curFolder.DeleteFile(s);
				}
				catch (Exception ex)
				{
					_owner.Log.LogException(ex);
					FireError(ex);
				}


				CurrentProgressValue++;
				FireProgressChanged();
			}
			foreach (var subDirName in curFolder.GetSubfolders())
			{
				if (!CanContinue)
				{
					break;
				}

				// An excluded subfolder is skipped whole, keeping everything inside it.
				if (_excludeItem!=null && _excludeItem(subDirName)) continue;

				Log.LogInformation("Deleting folder: {FolderName}", subDirName);
				var subdir = curFolder.OpenSubfolder(subDirName);
				// Contents are removed depth-first before the folder itself; excluded files left
				// inside can make the delete below fail.
				if (subdir != null)
					CleanFilesRec(subdir);

				try
				{
					curFolder.DeleteSubfolder(subDirName);
				}
				catch (Exception e)
				{
					// Logged only, without FireError, so the remaining subfolders are still
					// processed.
					_owner.Log.LogInformation("Exception {Message} occured while deleting folder '{FolderName}'. Skipped.", e.Message, subDirName);
				}
			}
		}
	}
}
