/*
 * License contract for the API: it exposes the current license state and cached response,
 * activates or reactivates the license, links or unlinks a reseller, and replaces the license key.
 * It extends the update restriction contract from the product updater. The enums below report the
 * outcomes of key replacement, of key replacement for MCM groups and of reseller requests, each
 * with Success as value zero.
 */
using ProductUpdater.Services;
using System.Threading.Tasks;
using QuareZa;
using System.Text.Json.Serialization;
using System.Text.Json;

namespace XAPI.Services
{
    public interface ILicenseServiceEx : ILicenseService, IUpdatesRestrictionProvider
    {
        bool IsLicenseExpired { get; }

        string ProductCode { get; }

        string CountryCode { get; }

        bool IsValid { get; }

        ResponseInfo Response { get; }

        Task Activate(LicenseInfoVm vm, System.Threading.CancellationToken cancellationToken);

        Task Reactivate(System.Threading.CancellationToken cancellationToken);

        bool IsRefreshRegistrationAllowed();

        Task LinkReseller(string resellerId, System.Threading.CancellationToken cancellationToken);

        Task UnlinkReseller(System.Threading.CancellationToken cancellationToken);

        ResponseInfo GetCachedLicenseInfo();

        Task<ResellerInfo> GetResellerInfo(string resellerId, System.Threading.CancellationToken cancellationToken);

        (ReplaceLicenseKeyResult, string) ReplaceLicenseKey(string newLicenseKey);

        string GetLicenseKey();

        /// <summary>
        /// Try pattern: the bool tells whether loading succeeded, with the response or an error
        /// message in the out values; licenseKey defaults to null.
        /// </summary>
        bool TryLoadLicenseInfoFromERP(out ResponseInfo response, out string error, string licenseKey = null);
    }
    /// <summary>
    /// Outcome of ReplaceLicenseKey; Success is zero, so a default value reads as success.
    /// </summary>
    public enum ReplaceLicenseKeyResult
    {
        Success,
        OtherError,
        NewLicenseKeyIsNotFound,
        NewLicenseKeyIsEqualToOldLicenseKey,
        NewKeyIsNotEnabled,
        NewKeyMaintenanceIsExpired,
        NewKeyIsExpired,
        NewKeyIsBoundToFqdn,
        NewKeyIsFree,
        ProductTypeIsDeprecated,
        CannotReplaceKeyToNfrKey,
    }

    /// <summary>
    /// Used by IMCMLicenseService.ReplaceMCMLicenseKey. Its members share names with
    /// ReplaceLicenseKeyResult but not numbers, for example NewLicenseKeyIsNotFound is 3 here and 2
    /// there, so never cast one enum to the other.
    /// </summary>
    public enum ReplaceMCMLicenseKeyResult
    {
        Success,
        OtherError,
        NewLicenseKeyIsEqualToOldLicenseKey,
        NewLicenseKeyIsNotFound,
        OldKeyIsNotFound,
        NewKeyCannotBePerpetual,
        NewKeyIsExpired,
        CannotReplaceMcmKeyWithNonMcmKey,
        CannotReplaceCommercialKeyWithFreeKey,
        Ok = Success,
    }

    /// <summary>
    /// Outcome of the reseller link and unlink calls in IMCMLicenseService.
    /// </summary>
    public enum ResellerRequestResult
    {
        Success,
        ResellerOtherError,
        KeyIsNullOrInvalid,
        KeyOrPartnerIdIsNullOrInvalid,
        KeyIsNotFound,
        KeyOrParentIdNotFound,
        KeyCannotBeLinkedToReseller,
        LinkedResellerNotFound,
        ResellerAlreadyLinked,
        CannotUnlinkResellerFromNfrKey,
        Ok = Success,
    }
}
