/*
 * Builds the list of statistics tables that a database backup task saves, based on the owner's
 * options. The constructor fills Tables and sets a fixed progress maximum from its count. When
 * support info is generated, tables such as s_sbc, s_voicemail and meetingsession are left out.
 */
using _BRIVOLIA.BackupRestore;

namespace _BRIVOLIA.BackupRestore.BackupTasks;

internal class StatisticsTask : BaseDBTask
{
  public StatisticsTask(_brivoliaBackup owner) : base(owner)
  {
    Name = "Saving Statistics tables";
    Description = "Saving Statistics tables...";
    HasProgress = true;
    CurrentProgressValue = 0;

    // SkipTask runs later than the constructor. It drops s_voicemail before checking
    // IncludePhoneSystem, so that removal happens even when the whole task is skipped.
    SkipTask = () =>
    {
      if (!owner.Options.IncludeVoiceMails)
      {
        Tables.Remove("s_voicemail");
      }
      if (!owner.Options.IncludePhoneSystem)
        return true;

      if (!owner.Options.IncludeLicense || !owner.Options.IncludeFQDN)
      {
        // do not query this table unless license&FQDN is included because RemoveNonLicenseData uses 
        // license server to keep this.
        Tables.Remove("s_scheduledconf");
      }
      return false;
    };

    Tables.Add("s_reportrequest");
    Tables.Add("s_reporterconfig");
    Tables.Add("s_scheduledconf");
    if (!owner.GenerateSupportInfo) {
      Tables.Add("s_sbc");
    }
    Tables.Add("s_push");
    if (!owner.GenerateSupportInfo) {
      Tables.Add("s_wakeupcalls");
    }

    if (!owner.GenerateSupportInfo) {
      Tables.Add("meetingsession");
    }

    Tables.Add("s_cors_settings");

    if (!owner.GenerateSupportInfo) {
      Tables.Add("s_wmpolling");
    }

    if (!owner.GenerateSupportInfo) {
      Tables.Add("s_voicemail");
    }

    if (!owner.GenerateSupportInfo)
    {
      Tables.Add("s_geolocation");
      Tables.Add("s_trunklocation");
    }

    Tables.Add("s_websitelink");
    Tables.Add("audit_log");  // audit_log is created by dbschema script update while obsolete ts_audit_log still exists on partner's devices.

    // This gives one progress step per listed table: 14 for a full backup and 7 for a support
    // bundle.
    MaxProgressValue = Tables.Count;
    MaxProgressFixed = true;
  }

  protected override global::ExtensionUtils.IDbOperationAsync DbOperation => Owner.DbConfig;
}
