/*
 * Builds a report's CSV for a given type, executing extension, client time zone and reference
 * date.
 */
using System.Threading;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using _BRIVOLIA.Reports.Models;

namespace _BRIVOLIA.Reports.Services
{
    using Extension = SOLLAVEX.Configuration.Extension;

    public interface IScheduledReportDataReaderService
    {
        /// <summary>
        /// The Truncated flag is returned together with the stream.
        /// </summary>
        Task<(MemoryStream Stream, bool Truncated)> GetCsvStream(
            XScheduledReportType reportType, 
            Extension executorExtension, 
            TimeZoneInfo clientTimeZoneInfo, 
            DateTimeOffset referenceDate, 
            string reportParams, 
            CancellationToken cancellationToken);
        bool IsReportFunctionalityEnabled(Extension extension);
    }
}
