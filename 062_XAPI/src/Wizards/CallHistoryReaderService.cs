/*
 * Supplies the call-history query for the current tenant: every row for the common tenant, rows
 * whose source or destination is a member DN of the tenant's groups for a group tenant, and no
 * rows for any other tenant.
 */
using System.Linq;
using _BRIVOLIA.Reports.Models;
using _BRIVOLIA.Reports.Services.DB;
using ExtensionUtils.Tenants;
using Microsoft.EntityFrameworkCore;
using SOLLAVEX.Configuration;

namespace XAPI.Wizards;

public class CallHistoryReaderService(ITenant tenant, AppDbContext appDbContext)
    : IDbReaderServce<XCallHistoryView>
{
    public DbSet<XCallHistoryView> Context { get; private set; } =appDbContext.CallHistoryView;

    public IQueryable<XCallHistoryView> Request()
    {
        if(tenant is CommonTenant)
            return Context;
        if (tenant is GroupTenant)
        {
            // Member numbers are collected in memory first so the query filters against a fixed
            // array.
            var members = tenant.GetAll<Group>().SelectMany(g => g.GroupMembers).Select(m => m.DN.Number).ToArray();
            return Context.Where(chv => members.Contains(chv.SrcDn) || members.Contains(chv.DstDn));
        }

        return Enumerable.Empty<XCallHistoryView>().AsQueryable();
    }
}
