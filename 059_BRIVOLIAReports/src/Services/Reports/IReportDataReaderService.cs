namespace _BRIVOLIA.Reports.Services.Reports
{
    /// <summary>
    /// Interface <c>IReportDataReaderService</c> defines data reading methods
    /// which could later be used to generate CSV report.
    /// </summary>
    public interface IReportDataReaderService
    {
        /// <summary>
        /// Fills the memory stream with CSV data.
        /// </summary>
        /// <param name="serializedParams">Reports params.</param>
        /// <param name="referenceDate">Date the reports are built at.</param>
        /// <param name="clientTimeZoneInfo">Local time zone the client is located in.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        Task<(MemoryStream Stream, bool Truncated)> GetCsvStream(
            string? serializedParams, 
            DateTimeOffset referenceDate,
            TimeZoneInfo clientTimeZoneInfo, 
            CancellationToken cancellationToken);
    }
}
