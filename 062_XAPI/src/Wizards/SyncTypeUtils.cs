/*
 * Translates directory sync modes one-to-one between the phone-system SyncType and the API's
 * XIntegrationSyncType, in both directions.
 */
using ExtensionUtils;
using ExtensionUtils.Tenants;
using GenericUtilsNet;
using Microsoft.AspNetCore.OData.Query;
using SOLLAVEX.Configuration;
using XAPI.Models;

namespace XAPI.Wizards;

internal static class SyncTypeUtils
{
    /// <summary>
    /// Any SyncType outside the three listed values throws NotImplementedException rather than
    /// falling back to a default mode.
    /// </summary>
    public static XIntegrationSyncType ToXAPI(this SyncType syncType)
    { 
        return syncType switch
        {
            SyncType.SyncAllUsers => XIntegrationSyncType.SyncAllUsers,
            SyncType.SyncAllUsersExceptSelected => XIntegrationSyncType.SyncAllUsersExceptSelected,
            SyncType.SyncSelected => XIntegrationSyncType.SyncSelected,
            _ => throw new NotImplementedException()
        };
    }

    /// <summary>
    /// Mirror of ToXAPI; an unlisted value, for example an undefined cast integer, throws
    /// NotImplementedException.
    /// </summary>
    public static SyncType ToPhoneSystem(this XIntegrationSyncType syncType)
    {
        return syncType switch
        {
            XIntegrationSyncType.SyncAllUsers => SyncType.SyncAllUsers,
            XIntegrationSyncType.SyncAllUsersExceptSelected => SyncType.SyncAllUsersExceptSelected,
            XIntegrationSyncType.SyncSelected => SyncType.SyncSelected,
            _ => throw new NotImplementedException()
        };
    }
}
