/*
 * Registers the reporting types, entity sets and bound functions on an ODataConventionModelBuilder
 * so they appear in the OData model and its metadata. AddReports is the only public entry, and it
 * calls each private method once. Most methods rename a report CLR type, register an entity set
 * with $expand, $count and a row cap, and bind Get and Download functions with named parameters to
 * that type's collection. Most functions return into a separate set whose name has a Report
 * prefix, and ReturnsCollectionFromEntitySet adds that set when it is missing. The time-chart
 * reports share one XTimeReportData configuration, which AddReports creates first and then passes
 * to four methods.
 */
namespace XAPI;
using _BRIVOLIA.Reports;
using _BRIVOLIA.Reports.Models;
using Microsoft.OData.ModelBuilder;
using XAPI.Models;

/// <summary>
/// Adds reports methods in openAPI
/// </summary>
public static class XAPIReportsBuilder
{
    /// <summary>
    /// Registers the call history view with its own set and a parameterless DownloadCallHistory
    /// function. The function returns into the same CallHistoryView set the type is registered
    /// under, so unlike most reports below no second set of this type is created.
    /// </summary>
    private static void AddReportCallHistoryView(this ODataConventionModelBuilder builder)
    {
        // EntityType adds the type to the builder, or returns the existing configuration if the
        // type is already there. The Name assigned next replaces the CLR name in the EDM schema,
        // so clients see CallHistoryView rather than XCallHistoryView.
        EntityTypeConfiguration<XCallHistoryView> entity = builder.EntityType<XCallHistoryView>();
        entity.Name = "CallHistoryView";
        // Expand, Count and Page act on the entity type's query settings, not on this one set, so
        // they also cover any other set of this type. Page(10_000, 10_000) sets both the largest
        // allowed $top and the page size. When query options are validated against the model, a
        // $top of 25,000 is refused and a query without $top is returned in pages of 10,000.
        builder.EntitySet<XCallHistoryView>("CallHistoryView").EntityType.Expand().Count().Page(10_000, 10_000);
        // Collection.Function binds the function to the collection of this type, so it is invoked
        // on the set path rather than on a single entity. Unlike the chat downloads, it declares
        // no clientTimeZone parameter.
        entity.Collection.Function("DownloadCallHistory").ReturnsCollectionFromEntitySet<XCallHistoryView>("CallHistoryView").NonNullable();
    }

    /// <summary>
    /// Follows the call history pattern for chat history, except that the download takes a
    /// clientTimeZone string.
    /// </summary>
    private static void AddReportChatHistoryView(this ODataConventionModelBuilder builder)
    {
        EntityTypeConfiguration<XChatHistoryView> entity = builder.EntityType<XChatHistoryView>();
        entity.Name = "ChatHistoryView";
        // The type name and the set name are both ChatHistoryView, and the download below names
        // this same set. The model therefore keeps a single set of this type.
        builder.EntitySet<XChatHistoryView>("ChatHistoryView").EntityType.Expand().Count().Page(10_000, 10_000);
        // The Parameter call is chained straight onto the function, so clientTimeZone is its only
        // parameter. In the model, string parameters are nullable, while the int, bool and
        // DateTimeOffset parameters used elsewhere are not.
        entity.Collection.Function("DownloadChatHistory").ReturnsCollectionFromEntitySet<XChatHistoryView>("ChatHistoryView").NonNullable().Parameter<string>("clientTimeZone");
    }

    /// <summary>
    /// Mirrors the chat history registration for the per-message view. The download again takes
    /// only clientTimeZone.
    /// </summary>
    private static void AddReportChatMessagesHistoryView(this ODataConventionModelBuilder builder)
    {
        EntityTypeConfiguration<XChatMessagesHistoryView> entity = builder.EntityType<XChatMessagesHistoryView>();
        entity.Name = "ChatMessagesHistoryView";
        builder.EntitySet<XChatMessagesHistoryView>("ChatMessagesHistoryView").EntityType.Expand().Count().Page(10_000, 10_000);
        entity.Collection.Function("DownloadChatMessagesHistory").ReturnsCollectionFromEntitySet<XChatMessagesHistoryView>("ChatMessagesHistoryView").NonNullable().Parameter<string>("clientTimeZone");
    }

    /// <summary>
    /// Registers ring group statistics with a Get function and a Download function that share the
    /// same three parameters. Neither function takes clientTimeZone.
    /// </summary>
    private static void AddReportRingGroupStatistics(this ODataConventionModelBuilder builder)
    {
        EntityTypeConfiguration<XRingGroupStatistics> entity = builder.EntityType<XRingGroupStatistics>();
        entity.Name = "RingGroupStatistics";
        builder.EntitySet<XRingGroupStatistics>("RingGroupStatistics").EntityType.Expand().Count().Page(10_000, 10_000);

        // ReportRingGroupStatistics differs from the RingGroupStatistics set registered above.
        // ReturnsCollectionFromEntitySet adds a set under that name when none exists, so the model
        // ends up with two sets of this one type. The download names the same set, so that second
        // set is added only once.
        FunctionConfiguration getfunction = entity.Collection.Function("GetRingGroupStatisticsData").ReturnsCollectionFromEntitySet<XRingGroupStatistics>("ReportRingGroupStatistics").NonNullable();
        // Both period bounds are DateTimeOffset values, so each one carries an offset. Two calls
        // that send the same instant from different zones therefore ask for the same period.
        getfunction.Parameter<DateTimeOffset>("periodFrom");
        getfunction.Parameter<DateTimeOffset>("periodTo");
        // ringGroupDns is a single string rather than a collection, so the model does not check
        // how several ring groups are packed into it.
        getfunction.Parameter<string>("ringGroupDns");

        // Each FunctionConfiguration keeps its own parameter list. A parameter added to the Get
        // function above does not appear here unless it is added on this function too.
        FunctionConfiguration downloadfunction = entity.Collection.Function("DownloadRingGroupStatistics").ReturnsCollectionFromEntitySet<XRingGroupStatistics>("ReportRingGroupStatistics").NonNullable();
        downloadfunction.Parameter<DateTimeOffset>("periodFrom");
        downloadfunction.Parameter<DateTimeOffset>("periodTo");
        downloadfunction.Parameter<string>("ringGroupDns");
    }

    /// <summary>
    /// Has the same shape as the ring group statistics: identical period and ringGroupDns
    /// parameters, with both functions returning into a ReportExtensionsStatisticsByRingGroups set
    /// of this type.
    /// </summary>
    private static void AddReportExtensionsStatisticsByRingGroups(this ODataConventionModelBuilder builder)
    {
        EntityTypeConfiguration<XExtensionsStatisticsByRingGroups> entity = builder.EntityType<XExtensionsStatisticsByRingGroups>();
        entity.Name = "ExtensionsStatisticsByRingGroups";
        builder.EntitySet<XExtensionsStatisticsByRingGroups>("ExtensionsStatisticsByRingGroups").EntityType.Expand().Count().Page(10_000, 10_000);

        FunctionConfiguration getfunction = entity.Collection.Function("GetExtensionsStatisticsByRingGroupsData").ReturnsCollectionFromEntitySet<XExtensionsStatisticsByRingGroups>("ReportExtensionsStatisticsByRingGroups").NonNullable();
        getfunction.Parameter<DateTimeOffset>("periodFrom");
        getfunction.Parameter<DateTimeOffset>("periodTo");
        getfunction.Parameter<string>("ringGroupDns");

        FunctionConfiguration downloadfunction = entity.Collection.Function("DownloadExtensionsStatisticsByRingGroups").ReturnsCollectionFromEntitySet<XExtensionsStatisticsByRingGroups>("ReportExtensionsStatisticsByRingGroups").NonNullable();
        downloadfunction.Parameter<DateTimeOffset>("periodFrom");
        downloadfunction.Parameter<DateTimeOffset>("periodTo");
        downloadfunction.Parameter<string>("ringGroupDns");
    }

    /// <summary>
    /// Registers the call log with the widest filter set in this file. Get and Download share
    /// eleven parameters, and the download adds clientTimeZone as a twelfth. A third function,
    /// GetCallQualityReport, returns a single result instead of a collection.
    /// </summary>
    private static void AddReportCallLogData(this ODataConventionModelBuilder builder)
    {
        EntityTypeConfiguration<XCallLogData> entity = builder.EntityType<XCallLogData>();
        entity.Name = "CallLogData";
        builder.EntitySet<XCallLogData>("CallLogData").EntityType.Expand().Count().Page(10_000, 10_000);

        // The function returns into ReportCallLogData, which is a second set beside the
        // CallLogData set registered on the line above.
        FunctionConfiguration function = entity.Collection.Function("GetCallLogData").ReturnsCollectionFromEntitySet<XCallLogData>("ReportCallLogData").NonNullable();

        function.Parameter<DateTimeOffset>("periodFrom");
        function.Parameter<DateTimeOffset>("periodTo");
        // sourceType, destinationType, callsType and callTimeFilterType are plain ints, so the
        // model accepts any Int32 value. The allowed codes are not declared here.
        function.Parameter<int>("sourceType");
        function.Parameter<string>("sourceFilter");
        function.Parameter<int>("destinationType");
        function.Parameter<string>("destinationFilter");
        function.Parameter<int>("callsType");
        function.Parameter<int>("callTimeFilterType");
        // callTimeFilterFrom and callTimeFilterTo are strings, not durations or times, so the
        // model does not check their format.
        function.Parameter<string>("callTimeFilterFrom");
        function.Parameter<string>("callTimeFilterTo");
        // hidePcalls is a bool and is therefore non-nullable in the model, unlike the string
        // filters around it.
        function.Parameter<bool>("hidePcalls");

        // OData binds function parameters by name. The order here only shapes the metadata, but
        // callers must use these exact names, including their casing, so renaming one changes the
        // public signature.
        FunctionConfiguration downloadfunction = entity.Collection.Function("DownloadCallLog").ReturnsCollectionFromEntitySet<XCallLogData>("ReportCallLogData").NonNullable();

        downloadfunction.Parameter<DateTimeOffset>("periodFrom");
        downloadfunction.Parameter<DateTimeOffset>("periodTo");
        downloadfunction.Parameter<int>("sourceType");
        downloadfunction.Parameter<string>("sourceFilter");
        downloadfunction.Parameter<int>("destinationType");
        downloadfunction.Parameter<string>("destinationFilter");
        downloadfunction.Parameter<int>("callsType");
        downloadfunction.Parameter<int>("callTimeFilterType");
        downloadfunction.Parameter<string>("callTimeFilterFrom");
        downloadfunction.Parameter<string>("callTimeFilterTo");
        downloadfunction.Parameter<bool>("hidePcalls");
        // Only the download carries clientTimeZone; the Get function above declares none.
        downloadfunction.Parameter<string>("clientTimeZone");

        // Returns declares a single XAPI.Models.XQualityReport result with no entity set named,
        // unlike every other function in this file. The namespace-qualified type name selects the
        // XAPI.Models type.
        FunctionConfiguration getCallQualityFunction = entity.Collection.Function("GetCallQualityReport").Returns<XAPI.Models.XQualityReport>();
        // call_id is the only snake_case parameter name in the file. Because parameters bind as
        // written, callers must send call_id in exactly that form.
        getCallQualityFunction.Parameter<int>("call_id").NonNullable();
        getCallQualityFunction.Parameter<string>("srcNumber").NonNullable();
        getCallQualityFunction.Parameter<string>("dstNumber").NonNullable();
        // The two caller-id parameters are the only ones on this function without a NonNullable
        // call.
        getCallQualityFunction.Parameter<string>("srcCallerId");
        getCallQualityFunction.Parameter<string>("dstCallerId");
    }

    /// <summary>
    /// Registers per-extension statistics filtered by period, extensionFilter and callArea. Neither
    /// function takes clientTimeZone.
    /// </summary>
    private static void AddReportExtensionStatisticsData(this ODataConventionModelBuilder builder)
    {
        EntityTypeConfiguration<XExtensionStatistics> entity = builder.EntityType<XExtensionStatistics>();
        entity.Name = "ExtensionStatistics";
        builder.EntitySet<XExtensionStatistics>("ExtensionStatistics").EntityType.Expand().Count().Page(10_000, 10_000);

        FunctionConfiguration getfunction = entity.Collection.Function("GetExtensionStatisticsData").ReturnsCollectionFromEntitySet<XExtensionStatistics>("ReportExtensionStatistics").NonNullable();
        getfunction.Parameter<DateTimeOffset>("periodFrom");
        getfunction.Parameter<DateTimeOffset>("periodTo");
        getfunction.Parameter<string>("extensionFilter");
        // callArea is an int, and its codes are not declared in the model.
        getfunction.Parameter<int>("callArea");

        FunctionConfiguration downloadfunction = entity.Collection.Function("DownloadExtensionStatistics").ReturnsCollectionFromEntitySet<XExtensionStatistics>("ReportExtensionStatistics").NonNullable();
        downloadfunction.Parameter<DateTimeOffset>("periodFrom");
        downloadfunction.Parameter<DateTimeOffset>("periodTo");
        downloadfunction.Parameter<string>("extensionFilter");
        downloadfunction.Parameter<int>("callArea");
    }

    /// <summary>
    /// Here the EDM type name, the set name and the functions' target set are all
    /// ReportExtensionStatisticsByGroup. Both functions therefore return into the set registered
    /// two lines down, and no second set is created.
    /// </summary>
    private static void AddReportExtensionStatisticsByGroupData(this ODataConventionModelBuilder builder)
    {
        EntityTypeConfiguration<XExtensionStatisticsByGroup> entity = builder.EntityType<XExtensionStatisticsByGroup>();
        entity.Name = "ReportExtensionStatisticsByGroup";
        builder.EntitySet<XExtensionStatisticsByGroup>("ReportExtensionStatisticsByGroup").EntityType.Expand().Count().Page(10_000, 10_000);

        FunctionConfiguration getfunction = entity.Collection.Function("GetExtensionStatisticsByGroupData").ReturnsCollectionFromEntitySet<XExtensionStatisticsByGroup>("ReportExtensionStatisticsByGroup").NonNullable();
        // groupNumber comes first here, while most reports declare the period first. Parameters
        // bind by name, so the order does not change how calls are matched.
        getfunction.Parameter<string>("groupNumber");
        getfunction.Parameter<DateTimeOffset>("periodFrom");
        getfunction.Parameter<DateTimeOffset>("periodTo");
        getfunction.Parameter<int>("callArea");

        FunctionConfiguration downloadfunction = entity.Collection.Function("DownloadExtensionStatisticsByGroup").ReturnsCollectionFromEntitySet<XExtensionStatisticsByGroup>("ReportExtensionStatisticsByGroup").NonNullable();
        downloadfunction.Parameter<string>("groupNumber");
        downloadfunction.Parameter<DateTimeOffset>("periodFrom");
        downloadfunction.Parameter<DateTimeOffset>("periodTo");
        downloadfunction.Parameter<int>("callArea");
    }

    /// <summary>
    /// Registers call cost per extension group, filtered by period, a free-form groupFilter string
    /// and an int callClass code.
    /// </summary>
    private static void AddReportCallCostByExtensionGroupData(this ODataConventionModelBuilder builder)
    {
        EntityTypeConfiguration<XCallCostByExtensionGroup> entity = builder.EntityType<XCallCostByExtensionGroup>();
        entity.Name = "CallCostByExtensionGroup";
        builder.EntitySet<XCallCostByExtensionGroup>("CallCostByExtensionGroup").EntityType.Expand().Count().Page(10_000, 10_000);

        FunctionConfiguration getfunction = entity.Collection.Function("GetCallCostByExtensionGroupData").ReturnsCollectionFromEntitySet<XCallCostByExtensionGroup>("ReportCallCostByExtensionGroup").NonNullable();
        getfunction.Parameter<DateTimeOffset>("periodFrom");
        getfunction.Parameter<DateTimeOffset>("periodTo");
        getfunction.Parameter<string>("groupFilter");
        getfunction.Parameter<int>("callClass");

        FunctionConfiguration downloadfunction = entity.Collection.Function("DownloadCallCostByExtensionGroup").ReturnsCollectionFromEntitySet<XCallCostByExtensionGroup>("ReportCallCostByExtensionGroup").NonNullable();
        downloadfunction.Parameter<DateTimeOffset>("periodFrom");
        downloadfunction.Parameter<DateTimeOffset>("periodTo");
        downloadfunction.Parameter<string>("groupFilter");
        downloadfunction.Parameter<int>("callClass");
        // Only the download adds clientTimeZone, after callClass.
        downloadfunction.Parameter<string>("clientTimeZone");
    }

    /// <summary>
    /// Queue reports use two naming styles. This report, the totals and the abandoned calls report
    /// use periodFrom, periodTo and queueDns. The team, detailed, answered-by-wait, callback,
    /// agent, SLA and chat queue reports use startDt, endDt and queueDnStr. These names are part of
    /// the public function signatures, so aligning them would change what callers must send.
    /// </summary>
    private static void AddReportQueuePerformanceOverviewData(this ODataConventionModelBuilder builder)
    {
        EntityTypeConfiguration<XQueuePerformanceOverview> entity = builder.EntityType<XQueuePerformanceOverview>();
        entity.Name = "QueuePerformanceOverview";
        builder.EntitySet<XQueuePerformanceOverview>("QueuePerformanceOverview").EntityType.Expand().Count().Page(10_000, 10_000);

        FunctionConfiguration getfunction = entity.Collection.Function("GetQueuePerformanceOverviewData").ReturnsCollectionFromEntitySet<XQueuePerformanceOverview>("ReportQueuePerformanceOverview").NonNullable();
        getfunction.Parameter<DateTimeOffset>("periodFrom");
        getfunction.Parameter<DateTimeOffset>("periodTo");
        getfunction.Parameter<string>("queueDns");
        // waitInterval is a string, so the model does not check its format.
        getfunction.Parameter<string>("waitInterval");

        FunctionConfiguration downloadfunction = entity.Collection.Function("DownloadQueuePerformanceOverview").ReturnsCollectionFromEntitySet<XQueuePerformanceOverview>("ReportQueuePerformanceOverview").NonNullable();
        downloadfunction.Parameter<DateTimeOffset>("periodFrom");
        downloadfunction.Parameter<DateTimeOffset>("periodTo");
        downloadfunction.Parameter<string>("queueDns");
        downloadfunction.Parameter<string>("waitInterval");
    }

    /// <summary>
    /// Takes the same parameters as the overview but returns into ReportQueuePerformanceTotals. The
    /// overview and the totals are separate types, so each carries its own 10,000-row cap.
    /// </summary>
    private static void AddReportQueuePerformanceTotalsData(this ODataConventionModelBuilder builder)
    {
        EntityTypeConfiguration<XQueuePerformanceTotals> entity = builder.EntityType<XQueuePerformanceTotals>();
        entity.Name = "QueuePerformanceTotals";
        builder.EntitySet<XQueuePerformanceTotals>("QueuePerformanceTotals").EntityType.Expand().Count().Page(10_000, 10_000);

        FunctionConfiguration getfunction = entity.Collection.Function("GetQueuePerformanceTotalsData").ReturnsCollectionFromEntitySet<XQueuePerformanceTotals>("ReportQueuePerformanceTotals").NonNullable();
        getfunction.Parameter<DateTimeOffset>("periodFrom");
        getfunction.Parameter<DateTimeOffset>("periodTo");
        getfunction.Parameter<string>("queueDns");
        getfunction.Parameter<string>("waitInterval");

        FunctionConfiguration downloadfunction = entity.Collection.Function("DownloadQueuePerformanceTotals").ReturnsCollectionFromEntitySet<XQueuePerformanceTotals>("ReportQueuePerformanceTotals").NonNullable();
        downloadfunction.Parameter<DateTimeOffset>("periodFrom");
        downloadfunction.Parameter<DateTimeOffset>("periodTo");
        downloadfunction.Parameter<string>("queueDns");
        downloadfunction.Parameter<string>("waitInterval");
    }

    /// <summary>
    /// The first report in the queueDnStr, startDt, endDt naming style. Get and Download have
    /// identical signatures, and neither takes clientTimeZone.
    /// </summary>
    private static void AddReportTeamQueueGeneralStatisticsData(this ODataConventionModelBuilder builder)
    {
        EntityTypeConfiguration<XTeamQueueGeneralStatistics> entity = builder.EntityType<XTeamQueueGeneralStatistics>();
        entity.Name = "TeamQueueGeneralStatistics";
        builder.EntitySet<XTeamQueueGeneralStatistics>("TeamQueueGeneralStatistics").EntityType.Expand().Count().Page(10_000, 10_000);

        FunctionConfiguration getfunction = entity.Collection.Function("GetTeamQueueGeneralStatisticsData").ReturnsCollectionFromEntitySet<XTeamQueueGeneralStatistics>("ReportTeamQueueGeneralStatistics").NonNullable();
        getfunction.Parameter<string>("queueDnStr");
        getfunction.Parameter<DateTimeOffset>("startDt");
        getfunction.Parameter<DateTimeOffset>("endDt");
        getfunction.Parameter<string>("waitInterval");

        FunctionConfiguration downloadfunction = entity.Collection.Function("DownloadTeamQueueGeneralStatistics").ReturnsCollectionFromEntitySet<XTeamQueueGeneralStatistics>("ReportTeamQueueGeneralStatistics").NonNullable();
        downloadfunction.Parameter<string>("queueDnStr");
        downloadfunction.Parameter<DateTimeOffset>("startDt");
        downloadfunction.Parameter<DateTimeOffset>("endDt");
        downloadfunction.Parameter<string>("waitInterval");
    }

    /// <summary>
    /// Has the same parameter list as the team queue general statistics, but a separate type whose
    /// functions return into ReportDetailedQueueStatistics.
    /// </summary>
    private static void AddReportDetailedQueueStatisticsData(this ODataConventionModelBuilder builder)
    {
        EntityTypeConfiguration<XDetailedQueueStatistics> entity = builder.EntityType<XDetailedQueueStatistics>();
        entity.Name = "DetailedQueueStatistics";
        builder.EntitySet<XDetailedQueueStatistics>("DetailedQueueStatistics").EntityType.Expand().Count().Page(10_000, 10_000);

        FunctionConfiguration getfunction = entity.Collection.Function("GetDetailedQueueStatisticsData").ReturnsCollectionFromEntitySet<XDetailedQueueStatistics>("ReportDetailedQueueStatistics").NonNullable();
        getfunction.Parameter<string>("queueDnStr");
        getfunction.Parameter<DateTimeOffset>("startDt");
        getfunction.Parameter<DateTimeOffset>("endDt");
        getfunction.Parameter<string>("waitInterval");

        FunctionConfiguration downloadfunction = entity.Collection.Function("DownloadDetailedQueueStatistics").ReturnsCollectionFromEntitySet<XDetailedQueueStatistics>("ReportDetailedQueueStatistics").NonNullable();
        downloadfunction.Parameter<string>("queueDnStr");
        downloadfunction.Parameter<DateTimeOffset>("startDt");
        downloadfunction.Parameter<DateTimeOffset>("endDt");
        downloadfunction.Parameter<string>("waitInterval");
    }

    /// <summary>
    /// Uses the periodFrom, periodTo and queueDns naming. Only the download adds clientTimeZone,
    /// after waitInterval.
    /// </summary>
    private static void AddReportAbandonedQueueCallsData(this ODataConventionModelBuilder builder)
    {
        EntityTypeConfiguration<XAbandonedQueueCalls> entity = builder.EntityType<XAbandonedQueueCalls>();
        entity.Name = "AbandonedQueueCalls";
        builder.EntitySet<XAbandonedQueueCalls>("AbandonedQueueCalls").EntityType.Expand().Count().Page(10_000, 10_000);

        FunctionConfiguration getfunction = entity.Collection.Function("GetAbandonedQueueCallsData").ReturnsCollectionFromEntitySet<XAbandonedQueueCalls>("ReportAbandonedQueueCalls").NonNullable();
        getfunction.Parameter<DateTimeOffset>("periodFrom");
        getfunction.Parameter<DateTimeOffset>("periodTo");
        getfunction.Parameter<string>("queueDns");
        getfunction.Parameter<string>("waitInterval");

        FunctionConfiguration downloadfunction = entity.Collection.Function("DownloadAbandonedQueueCalls").ReturnsCollectionFromEntitySet<XAbandonedQueueCalls>("ReportAbandonedQueueCalls").NonNullable();
        downloadfunction.Parameter<DateTimeOffset>("periodFrom");
        downloadfunction.Parameter<DateTimeOffset>("periodTo");
        downloadfunction.Parameter<string>("queueDns");
        downloadfunction.Parameter<string>("waitInterval");
        downloadfunction.Parameter<string>("clientTimeZone");
    }

    /// <summary>
    /// Takes answerInterval where the other queue reports take waitInterval. Only the download adds
    /// clientTimeZone.
    /// </summary>
    private static void AddReportQueueAnsweredCallsByWaitTimeData(this ODataConventionModelBuilder builder)
    {
        EntityTypeConfiguration<XQueueAnsweredCallsByWaitTime> entity = builder.EntityType<XQueueAnsweredCallsByWaitTime>();
        entity.Name = "QueueAnsweredCallsByWaitTime";
        builder.EntitySet<XQueueAnsweredCallsByWaitTime>("QueueAnsweredCallsByWaitTime").EntityType.Expand().Count().Page(10_000, 10_000);

        FunctionConfiguration getfunction = entity.Collection.Function("GetQueueAnsweredCallsByWaitTimeData").ReturnsCollectionFromEntitySet<XQueueAnsweredCallsByWaitTime>("ReportQueueAnsweredCallsByWaitTime").NonNullable();
        getfunction.Parameter<string>("queueDnStr");
        getfunction.Parameter<DateTimeOffset>("startDt");
        getfunction.Parameter<DateTimeOffset>("endDt");
        getfunction.Parameter<string>("answerInterval");

        FunctionConfiguration downloadfunction = entity.Collection.Function("DownloadQueueAnsweredCallsByWaitTime").ReturnsCollectionFromEntitySet<XQueueAnsweredCallsByWaitTime>("ReportQueueAnsweredCallsByWaitTime").NonNullable();
        downloadfunction.Parameter<string>("queueDnStr");
        downloadfunction.Parameter<DateTimeOffset>("startDt");
        downloadfunction.Parameter<DateTimeOffset>("endDt");
        downloadfunction.Parameter<string>("answerInterval");
        downloadfunction.Parameter<string>("clientTimeZone");
    }

    /// <summary>
    /// Takes only the queue string and the period, with no interval parameter, and neither function
    /// declares clientTimeZone.
    /// </summary>
    private static void AddReportQueueCallbacksData(this ODataConventionModelBuilder builder)
    {
        EntityTypeConfiguration<XQueueCallbacks> entity = builder.EntityType<XQueueCallbacks>();
        entity.Name = "QueueCallbacks";
        builder.EntitySet<XQueueCallbacks>("QueueCallbacks").EntityType.Expand().Count().Page(10_000, 10_000);

        FunctionConfiguration getfunction = entity.Collection.Function("GetQueueCallbacksData").ReturnsCollectionFromEntitySet<XQueueCallbacks>("ReportQueueCallbacks").NonNullable();
        getfunction.Parameter<string>("queueDnStr");
        getfunction.Parameter<DateTimeOffset>("startDt");
        getfunction.Parameter<DateTimeOffset>("endDt");

        FunctionConfiguration downloadfunction = entity.Collection.Function("DownloadQueueCallbacks").ReturnsCollectionFromEntitySet<XQueueCallbacks>("ReportQueueCallbacks").NonNullable();
        downloadfunction.Parameter<string>("queueDnStr");
        downloadfunction.Parameter<DateTimeOffset>("startDt");
        downloadfunction.Parameter<DateTimeOffset>("endDt");
    }

    /// <summary>
    /// Filters by queue string, period and waitInterval, with matching Get and Download signatures
    /// and no clientTimeZone.
    /// </summary>
    private static void AddReportAgentsInQueueStatisticsData(this ODataConventionModelBuilder builder)
    {
        EntityTypeConfiguration<XAgentsInQueueStatistics> entity = builder.EntityType<XAgentsInQueueStatistics>();
        entity.Name = "AgentsInQueueStatistics";
        builder.EntitySet<XAgentsInQueueStatistics>("AgentsInQueueStatistics").EntityType.Expand().Count().Page(10_000, 10_000);

        FunctionConfiguration getfunction = entity.Collection.Function("GetAgentsInQueueStatisticsData").ReturnsCollectionFromEntitySet<XAgentsInQueueStatistics>("ReportAgentsInQueueStatistics").NonNullable();
        getfunction.Parameter<string>("queueDnStr");
        getfunction.Parameter<DateTimeOffset>("startDt");
        getfunction.Parameter<DateTimeOffset>("endDt");
        getfunction.Parameter<string>("waitInterval");

        FunctionConfiguration downloadfunction = entity.Collection.Function("DownloadAgentsInQueueStatistics").ReturnsCollectionFromEntitySet<XAgentsInQueueStatistics>("ReportAgentsInQueueStatistics").NonNullable();
        downloadfunction.Parameter<string>("queueDnStr");
        downloadfunction.Parameter<DateTimeOffset>("startDt");
        downloadfunction.Parameter<DateTimeOffset>("endDt");
        downloadfunction.Parameter<string>("waitInterval");
    }

    /// <summary>
    /// Declares the same three parameters as the callbacks report, but here the download also adds
    /// clientTimeZone.
    /// </summary>
    private static void AddReportQueueFailedCallbacksData(this ODataConventionModelBuilder builder)
    {
        EntityTypeConfiguration<XQueueFailedCallbacks> entity = builder.EntityType<XQueueFailedCallbacks>();
        entity.Name = "QueueFailedCallbacks";
        builder.EntitySet<XQueueFailedCallbacks>("QueueFailedCallbacks").EntityType.Expand().Count().Page(10_000, 10_000);

        FunctionConfiguration getfunction = entity.Collection.Function("GetQueueFailedCallbacksData").ReturnsCollectionFromEntitySet<XQueueFailedCallbacks>("ReportQueueFailedCallbacks").NonNullable();
        getfunction.Parameter<string>("queueDnStr");
        getfunction.Parameter<DateTimeOffset>("startDt");
        getfunction.Parameter<DateTimeOffset>("endDt");

        FunctionConfiguration downloadfunction = entity.Collection.Function("DownloadQueueFailedCallbacks").ReturnsCollectionFromEntitySet<XQueueFailedCallbacks>("ReportQueueFailedCallbacks").NonNullable();
        downloadfunction.Parameter<string>("queueDnStr");
        downloadfunction.Parameter<DateTimeOffset>("startDt");
        downloadfunction.Parameter<DateTimeOffset>("endDt");
        downloadfunction.Parameter<string>("clientTimeZone");
    }

    /// <summary>
    /// Filters by queue string, period and waitInterval. Neither function takes clientTimeZone,
    /// unlike the breaches report that follows.
    /// </summary>
    private static void AddReportStatisticSlaData(this ODataConventionModelBuilder builder)
    {
        EntityTypeConfiguration<XStatisticSla> entity = builder.EntityType<XStatisticSla>();
        entity.Name = "StatisticSla";
        builder.EntitySet<XStatisticSla>("StatisticSla").EntityType.Expand().Count().Page(10_000, 10_000);

        FunctionConfiguration getfunction = entity.Collection.Function("GetStatisticSlaData").ReturnsCollectionFromEntitySet<XStatisticSla>("ReportStatisticSla").NonNullable();
        getfunction.Parameter<string>("queueDnStr");
        getfunction.Parameter<DateTimeOffset>("startDt");
        getfunction.Parameter<DateTimeOffset>("endDt");
        getfunction.Parameter<string>("waitInterval");

        FunctionConfiguration downloadfunction = entity.Collection.Function("DownloadStatisticSla").ReturnsCollectionFromEntitySet<XStatisticSla>("ReportStatisticSla").NonNullable();
        downloadfunction.Parameter<string>("queueDnStr");
        downloadfunction.Parameter<DateTimeOffset>("startDt");
        downloadfunction.Parameter<DateTimeOffset>("endDt");
        downloadfunction.Parameter<string>("waitInterval");
    }

    /// <summary>
    /// Matches the SLA statistics signature, with clientTimeZone added to the download only.
    /// </summary>
    private static void AddReportBreachesSlaData(this ODataConventionModelBuilder builder)
    {
        EntityTypeConfiguration<XBreachesSla> entity = builder.EntityType<XBreachesSla>();
        entity.Name = "BreachesSla";
        builder.EntitySet<XBreachesSla>("BreachesSla").EntityType.Expand().Count().Page(10_000, 10_000);

        FunctionConfiguration getfunction = entity.Collection.Function("GetBreachesSlaData").ReturnsCollectionFromEntitySet<XBreachesSla>("ReportBreachesSla").NonNullable();
        getfunction.Parameter<string>("queueDnStr");
        getfunction.Parameter<DateTimeOffset>("startDt");
        getfunction.Parameter<DateTimeOffset>("endDt");
        getfunction.Parameter<string>("waitInterval");

        FunctionConfiguration downloadfunction = entity.Collection.Function("DownloadBreachesSla").ReturnsCollectionFromEntitySet<XBreachesSla>("ReportBreachesSla").NonNullable();
        downloadfunction.Parameter<string>("queueDnStr");
        downloadfunction.Parameter<DateTimeOffset>("startDt");
        downloadfunction.Parameter<DateTimeOffset>("endDt");
        downloadfunction.Parameter<string>("waitInterval");
        downloadfunction.Parameter<string>("clientTimeZone");
    }

    /// <summary>
    /// The four chat queue reports all take an int participantType in place of an interval. Its
    /// codes are not declared in the model.
    /// </summary>
    private static void AddReportQueueChatPerformanceData(this ODataConventionModelBuilder builder)
    {
        EntityTypeConfiguration<XQueueChatPerformance> entity = builder.EntityType<XQueueChatPerformance>();
        entity.Name = "QueueChatPerformance";
        builder.EntitySet<XQueueChatPerformance>("QueueChatPerformance").EntityType.Expand().Count().Page(10_000, 10_000);

        FunctionConfiguration getfunction = entity.Collection.Function("GetQueueChatPerformanceData").ReturnsCollectionFromEntitySet<XQueueChatPerformance>("ReportQueueChatPerformance").NonNullable();
        getfunction.Parameter<string>("queueDnStr");
        getfunction.Parameter<DateTimeOffset>("startDt");
        getfunction.Parameter<DateTimeOffset>("endDt");
        getfunction.Parameter<int>("participantType");

        FunctionConfiguration downloadfunction = entity.Collection.Function("DownloadQueueChatPerformance").ReturnsCollectionFromEntitySet<XQueueChatPerformance>("ReportQueueChatPerformance").NonNullable();
        downloadfunction.Parameter<string>("queueDnStr");
        downloadfunction.Parameter<DateTimeOffset>("startDt");
        downloadfunction.Parameter<DateTimeOffset>("endDt");
        downloadfunction.Parameter<int>("participantType");
    }

    /// <summary>
    /// Shares its parameter list with the chat performance report, but returns into its own
    /// ReportQueueAgentsChatStatistics set.
    /// </summary>
    private static void AddReportQueueAgentsChatStatisticsData(this ODataConventionModelBuilder builder)
    {
        EntityTypeConfiguration<XQueueAgentsChatStatistics> entity = builder.EntityType<XQueueAgentsChatStatistics>();
        entity.Name = "QueueAgentsChatStatistics";
        builder.EntitySet<XQueueAgentsChatStatistics>("QueueAgentsChatStatistics").EntityType.Expand().Count().Page(10_000, 10_000);

        FunctionConfiguration getfunction = entity.Collection.Function("GetQueueAgentsChatStatisticsData").ReturnsCollectionFromEntitySet<XQueueAgentsChatStatistics>("ReportQueueAgentsChatStatistics").NonNullable();
        getfunction.Parameter<string>("queueDnStr");
        getfunction.Parameter<DateTimeOffset>("startDt");
        getfunction.Parameter<DateTimeOffset>("endDt");
        getfunction.Parameter<int>("participantType");

        FunctionConfiguration downloadfunction = entity.Collection.Function("DownloadQueueAgentsChatStatistics").ReturnsCollectionFromEntitySet<XQueueAgentsChatStatistics>("ReportQueueAgentsChatStatistics").NonNullable();
        downloadfunction.Parameter<string>("queueDnStr");
        downloadfunction.Parameter<DateTimeOffset>("startDt");
        downloadfunction.Parameter<DateTimeOffset>("endDt");
        downloadfunction.Parameter<int>("participantType");
    }

    /// <summary>
    /// The totals counterpart of the agents chat statistics. It has the same four parameters and a
    /// separate type, so the per-agent and total rows never share a set.
    /// </summary>
    private static void AddReportQueueAgentsChatStatisticsTotalsData(this ODataConventionModelBuilder builder)
    {
        EntityTypeConfiguration<XQueueAgentsChatStatisticsTotals> entity = builder.EntityType<XQueueAgentsChatStatisticsTotals>();
        entity.Name = "QueueAgentsChatStatisticsTotals";
        builder.EntitySet<XQueueAgentsChatStatisticsTotals>("QueueAgentsChatStatisticsTotals").EntityType.Expand().Count().Page(10_000, 10_000);

        FunctionConfiguration getfunction = entity.Collection.Function("GetQueueAgentsChatStatisticsTotalsData").ReturnsCollectionFromEntitySet<XQueueAgentsChatStatisticsTotals>("ReportQueueAgentsChatStatisticsTotals").NonNullable();
        getfunction.Parameter<string>("queueDnStr");
        getfunction.Parameter<DateTimeOffset>("startDt");
        getfunction.Parameter<DateTimeOffset>("endDt");
        getfunction.Parameter<int>("participantType");

        FunctionConfiguration downloadfunction = entity.Collection.Function("DownloadQueueAgentsChatStatisticsTotals").ReturnsCollectionFromEntitySet<XQueueAgentsChatStatisticsTotals>("ReportQueueAgentsChatStatisticsTotals").NonNullable();
        downloadfunction.Parameter<string>("queueDnStr");
        downloadfunction.Parameter<DateTimeOffset>("startDt");
        downloadfunction.Parameter<DateTimeOffset>("endDt");
        downloadfunction.Parameter<int>("participantType");
    }

    /// <summary>
    /// The only chat queue report whose download adds clientTimeZone.
    /// </summary>
    private static void AddReportAbandonedChatsStatisticsData(this ODataConventionModelBuilder builder)
    {
        EntityTypeConfiguration<XAbandonedChatsStatistics> entity = builder.EntityType<XAbandonedChatsStatistics>();
        entity.Name = "AbandonedChatsStatistics";
        builder.EntitySet<XAbandonedChatsStatistics>("AbandonedChatsStatistics").EntityType.Expand().Count().Page(10_000, 10_000);

        FunctionConfiguration getfunction = entity.Collection.Function("GetAbandonedChatsStatisticsData").ReturnsCollectionFromEntitySet<XAbandonedChatsStatistics>("ReportAbandonedChatsStatistics").NonNullable();
        getfunction.Parameter<string>("queueDnStr");
        getfunction.Parameter<DateTimeOffset>("startDt");
        getfunction.Parameter<DateTimeOffset>("endDt");
        getfunction.Parameter<int>("participantType");

        FunctionConfiguration downloadfunction = entity.Collection.Function("DownloadAbandonedChatsStatistics").ReturnsCollectionFromEntitySet<XAbandonedChatsStatistics>("ReportAbandonedChatsStatistics").NonNullable();
        downloadfunction.Parameter<string>("queueDnStr");
        downloadfunction.Parameter<DateTimeOffset>("startDt");
        downloadfunction.Parameter<DateTimeOffset>("endDt");
        downloadfunction.Parameter<int>("participantType");
        downloadfunction.Parameter<string>("clientTimeZone");
    }

    /// <summary>
    /// The only non-chart report whose Get function also takes clientTimeZone, and it declares it
    /// first. agentDnStr narrows the rows by agent alongside queueDnStr.
    /// </summary>
    private static void AddReportAgentLoginHistoryData(this ODataConventionModelBuilder builder)
    {
        EntityTypeConfiguration<XAgentLoginHistory> entity = builder.EntityType<XAgentLoginHistory>();
        entity.Name = "AgentLoginHistory";
        builder.EntitySet<XAgentLoginHistory>("AgentLoginHistory").EntityType.Expand().Count().Page(10_000, 10_000);

        FunctionConfiguration getfunction = entity.Collection.Function("GetAgentLoginHistoryData").ReturnsCollectionFromEntitySet<XAgentLoginHistory>("ReportAgentLoginHistory").NonNullable();
        getfunction.Parameter<string>("clientTimeZone");
        getfunction.Parameter<DateTimeOffset>("startDt");
        getfunction.Parameter<DateTimeOffset>("endDt");
        getfunction.Parameter<string>("queueDnStr");
        getfunction.Parameter<string>("agentDnStr");

        FunctionConfiguration downloadfunction = entity.Collection.Function("DownloadAgentLoginHistory").ReturnsCollectionFromEntitySet<XAgentLoginHistory>("ReportAgentLoginHistory").NonNullable();
        downloadfunction.Parameter<string>("clientTimeZone");
        downloadfunction.Parameter<DateTimeOffset>("startDt");
        downloadfunction.Parameter<DateTimeOffset>("endDt");
        downloadfunction.Parameter<string>("queueDnStr");
        downloadfunction.Parameter<string>("agentDnStr");
    }

    /// <summary>
    /// Enables only $expand on this type. No Count or Page call is made, so this file enables
    /// neither $count nor a row cap for audit log queries.
    /// </summary>
    private static void AddAuditLogData(this ODataConventionModelBuilder builder)
    {
        EntityTypeConfiguration<XAuditLog> entity = builder.EntityType<XAuditLog>();
        entity.Name = "AuditLog";
        builder.EntitySet<XAuditLog>("AuditLog").EntityType.Expand();

        // GetAuditLogData declares no parameters at all. The download adds only clientTimeZone.
        entity.Collection.Function("GetAuditLogData").ReturnsCollectionFromEntitySet<XAuditLog>("ReportAuditLog").NonNullable();

        FunctionConfiguration downloadfunction = entity.Collection.Function("DownloadAuditLog").ReturnsCollectionFromEntitySet<XAuditLog>("ReportAuditLog").NonNullable();
        downloadfunction.Parameter<string>("clientTimeZone");
    }

    /// <summary>
    /// Registers the shared chart row type and returns its configuration, so AddReports can hand it
    /// to the four chart methods. It adds no functions itself.
    /// </summary>
    private static EntityTypeConfiguration<XTimeReportData> AddTimeReportData(this ODataConventionModelBuilder builder)
    {
        EntityTypeConfiguration<XTimeReportData> entity = builder.EntityType<XTimeReportData>();
        entity.Name = "TimeReportData";
        // Page(1_000, 1_000) gives chart rows a cap one tenth of the other reports' cap. The
        // setting sits on the type, so it covers every chart function's set.
        builder.EntitySet<XTimeReportData>("TimeReportData").EntityType.Expand().Count().Page(1_000, 1_000);

        return entity;
    }

    /// <summary>
    /// Uses the configuration passed in instead of calling EntityType again, so these functions
    /// bind to the same XTimeReportData collection as the other chart reports.
    /// </summary>
    private static void AddReportUserActivity(this ODataConventionModelBuilder builder, EntityTypeConfiguration<XTimeReportData> data)
    {
        FunctionConfiguration getfunction = data.Collection.Function("GetUserActivityData").ReturnsCollectionFromEntitySet<XTimeReportData>("ReportUserActivity").NonNullable();
        // chartDate is a single instant and chartBy is a string, so the model does not limit which
        // grouping values are accepted.
        getfunction.Parameter<DateTimeOffset>("chartDate");
        getfunction.Parameter<string>("chartBy");
        // The two include flags are bools and therefore non-nullable in the model.
        getfunction.Parameter<bool>("includeInternalCalls");
        getfunction.Parameter<bool>("includeQueueCalls");
        getfunction.Parameter<string>("queueDnStr");
        // Both user activity functions take clientTimeZone, unlike most Get functions outside the
        // chart reports.
        getfunction.Parameter<string>("clientTimeZone");
        getfunction.Parameter<string>("waitInterval");

        FunctionConfiguration downloadfunction = data.Collection.Function("DownloadUserActivityReport").ReturnsCollectionFromEntitySet<XTimeReportData>("ReportUserActivity").NonNullable();
        downloadfunction.Parameter<DateTimeOffset>("chartDate");
        downloadfunction.Parameter<string>("chartBy");
        downloadfunction.Parameter<bool>("includeInternalCalls");
        downloadfunction.Parameter<bool>("includeQueueCalls");
        downloadfunction.Parameter<string>("queueDnStr");
        downloadfunction.Parameter<string>("clientTimeZone");
        downloadfunction.Parameter<string>("waitInterval");
    }

    /// <summary>
    /// Declares the user activity signature plus groupStr; otherwise Get and Download match it
    /// parameter for parameter.
    /// </summary>
    private static void AddReportCallDistribution(this ODataConventionModelBuilder builder, EntityTypeConfiguration<XTimeReportData> data)
    {
        FunctionConfiguration getfunction = data.Collection.Function("GetCallDistributionData").ReturnsCollectionFromEntitySet<XTimeReportData>("ReportCallDistribution").NonNullable();
        getfunction.Parameter<DateTimeOffset>("chartDate");
        getfunction.Parameter<string>("chartBy");
        getfunction.Parameter<bool>("includeInternalCalls");
        getfunction.Parameter<bool>("includeQueueCalls");
        getfunction.Parameter<string>("queueDnStr");
        getfunction.Parameter<string>("groupStr");
        getfunction.Parameter<string>("clientTimeZone");
        getfunction.Parameter<string>("waitInterval");

        FunctionConfiguration downloadfunction = data.Collection.Function("DownloadCallDistributionReport").ReturnsCollectionFromEntitySet<XTimeReportData>("ReportCallDistribution").NonNullable();
        downloadfunction.Parameter<DateTimeOffset>("chartDate");
        downloadfunction.Parameter<string>("chartBy");
        downloadfunction.Parameter<bool>("includeInternalCalls");
        downloadfunction.Parameter<bool>("includeQueueCalls");
        downloadfunction.Parameter<string>("queueDnStr");
        downloadfunction.Parameter<string>("groupStr");
        downloadfunction.Parameter<string>("clientTimeZone");
        downloadfunction.Parameter<string>("waitInterval");
    }

    /// <summary>
    /// Drops the include flags and groupStr and keeps five parameters, with waitInterval declared
    /// before clientTimeZone.
    /// </summary>
    private static void AddReportAverageQueueWaitingTime(this ODataConventionModelBuilder builder, EntityTypeConfiguration<XTimeReportData> data)
    {
        FunctionConfiguration getfunction = data.Collection.Function("GetAverageQueueWaitingTimeData").ReturnsCollectionFromEntitySet<XTimeReportData>("ReportAverageQueueWaitingTime").NonNullable();
        getfunction.Parameter<DateTimeOffset>("chartDate");
        getfunction.Parameter<string>("chartBy");
        getfunction.Parameter<string>("queueDnStr");
        getfunction.Parameter<string>("waitInterval");
        getfunction.Parameter<string>("clientTimeZone");

        FunctionConfiguration downloadfunction = data.Collection.Function("DownloadAverageQueueWaitingTimeReport").ReturnsCollectionFromEntitySet<XTimeReportData>("ReportAverageQueueWaitingTime").NonNullable();
        downloadfunction.Parameter<DateTimeOffset>("chartDate");
        downloadfunction.Parameter<string>("chartBy");
        downloadfunction.Parameter<string>("queueDnStr");
        downloadfunction.Parameter<string>("waitInterval");
        downloadfunction.Parameter<string>("clientTimeZone");
    }

    /// <summary>
    /// Declares the same five parameters as the waiting-time report, with clientTimeZone before
    /// waitInterval. Parameters bind by name, so the different order does not affect callers.
    /// </summary>
    private static void AddReporQueueAnUnCalls(this ODataConventionModelBuilder builder, EntityTypeConfiguration<XTimeReportData> data)
    {
        FunctionConfiguration getfunction = data.Collection.Function("GetQueueAnUnCallsData").ReturnsCollectionFromEntitySet<XTimeReportData>("ReportQueueAnUnCalls").NonNullable();
        getfunction.Parameter<DateTimeOffset>("chartDate");
        getfunction.Parameter<string>("chartBy");
        getfunction.Parameter<string>("queueDnStr");
        getfunction.Parameter<string>("clientTimeZone");
        getfunction.Parameter<string>("waitInterval");

        FunctionConfiguration downloadfunction = data.Collection.Function("DownloadQueueAnUnCallsReport").ReturnsCollectionFromEntitySet<XTimeReportData>("ReportQueueAnUnCalls").NonNullable();
        downloadfunction.Parameter<DateTimeOffset>("chartDate");
        downloadfunction.Parameter<string>("chartBy");
        downloadfunction.Parameter<string>("queueDnStr");
        downloadfunction.Parameter<string>("clientTimeZone");
        downloadfunction.Parameter<string>("waitInterval");
    }

    /// <summary>
    /// Binds parameterless Get and Download functions that return into ReportInboundRules.
    /// </summary>
    private static void AddReportInboundRules(this ODataConventionModelBuilder builder) 
    {
        EntityTypeConfiguration<XInboundRuleReport> entity = builder.EntityType<XInboundRuleReport>();
        entity.Name = "InboundRuleReport";
        // Page(100, 100) gives this type the smallest cap in the file. A $top above 100 is
        // refused, and results come back in pages of 100.
        builder.EntitySet<XInboundRuleReport>("InboundRuleReport").EntityType.Expand().Count().Page(100, 100);
        entity.Collection.Function("GetInboundRulesData").ReturnsCollectionFromEntitySet<XInboundRuleReport>("ReportInboundRules").NonNullable();
        entity.Collection.Function("DownloadInboundRules").ReturnsCollectionFromEntitySet<XInboundRuleReport>("ReportInboundRules").NonNullable();
    }

    /// <summary>
    /// Registers only the type and a set named ScheduledReports, plural, unlike the singular type
    /// name. It applies no query settings and binds no functions.
    /// </summary>
    private static void AddScheduledReports(this ODataConventionModelBuilder builder)
    {
        builder.EntityType<XScheduledReport>().Name = "ScheduledReport";
        builder.EntitySet<XScheduledReport>("ScheduledReports");
    }

    /// <summary>
    /// Runs every registration once, in this order. The order matters only for the chart reports,
    /// whose methods need the configuration that AddTimeReportData returns. Each Function call adds
    /// a new operation, so calling AddReports twice on one builder would declare every function a
    /// second time.
    /// </summary>
    public static void AddReports(this ODataConventionModelBuilder builder)
    {
        builder.AddReportCallHistoryView();
        builder.AddReportChatHistoryView();
        builder.AddReportChatMessagesHistoryView();
        builder.AddReportRingGroupStatistics();
        builder.AddReportExtensionsStatisticsByRingGroups();
        builder.AddReportCallLogData();
        builder.AddReportExtensionStatisticsData();
        builder.AddReportExtensionStatisticsByGroupData();
        builder.AddReportCallCostByExtensionGroupData();
        builder.AddReportQueuePerformanceOverviewData();
        builder.AddReportQueuePerformanceTotalsData();
        builder.AddReportTeamQueueGeneralStatisticsData();
        builder.AddReportDetailedQueueStatisticsData();
        builder.AddReportAbandonedQueueCallsData();
        builder.AddReportQueueAnsweredCallsByWaitTimeData();
        builder.AddReportQueueCallbacksData();
        builder.AddReportAgentsInQueueStatisticsData();
        builder.AddReportQueueFailedCallbacksData();
        builder.AddReportStatisticSlaData();
        builder.AddReportBreachesSlaData();
        builder.AddReportQueueChatPerformanceData();
        builder.AddReportQueueAgentsChatStatisticsData();
        builder.AddReportQueueAgentsChatStatisticsTotalsData();
        builder.AddReportAbandonedChatsStatisticsData();
        builder.AddReportAgentLoginHistoryData();
        builder.AddAuditLogData();
        builder.AddReportInboundRules();

        // Created once and shared with the four chart methods. Together with their
        // ReportUserActivity, ReportCallDistribution, ReportAverageQueueWaitingTime and
        // ReportQueueAnUnCalls sets, this gives the model five sets of XTimeReportData, all under
        // the 1,000-row cap.
        EntityTypeConfiguration<XTimeReportData> timeReportData = builder.AddTimeReportData();
        builder.AddReportUserActivity(timeReportData);
        builder.AddReportCallDistribution(timeReportData);
        builder.AddReportAverageQueueWaitingTime(timeReportData);
        builder.AddReporQueueAnUnCalls(timeReportData);

        // Depends on nothing registered above, so its place in the sequence does not matter.
        builder.AddScheduledReports();
    }
}
