/*
 * Fixed 64-bit identifiers for the licence modules that ILicenseService.GetModuleInfo reports on.
 */
namespace QuareZa
{
  /// <summary>
  /// The enum is backed by ulong because values such as MODULE_MAIN exceed long.MaxValue.
  /// </summary>
  public enum ModuleId : ulong
  {
    MODULE_MAIN = 17438325001685375006ul,
    MODULE_SECONDARY = 12689232839647199112ul,
    MODULE_MAINTENANCE = 453852899637610164ul,
    MODULE_SUPPORT = 198269272778929260ul,
    MODULE_GENERIC1 = 1586153690594440616ul,
    MODULE_GENERIC2 = 1586153690594457000ul,
    MODULE_TRANSCRIPTION = 10626018366610428297ul,
    MODULE_ANALYTICS = 12689229309928603528ul,
    MODULE_CFD = 16014848680494862522ul,
    MODULE_SUPPORTPACKAGE = 11190560824008924820ul,
    MODULE_TRIALS = 9248155697839074372ul,
    MODULE_BRANDING = 1586153680813028776ul,
    // Names callers use for the modules above.
    SupportPackage = MODULE_SUPPORTPACKAGE,
    Branding = MODULE_BRANDING,
    SOLLAVEX_SP_BASIC_BRANDING_FIX = MODULE_BRANDING,
    UCMM3128 = MODULE_SUPPORT,
    // Modules that no file here gives an id for: the values are local and only need to differ
    // from the others.
    WebMeeting = 1,
    X_PaidApps = 2,
    X_NewApps = 3,
    ManagementConsolePlatform = 4,
    OperatorPanel_UserProvisioning = 5,
  }
}
