/*
 * Read-only contract for querying the current licence. Properties give the facility id, overall
 * expiry and edition flags. Three lookups are keyed by the ModuleId, LicenseFeature and
 * Functionality enums declared alongside it. Nothing here activates or changes a licence.
 */
namespace QuareZa
{
  public interface ILicenseService
  {
    string FacilityId { get; }
    /// <summary>
    /// Covers the licence as a whole, while each module's own expiration comes from GetModuleInfo.
    /// </summary>
    bool IsLicenseExpired { get; }
    bool IsProfessional { get; }
    bool IsEnterprise { get; }

    /// <summary>
    /// Gets the details of a module, including its expiration.
    /// </summary>
    /// <param name="mod_id">The module for which the information is desired.</param>
    ModuleInfo GetModuleInfo(ModuleId mod_id);

    /// <summary>
    /// Returns the quantity of the licensed feature which has been licensed.
    /// </summary>
    /// <returns>An integer representing the licensed amount of this resource.</returns>
    int GetLicensedFeatureAmount(LicenseFeature licenseFeature);

    /// <summary>
    /// Returns true if the particular functionality specified is licensed.
    /// </summary>
    /// <returns>True if the included license files provide for the feature in question.</returns>
    bool IsFunctionalityEnabled(Functionality feat);
  }
}
