/*
 * Backup files are addressed by file name throughout: the service lists and creates them, restores
 * one with a password, streams its content and reads its extras. It also reports the local backup
 * count and the last backup time, which is nullable.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using XAPI.Models.Backups;

namespace XAPI.Services
{
	public interface IBackupService
	{
		XBackup[] GetBackups();
		Task DeleteBackup(string fileName, System.Threading.CancellationToken token);
		void Restore(string fileName, string password);
		Task Backup(XCreateBackup backupDescription);
		XBackupExtras GetBackupExtras(string filename);
		Stream GetContent(string fileName);
		string Unprotect(string secret);
		DateTimeOffset? GetLastBackupTime();
		/// <summary>
		/// Checks a password against a numeric footprint given as a long.
		/// </summary>
		bool IsPasswordValid(long footprint, string password);
		int LocalBackupCount { get; }
	}
}
