/*
 * Contract for reading and managing the stored audit trail: an enabled switch, a retention backlog
 * counted in months, a password display flag, paged and filtered queries, deletion before a cutoff
 * date, and export to a stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace _BRIVOLIA.AuditLog
{
    public interface IAuditLogService
    {
        bool IsEnabled();
        int GetBacklog();
        void SetEnable(bool enable);
        void SetBacklog(int months);
        bool ShowPasswords();

        /// <summary>
        /// GetAsync leaves every filter optional, while GetRecordsAsync takes the same filters with
        /// no defaults and returns a response object instead of a list.
        /// </summary>
        Task<List<AuditEntry>> GetAsync(int count,
            int from = 0,
            int? filterType = null,
            string filterName = null,
            DateTime? filterFrom = null,
            DateTime? filterTill = null,
            int? action = null,
            string userName = null, string search = null, string userOnly = null, CancellationToken cancellationToken = default);

        Task<AuditRecordsResponse> GetRecordsAsync(int count,
            int from,
            int? filterType,
            string filterName,
            DateTime? filterFrom,
            DateTime? filterTill,
            int? action,
            string userName,
            string search,
            string userOnly, CancellationToken cancellationToken = default);

        Task Delete(DateTime before);
        /// <summary>
        /// Writes to a stream the caller owns, using itemTypeTranslator to turn each numeric item
        /// type into text.
        /// </summary>
        Task ExportAsync(Stream outputStream,
            Func<int, string> itemTypeTranslator,
            CancellationToken cancellationToken,
            int? filterType = null,
            string? filterName = null,
            DateTime? filterFrom = null,
            DateTime? filterTill = null,
            int? action = null,
            string userName = null,
            string? search = null,
            string? userOnly = null);
    }
}
