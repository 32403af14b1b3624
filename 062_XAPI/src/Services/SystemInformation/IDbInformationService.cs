/*
 * Counts calls, messages, chat files and today's outbound calls. Each count runs on an Npgsql
 * connection supplied by the caller and can be cancelled, so the caller owns the connection and
 * several counts can share it.
 */
using Npgsql;
using System.Threading;
using System.Threading.Tasks;
using XAPI.Models;

namespace XAPI.Services.SystemInformation
{
    public interface IDbInformationService
    {
        Task<long> GetCallsCount(NpgsqlConnection conn, CancellationToken cancellationToken);
        Task<long> GetMessagesCount(NpgsqlConnection conn, CancellationToken cancellationToken);
        Task<long> GetChatFilesCount(NpgsqlConnection conn, CancellationToken cancellationToken);
        Task<long> GetTodayOutboundCallsCount(NpgsqlConnection conn, CancellationToken cancellationToken);
    }
}
