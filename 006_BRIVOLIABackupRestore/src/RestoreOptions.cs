/*
 * Holds one RestoreAction per kind of backup content, so each area is restored independently.
 * Because it is a struct, any field not set stays at RestoreAction's default.
 */
namespace _BRIVOLIA.BackupRestore
{
  public struct RestoreOptions
  {
    public RestoreAction IncludePhoneSystem;
    public RestoreAction IncludeRecordings;
    public RestoreAction IncludeVoiceMails;
    public RestoreAction IncludePrompts;
    public RestoreAction IncludeMyPhoneHistory;
    public RestoreAction IncludeCallHistory;
    public RestoreAction IncludeProvisioningAndFirmware;
    public RestoreAction IncludeLicense;
    public RestoreAction IncludeTemplates;
    public RestoreAction IncludeWmDocuments;
    public RestoreAction IncludeCrmIntegration;
  }
}
