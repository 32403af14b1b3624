/*
 * Backs up log folders but always skips CDRLogs and any folder named as a yyyyMMdd date older than
 * three days before today. Backup is always kept, and no file is excluded.
 */
using _BRIVOLIA.Filesystem.Local;
using System;
using System.Globalization;

namespace _BRIVOLIA.BackupRestore.BackupTasks
{
	internal class LogFilesTask : BaseFilesTask
	{
		public LogFilesTask(_brivoliaBackup owner, string name, string destDir, Func<bool> skipTask, Func<FsFolder> getFrom) : base(owner, name, destDir, skipTask, getFrom)
		{
		}

		protected override bool ExcludeFolder(FsFolder curFolder, string subDir)
		{
			if (subDir == "CDRLogs")
				return true;
			if (subDir == "Backup")
				return false;

			//Exclude folders with name in yyyyMMdd format
			if (DateTime.TryParseExact(subDir, "yyyyMMdd", DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AssumeLocal,
				    out var resParsedDate))
			{
				// The cutoff is midnight three days ago. A folder named for exactly that day is
				// not earlier than the cutoff, so it is kept, while one named for four days ago is
				// excluded.
				if (resParsedDate < DateTime.Now.Date.AddDays(-3)) return true;
			}

			return false;
		}

		protected override bool ExcludeFile(FsFolder curFolder, string file)
		{
			return false;
		}
	}
}
