/*
 * Saves the two JWT tables from the config database through BaseDBTask. It is skipped when the
 * phone system is not included or when support info is being generated. The signing-keys export
 * names explicit columns, and refresh tokens are limited to rows whose revoked value is null.
 */
using _BRIVOLIA.Filesystem.Local;
using ExtensionUtils;

namespace _BRIVOLIA.BackupRestore.BackupTasks
{
	internal class JwtTokensToCSV : BaseDBTask
	{
		public JwtTokensToCSV(_brivoliaBackup owner) : base(owner)
		{
			Name = "Saving jwt tokens tables";
			Description = "Saving jwt tokens tables...";
			HasProgress = true;
			CurrentProgressValue = 0;
			SkipTask = () =>
			{
				return !owner.Options.IncludePhoneSystem || owner.GenerateSupportInfo;
			};
			Tables.Add("private.jwt_signing_keys");
			Tables.Add("private.refresh_tokens");
			CustomScript.Add("private.jwt_signing_keys", "private.jwt_signing_keys (id,key_id,type,public_key,is_revoked,revoked_reason,creation_date,expired_at)");
			CustomScript.Add("private.refresh_tokens", "(select * from private.refresh_tokens where revoked is null)");
			MaxProgressValue = Tables.Count;
			MaxProgressFixed = true;
		}

		protected override IDbOperationAsync DbOperation => Owner.DbConfig;
	}
}
