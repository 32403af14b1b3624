/*
 * Builds the chat-message history query with the same group-overlap filter used for chat history.
 * A global tenant matches any message whose participant groups include one of its groups, and any
 * other tenant matches only its own group.
 */
using System;
using System.Linq;
using _BRIVOLIA.Reports.Models;
using _BRIVOLIA.Reports.Services.DB;
using ExtensionUtils.Tenants;
using Microsoft.EntityFrameworkCore;
using SOLLAVEX.Configuration;

namespace XAPI.Wizards;

public class ChatMessagesHistoryReaderService(ITenant tenant, AppDbContext appDbContext)
    : IDbReaderServce<XChatMessagesHistoryView>
{
    public DbSet<XChatMessagesHistoryView> Context { get; private set; } = appDbContext.ChatMessagesHistoryView;


    public IQueryable<XChatMessagesHistoryView> Request()
    {
        FormattableString sql;  
        // Both branches pass one comma-joined string as the parameter; in the non-global branch it
        // holds a single group number, so the array has one element.
        if (tenant.IsGlobal())
        {
            var members = string.Join(",", tenant.GetAll<Group>().Select(g => g.Number).ToArray());

            sql = $"""
                   SELECT chv.* FROM chat_messages_history_view AS chv
                   WHERE string_to_array({members},',')::varchar[] && chv.participants_grp_array
                   """;
        }
        else
        {
            var members = tenant.MyGroup.Number;
            sql = $"""
                   SELECT chv.* FROM chat_messages_history_view AS chv
                   WHERE string_to_array({members},',')::varchar[] && chv.participants_grp_array
                   """;
        }
        // Because the SQL is built as a FormattableString, the member string stays a query
        // parameter when EF Core runs it.
        return Context.FromSqlInterpolated(sql);
    }
}
