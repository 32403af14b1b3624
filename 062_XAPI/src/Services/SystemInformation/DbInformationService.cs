/*
 * Runs single-value count queries for chat messages, chat files, calls and today's outbound calls
 * on a connection the caller supplies. Each method prepares its command, runs it as a scalar and
 * maps a null result to 0. The connection must already be open, and these methods neither open nor
 * close it.
 */
using System.Data.Common;
using Npgsql;

namespace XAPI.Services.SystemInformation;

public sealed class DbInformationService : IDbInformationService
{
    /// <summary>
    /// The subquery stops at 1000001 rows, so the count never exceeds 1000001. A result of 1000001
    /// means more than one million messages, without scanning the whole table.
    /// </summary>
    private static readonly string MessagesCountSqlCommand =
        "WITH c AS (SELECT 1 FROM public.chat_message LIMIT 1000001) SELECT count(1) FROM c;";

    /// <summary>
    /// Counts distinct stored file names, so messages sharing one file count once, and archived
    /// files are excluded.
    /// </summary>
    private static readonly string ProcessedChatFilesCountSqlCommand =
        "SELECT count(distinct internal_file_name) FROM chat_message where internal_file_name is not null and not file_archived;";

    /// <summary>
    /// Uses the same cap as the message count: 1000001 means more than one million calls.
    /// </summary>
    private static readonly string CallsCountSqlCommand =
        "WITH c AS (SELECT 1 FROM public.cl_calls LIMIT 1000001) SELECT count(1) FROM c;";
    
    private static readonly string TodayOutboundCallsCountSqlCommand =
        "select public.fn_get_outbound_calls_count(:start_dt, :end_dt)";

    public async Task<long> GetMessagesCount(NpgsqlConnection conn, CancellationToken cancellationToken)
    {
        await using var dbCommand = conn.CreateCommand();
        dbCommand.CommandText = MessagesCountSqlCommand;
        await dbCommand.PrepareAsync(cancellationToken);
        // The count comes back as a 64-bit value, hence the cast to long. A null result becomes 0.
        var messagesCount = (long?)await dbCommand.ExecuteScalarAsync(cancellationToken) ?? 0;

        return messagesCount;
    }

    public async Task<long> GetChatFilesCount(NpgsqlConnection conn, CancellationToken cancellationToken)
    {
        await using var dbCommand = conn.CreateCommand();
        dbCommand.CommandText = ProcessedChatFilesCountSqlCommand;
        await dbCommand.PrepareAsync(cancellationToken);
        var chatFilesCount = (long?)await dbCommand.ExecuteScalarAsync(cancellationToken) ?? 0;

        return chatFilesCount;
    }

    public async Task<long> GetCallsCount(NpgsqlConnection conn, CancellationToken cancellationToken)
    {
        await using var dbCommand = conn.CreateCommand();
        dbCommand.CommandText = CallsCountSqlCommand;
        await dbCommand.PrepareAsync(cancellationToken);
        var callsCount = (long?)await dbCommand.ExecuteScalarAsync(cancellationToken) ?? 0;

        return callsCount;
    }
    
    public async Task<long> GetTodayOutboundCallsCount(NpgsqlConnection conn, CancellationToken cancellationToken)
    {
        // The window runs from UTC midnight to now. For example, at 14:30 UTC it covers 00:00 to
        // 14:30 of that UTC day, whatever the server's local time zone.
        var todayUtc = DateTime.Now.ToUniversalTime();
        var startOfTodayUtc = new DateTime(todayUtc.Year, todayUtc.Month, todayUtc.Day, 0, 0, 0, DateTimeKind.Utc);

        await using var dbCommand = conn.CreateCommand();
        dbCommand.CommandText = TodayOutboundCallsCountSqlCommand;
        dbCommand.Parameters.AddWithValue("start_dt", startOfTodayUtc);
        dbCommand.Parameters.AddWithValue("end_dt", todayUtc);
        
        await dbCommand.PrepareAsync(cancellationToken);
        var callsCount = (long?)await dbCommand.ExecuteScalarAsync(cancellationToken) ?? 0;

        return callsCount;
    }
}
