/*
 * Saves the recordings and recording-participant tables from the config database, both under the
 * same RequiresTransaction value. It is skipped when the phone system is excluded or when support
 * info is being generated.
 */
using _BRIVOLIA.Filesystem.Local;
using ExtensionUtils;

namespace _BRIVOLIA.BackupRestore.BackupTasks
{
	internal class RecordingsDb : BaseDBTask
	{
		public RecordingsDb(_brivoliaBackup owner) : base(owner)
		{
			Name = "Saving Recordings table";
			Description = "Saving Recordings table...";
			HasProgress = true;
			CurrentProgressValue = 0;
			SkipTask = () =>
			{
				return !owner.Options.IncludePhoneSystem || owner.GenerateSupportInfo;
			};
			Tables.Add("recordings");
			Tables.Add("recording_participant");
			RequiresTransaction["recordings"] = "3";
			RequiresTransaction["recording_participant"] = "3";
			MaxProgressValue = Tables.Count;
			MaxProgressFixed = true;
		}

		protected override IDbOperationAsync DbOperation => Owner.DbConfig;
	}
}
