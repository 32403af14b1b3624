/*
 * Backs up the provisioning tree and is skipped unless both phone system and provisioning/firmware
 * are included. At the root, only the bin folder and web.config are excluded. Below the root,
 * SollavexProvFiles and firmware_new are always skipped, and Logo or custom-template content follows
 * the phone-system option. Everything else follows the provisioning option.
 */
using _BRIVOLIA.Filesystem.Local;
using System;
using System.IO;
using System.Linq;

namespace _BRIVOLIA.BackupRestore.BackupTasks
{
	internal class ProvFilesTask : BaseFilesTask
	{
		public ProvFilesTask(_brivoliaBackup owner, string name, string destDir, Func<FsFolder> getFrom) : base(owner, name, destDir,
			() => !owner.Options.IncludePhoneSystem || !owner.Options.IncludeProvisioningAndFirmware, getFrom)
		{
		}

		protected override bool ExcludeFolder(FsFolder curFolder, string subDir)
		{
			// The root check returns before any other rule, so root-level folders other than bin
			// are always kept.
			if (curFolder == From)
				return subDir.Equals("bin", StringComparison.OrdinalIgnoreCase);

			if (subDir.Equals("SollavexProvFiles", StringComparison.OrdinalIgnoreCase))
				return true;

			if (subDir.Equals("Logo", StringComparison.OrdinalIgnoreCase) ||
			    subDir.Equals("CustomTemplates", StringComparison.OrdinalIgnoreCase))
			{
				return !Options.IncludePhoneSystem;
			}

			// A match on any path segment counts, including segments above From, so every folder
			// beneath a Logo or CustomTemplates folder follows the phone-system option.
			if (InsideFolder(curFolder.FullName, "Logo", "customtemplates"))
				return !Options.IncludePhoneSystem;

			if (subDir.Equals("firmware_new", StringComparison.OrdinalIgnoreCase))
				return true;

			return !Options.IncludeProvisioningAndFirmware;
		}

		protected override bool ExcludeFile(FsFolder curFolder, string file)
		{
			if (curFolder == From)
				return file.Equals("web.config", StringComparison.OrdinalIgnoreCase);

			if (InsideFolder(curFolder.FullName, "Logo", "customtemplates"))
				return !Options.IncludePhoneSystem;

			// This check is ordinal and case-sensitive, unlike the case-insensitive folder-name
			// match above.
			if (curFolder.Name.EndsWith("firmware_new", StringComparison.Ordinal))
				return true;

			return !Options.IncludeProvisioningAndFirmware;
		}

		/// <summary>
		/// Splits the absolute path on the platform separator and reports whether any segment
		/// equals either name, ignoring case.
		/// </summary>
		private static bool InsideFolder(string fullPath, string folder1, string folder2)
		{
			return fullPath.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries)
				.Any(x => x.Equals(folder1, StringComparison.OrdinalIgnoreCase) ||
				          x.Equals(folder2, StringComparison.OrdinalIgnoreCase));
		}
	}
}
