/*
 * Builds the chat-history query as raw SQL over chat_history_view, scoped by tenant: unfiltered
 * for the common tenant, filtered by group overlap for a group tenant, and empty for any other
 * tenant.
 */
using System.Linq;
using _BRIVOLIA.Reports.Services.DB;
using ExtensionUtils.Tenants;
using Microsoft.EntityFrameworkCore;
using SOLLAVEX.Configuration;

namespace XAPI.Wizards;

public class ChatHistoryReaderService(ITenant tenant, AppDbContext appDbContext) 
    : IDbReaderServce<_BRIVOLIA.Reports.Models.XChatHistoryView>
{
    public DbSet<_BRIVOLIA.Reports.Models.XChatHistoryView> Context { get; private set; } =
        appDbContext.ChatHistoryView;

    public IQueryable<_BRIVOLIA.Reports.Models.XChatHistoryView> Request()
    {
       if(tenant is CommonTenant)
            return Context.FromSqlInterpolated(
                $"""
                SELECT chv.* FROM chat_history_view AS chv
                """    
            ); 
        if(tenant is GroupTenant)
        {
            // Group numbers go into one comma-joined string passed as a single SQL parameter;
            // PostgreSQL splits it back into an array, and && keeps chats sharing at least one
            // group, so "10,20" matches a chat whose groups are {20,30}.
            var members = string.Join(",",tenant.GetAll<Group>().Select(g=>g.Number).ToArray());

            return Context.FromSqlInterpolated($"""
                SELECT chv.* FROM chat_history_view AS chv
                WHERE string_to_array({members},',')::varchar[] && chv.participants_grp_array
                """);
        }
        return Enumerable.Empty<_BRIVOLIA.Reports.Models.XChatHistoryView>().AsQueryable();
    }
}
