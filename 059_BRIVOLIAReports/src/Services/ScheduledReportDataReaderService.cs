/*
 * Builds a scheduled report's CSV as its owner would see it: the reader of the report type is
 * made for the tenant of the executing extension (the extension's own reach, as the web client's
 * tenant is made for a signed-in user), with the owner's time zone and the schedule's reference
 * date. Reports are open to extensions whose role is above plain users.
 */
using _BRIVOLIA.Reports.Models;
using _BRIVOLIA.Reports.Services.Reports;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.Reports.Services
{
    using Extension = SOLLAVEX.Configuration.Extension;

    public class ScheduledReportDataReaderService(
        IPhoneSystem phoneSystem,
        IUserGroupRolesService userGroupRolesService,
        Func<ITenant, XScheduledReportType, IReportDataReaderService> readerFactory) : IScheduledReportDataReaderService
    {
        public async Task<(MemoryStream Stream, bool Truncated)> GetCsvStream(XScheduledReportType reportType, Extension executorExtension,
            TimeZoneInfo clientTimeZoneInfo, DateTimeOffset referenceDate, string reportParams, CancellationToken cancellationToken)
        {
            using var tenant = new GroupTenant(phoneSystem, userGroupRolesService, executorExtension);
            var reader = readerFactory(tenant, reportType);
            return await reader.GetCsvStream(reportParams, referenceDate, clientTimeZoneInfo, cancellationToken);
        }

        public bool IsReportFunctionalityEnabled(Extension extension) =>
            extension != null && userGroupRolesService.GetExtensionRole(extension).owner > GroupHelper.UsersIndex;
    }
}
