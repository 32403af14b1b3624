/*
 * Converts every snapshot of one type from a tenant into API models and then disposes the
 * snapshots.
 */
using ExtensionUtils.Tenants;
using System;
using System.Linq;
using SOLLAVEX.Configuration;

namespace XAPI.Tenants;

internal static class TenantExtensions
{
    public static XAPIType[] ConvertAll<OMType, XAPIType>(this ITenant tenant, Func<OMType, XAPIType> ToXAPI) where OMType : class, IOMSnapshot, IDisposable
    {
        using IArrayDisposer<OMType> disposer = tenant.GetAll<OMType>().GetDisposer();
        // ToArray runs the lazy Select while the disposer is still open; returning the query
        // itself would convert snapshots that are already disposed.
        return disposer.Select(ToXAPI).ToArray();
    }
}
