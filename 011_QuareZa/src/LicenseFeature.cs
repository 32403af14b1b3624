/*
 * Keys for licensed quantities and flags, passed to ILicenseService.GetLicensedFeatureAmount,
 * which answers every key with an int.
 */
namespace QuareZa
{
  public enum LicenseFeature
  {
    licfeat_IsValid = 0,
    licfeat_IsEnabled = 1,
    licfeat_IsDemo = 2,
    licfeat_IsStandard = 3,
    licfeat_IsProfessional = 4,
    licfeat_MaxSimCalls = 5,
    licfeat_MaxG729Channels = 6,
    licfeat_LicenseLevel = 7,
    licfeat_ReviewStatus = 8,
    licfeat_Transcription = 9,
    licfeat_Analytics = 10,
    licfeat_CFD = 11,
    licfeat_SupportPackage = 12,
    licfeat_Trials = 13,
    licfeat_Branding = 14,
    /// <summary>
    /// Highest value, after the contiguous keys 0 to 14.
    /// </summary>
    licfeat_UnknownLast = 15,
  }
}
