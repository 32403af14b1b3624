/*
 * Registers the report services with Autofac. Each report data reader is keyed by its
 * XScheduledReportType. A factory delegate resolves a reader for a given tenant and report type.
 * Report row limits come from a phone system parameter. The scheduled report reader service is
 * registered as well, and callers reach individual readers through the factory.
 */
using _BRIVOLIA.Reports.Models;
using _BRIVOLIA.Reports.Services;
using _BRIVOLIA.Reports.Services.Reports;
using Autofac;
using ExtensionUtils.Tenants;
using SOLLAVEX.Configuration;
using ExtensionUtils;
using Module = Autofac.Module;

namespace _BRIVOLIA.Reports.Autofac
{
    /// <summary>
    /// Provides DI for Reports classes.
    /// </summary>
    internal static class ReportsModuleExtensions
    {
        /// <summary>
        /// Registers T both as itself and as an IReportDataReaderService keyed by reportType. Every
        /// resolve creates a new instance.
        /// </summary>
        public static void Report<T>(this ContainerBuilder builder, XScheduledReportType reportType)
            where T : class
        {
            builder.RegisterType<T>().AsSelf().Keyed<IReportDataReaderService>(reportType).InstancePerDependency();
        }
    }

    public class ReportsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // The factory keeps a resolved IComponentContext instead of the registration context,
            // because Autofac does not allow the context passed to a registration delegate to be
            // used after that delegate returns.
            builder.Register(context =>
            {
                var componentContext = context.Resolve<IComponentContext>();
                return (Func<ITenant, XScheduledReportType, IReportDataReaderService>)((tenant, reportType) =>
                {
                    // TypedParameter hands the tenant to the reader's constructor. A report type
                    // with no keyed registration, such as None or InboundRules here, makes
                    // ResolveKeyed throw.
                    return componentContext.ResolveKeyed<IReportDataReaderService>(reportType, TypedParameter.From(tenant));
                });
            });

            // This registration has Autofac's default per-dependency lifetime, so the
            // REPORT_ROW_LIMIT parameter is read again on each resolve. A missing or non-integer
            // value gives a limit of 20000 rows.
            builder.Register(context =>
            {
                return new ReportOptions
                {
                    MaxReportRowsCount = int.TryParse(context.Resolve<IPhoneSystem>().GetParameterValue(Extensions.ReportsExtensions.ReportRowLimitParameterName), out var maxRows)
                        ? maxRows
                        : 20000
                };
            });
            // One registration per report type. The key must match the XScheduledReportType a
            // caller asks for, or that report cannot be resolved.
            builder.Report<ReportCallLogDataReaderService>(XScheduledReportType.CallLogs);
            builder.Report<ReportAbandonedQueueCallsDataReaderService>(XScheduledReportType.QueueAbandonedCalls);
            builder.Report<ReportQueueAnsweredCallsByWaitDataReaderService>(XScheduledReportType.QueueAnsweredCallsByWaitingTime);
            builder.Report<ReportBreachesSlaDataReaderService>(XScheduledReportType.SlaBreaches);
            builder.Report<ReportStatisticsSlaDataReaderService>(XScheduledReportType.SlaStatistics);
            builder.Report<ReportQueuePerformanceOverviewDataReaderService>(XScheduledReportType.QueuePerformanceOverview);
            builder.Report<ReportQueueDetailedStatisticsDataReaderService>(XScheduledReportType.QueueDetailedStatistics);
            builder.Report<ReportQueueTeamGeneralStatisticsDataReaderService>(XScheduledReportType.QueueTeamGeneralStatistics);
            builder.Report<ReportQueueCallbacksDataReaderService>(XScheduledReportType.QueueCallbacks);
            builder.Report<ReportAgentsInQueueStatisticsDataReaderService>(XScheduledReportType.AgentInQueueStatistics);
            builder.Report<ReportQueueFailedCallbacksDataReaderService>(XScheduledReportType.QueueFailedCallbacks);
            builder.Report<ReportAgentLoginHistoryDataReaderService>(XScheduledReportType.AgentLoginHistory);
            builder.Report<ReportRingGroupStatisticsDataReaderService>(XScheduledReportType.RingGroups);
            builder.Report<ReportExtensionsStatisticsByRingGroupsDataReaderService>(XScheduledReportType.ExtensionsStatisticsByRingGroups);
            builder.Report<ReportCallCostByExtensionGroupDataReaderService>(XScheduledReportType.CallCostByExtensionDept);
            builder.Report<ReportExtensionStatisticsByGroupDataReaderService>(XScheduledReportType.ExtensionStatistics);
            builder.Report<ReportQueueChatPerformanceDataReaderService>(XScheduledReportType.QueueChatPerformance);
            builder.Report<ReportQueueAgentsChatStatisticsDataReaderService>(XScheduledReportType.QueueAgentsChat);
            builder.Report<ReportAbandonedChatsStatisticsDataReaderService>(XScheduledReportType.AbandonedChats);
            builder.Report<ReportAuditLogDataReaderService>(XScheduledReportType.AuditLogs);
            builder.Report<ChatHistoryViewDataReaderService>(XScheduledReportType.ChatLogs);
            // Unlike the readers, this service is shared within a lifetime scope.
            builder.RegisterType<ScheduledReportDataReaderService>()
                .As<IScheduledReportDataReaderService>()
                .InstancePerLifetimeScope();
        }
    }
}
