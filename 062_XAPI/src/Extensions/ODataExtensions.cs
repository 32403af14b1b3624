/*
 * Turns an OData-filtered query into a list and wraps it in a PageResult. The next link and total
 * count come from the request's OData feature, which this method only reads.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.OData.Abstracts;
using Microsoft.AspNetCore.OData.Extensions;
using Microsoft.AspNetCore.OData.Results;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace XAPI.Extensions;

public static class ODataExtensions
{
    // Logic of ConfigMgmt newCollect but for ODataExtensions.ListAsync.
    public static async Task<PageResult<T>> ToPageResultAsync<T>(this IQueryable<T> query, HttpRequest request,
        CancellationToken cancellationToken)
    {
        var xfeature = request.HttpContext.ODataFeature();
        // The reason this is not directly applied in ODataExtensions.ListAsync is because
        // ODataExtensions exists in the SDK, and applying the fix there would
        // take much longer to deploy than applying it here.

        if (query.GetType() == Enumerable.Empty<T>().AsQueryable().GetType())
        {
            // In-memory queries of the EnumerableQuery type are listed synchronously, because
            // Entity Framework Core's ToListAsync throws for sources that are not
            // async-enumerable.
            var list = query.OfType<T>().ToList();
            return new PageResult<T>(list, request.HttpContext.ODataFeature().NextLink, xfeature.TotalCount);
        }

        // Database queries run asynchronously and can be cancelled through cancellationToken.
        var rows = await query.OfType<T>().ToListAsync(cancellationToken);
        var count = xfeature.TotalCount;

        return new PageResult<T>(rows, request.HttpContext.ODataFeature().NextLink, count);
    }
}
