/*
 * Wraps the ERP license client to replace a group's license key and to link or unlink a reseller.
 * Each operation reads the group's SUBSCRIPTION property as the key and checks local preconditions
 * first. It then calls the client and turns ApiException status codes into result enum values, so
 * callers receive a result instead of an exception.
 */
using XAPI.ErpLicenseService;
using SOLLAVEX.Configuration;
using System.Text.Json.Nodes;
using XAPI.Wizards;

namespace XAPI.Services;

public class MCMLicenseService : IMCMLicenseService
{
    IErpLicenseClient erpLicenseClient;

    public MCMLicenseService(IErpLicenseClient erpLicenseClient)
    {
        this.erpLicenseClient = erpLicenseClient;
    }

    public async Task<ReplaceMCMLicenseKeyResult> ReplaceMCMLicenseKey(Group group, string licenseKey)
    {
        var oldLicenseKey = group.GetPropertyValue("SUBSCRIPTION");

        // This runs before the null check, so a null old key with a null new key returns
        // NewLicenseKeyIsEqualToOldLicenseKey rather than OldKeyIsNotFound. Case is ignored, e.g.
        // "ab-12" and "AB-12" count as the same key.
        if (string.Equals(oldLicenseKey, licenseKey, StringComparison.OrdinalIgnoreCase))
        {
            return ReplaceMCMLicenseKeyResult.NewLicenseKeyIsEqualToOldLicenseKey;
        }

        if (oldLicenseKey == null)
        {
            return ReplaceMCMLicenseKeyResult.OldKeyIsNotFound;
        }

        try
        {
            await erpLicenseClient.ReplaceKeyAsync(new KeyReplaceRequest()
            {
                NewLicenseKey = licenseKey,
                OldLicenseKey = oldLicenseKey
            });
            // Success does not write the new key onto the group here.
            return ReplaceMCMLicenseKeyResult.Success;
        }
        catch (ApiException ex)
        {
            // A 404 from the service means the new key is unknown.
            if (ex.StatusCode == 404)
            {
                return ReplaceMCMLicenseKeyResult.NewLicenseKeyIsNotFound;
            }

            if (ex.StatusCode == 400)
            {
                // A 400 response body is parsed as JSON, and its ErrorCode member picks the
                // result; codes not listed below map to OtherError.
                var errorCode = JsonNode.Parse(ex.Response)!.AsObject()["ErrorCode"].ToString();

                return errorCode switch
                {
                    "NewKeyCannotBePerpetual" => ReplaceMCMLicenseKeyResult.NewKeyCannotBePerpetual,
                    "NewKeyIsExpired" => ReplaceMCMLicenseKeyResult.NewKeyIsExpired,
                    "CannotReplaceMcmKeyWithNonMcmKey" => ReplaceMCMLicenseKeyResult.CannotReplaceMcmKeyWithNonMcmKey,
                    "CannotReplaceCommercialKeyWithFreeKey" => ReplaceMCMLicenseKeyResult.CannotReplaceCommercialKeyWithFreeKey,
                    _ => ReplaceMCMLicenseKeyResult.OtherError
                };
            }

            // Status codes other than 400 and 404 all give OtherError.
            return ReplaceMCMLicenseKeyResult.OtherError;
        }
    }

    public async Task<ResellerInfo?> ResellerInfo(int resellerId)
    {
        try
        {
            var response = await erpLicenseClient.ResellerInfoAsync(resellerId);
            return new ResellerInfo()
            {
                Id = response.PartnerId,
                Name = response.Name
            };
        }
        catch (ApiException)
        {
            // Any ApiException yields null, so callers cannot tell a missing reseller from a
            // service failure.
            return null;
        }
    }

    public async Task<ResellerRequestResult> UnlinkReseller(Group group)
    {
        var licenseKey = group.GetPropertyValue("SUBSCRIPTION");
        // Only a null reseller ID counts as unlinked here; an empty string still goes on to the
        // service call.
        if (group.GetPropertyValue("STARTUP_RESELLER_ID") == null)
        {
            return ResellerRequestResult.LinkedResellerNotFound;
        }

        try
        {
            await erpLicenseClient.UnlinkResellerAsync(new UnlinkResellerRequest()
            {
                LicenseKey = licenseKey
            });
            return ResellerRequestResult.Success;
        }
        catch (ApiException ex)
        {
            if (ex.StatusCode == 400)
            {
                return ResellerRequestResult.KeyIsNullOrInvalid;
            }
            if (ex.StatusCode == 404)
            {
                return ResellerRequestResult.KeyIsNotFound;
            }

            return ResellerRequestResult.ResellerOtherError;
        }
    }

    public async Task<ResellerRequestResult> LinkReseller(Group group, string newResellerId)
    {
        var licenseKey = group.GetPropertyValue("SUBSCRIPTION");
        // A null or empty STARTUP_RESELLER_ID counts as unlinked; any other value blocks linking.
        if (!String.IsNullOrEmpty(group.GetPropertyValue("STARTUP_RESELLER_ID")))
        {
            return ResellerRequestResult.ResellerAlreadyLinked;
        }

        try
        {
            await erpLicenseClient.LinkResellerAsync(new LinkResellerRequest()
            {
                LicenseKey = licenseKey,
                PartnerId = newResellerId
            });
            // Success does not update STARTUP_RESELLER_ID on the group here.
            return ResellerRequestResult.Success;
        }
        catch (ApiException ex)
        {
            // 400, 403 and 404 each have their own result, and every other status becomes
            // ResellerOtherError.
            switch (ex.StatusCode)
            {
                case 400:
                    return ResellerRequestResult.KeyOrPartnerIdIsNullOrInvalid;
                case 403:
                    return ResellerRequestResult.KeyCannotBeLinkedToReseller;
                case 404:
                    return ResellerRequestResult.KeyOrParentIdNotFound;
                default:
                    return ResellerRequestResult.ResellerOtherError;
            }
        }
    }
}
