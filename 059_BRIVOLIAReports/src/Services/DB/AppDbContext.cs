/*
 * Exposes the reporting database to Entity Framework Core. Each DbSet names a view, function
 * result or table that the report services query, and OnModelCreating marks the row shapes that
 * have no primary key. A keyless entity can only be read and is never change-tracked, and it may
 * be filled by raw SQL such as the SLA function call. Entity types left out of that list need a
 * key from their model, or building the model fails.
 */
using _BRIVOLIA.Reports.Models;

using Microsoft.EntityFrameworkCore;

namespace _BRIVOLIA.Reports.Services.DB
{

    /// <summary>
    /// The options, carrying the provider and connection, arrive from the container and go straight
    /// to the base DbContext.
    /// </summary>
    public class AppDbContext(DbContextOptions<AppDbContext> options) : DbContext(options)
    {

        /// <summary>
        /// The null! initializers only silence nullable warnings, because DbContext assigns every
        /// DbSet property when the context is constructed.
        /// </summary>
        public DbSet<XCallHistoryView> CallHistoryView { get; set; } = null!;

        public DbSet<XChatHistoryView> ChatHistoryView { get; set; } = null!;

        public DbSet<XChatMessagesHistoryView> ChatMessagesHistoryView { get; set; } = null!;

        public DbSet<XRingGroupStatistics> RingGroupStatistics { get; set; } = null!;


        public DbSet<XExtensionsStatisticsByRingGroups> ExtensionsStatisticsByRingGroups { get; set; } = null!;


        public DbSet<XCallLogData> CallLogData { get; set; } = null!;
        public DbSet<XExtensionStatistics> ExtensionStatistics { get; set; } = null!;


        public DbSet<XExtensionStatisticsByGroup> ExtensionStatisticsByGroup { get; set; } = null!;


        public DbSet<XCallCostByExtensionGroup> CallCostByExtensionGroup { get; set; } = null!;


        public DbSet<XQueuePerformanceOverview> QueuePerformanceOverview { get; set; } = null!;

        public DbSet<XQueuePerformanceTotals> QueuePerformanceTotals { get; set; } = null!;

        public DbSet<XTeamQueueGeneralStatistics> TeamQueueGeneralStatistics { get; set; } = null!;

        public DbSet<XDetailedQueueStatistics> DetailedQueueStatistics { get; set; } = null!;

        public DbSet<XAbandonedQueueCalls> AbandonedQueueCalls { get; set; } = null!;

        public DbSet<XQueueAnsweredCallsByWaitTime> QueueAnsweredCallsByWaitTime { get; set; } = null!;

        public DbSet<XQueueCallbacks> QueueCallbacks { get; set; } = null!;

        public DbSet<XAgentsInQueueStatistics> AgentsInQueueStatistics { get; set; } = null!;

        public DbSet<XQueueFailedCallbacks> QueueFailedCallbacks { get; set; } = null!;

        /// <summary>
        /// The SLA report fills this set through FromSqlInterpolated, so its rows come from the
        /// function call rather than from the mapped table.
        /// </summary>
        public DbSet<XStatisticSla> StatisticSla { get; set; } = null!;

        public DbSet<XBreachesSla> BreachesSla { get; set; } = null!;


        public DbSet<XQueueChatPerformance> QueueChatPerformance { get; set; } = null!;

        public DbSet<XQueueAgentsChatStatistics> QueueAgentsChatStatistics { get; set; } = null!;

        public DbSet<XQueueAgentsChatStatisticsTotals> QueueAgentsChatStatisticsTotals { get; set; } = null!;

        public DbSet<XAbandonedChatsStatistics> AbandonedChatsStatistics { get; set; } = null!;


        public DbSet<XAgentLoginHistory> AgentLoginHistory { get; set; } = null!;

        public DbSet<XTimeReportData> TimeReportData { get; set; } = null!;

		/// <summary>
		/// These sets are not listed in OnModelCreating, so each must get a primary key from its
		/// model, as XAuditLog does with Id.
		/// </summary>
		public DbSet<XRecording> Recordings { get; set; } = null!;
		public DbSet<XEventLog> EventLog { get; set; } = null!;

		public DbSet<XAuditLog> AuditLog { get; set; } = null!;

		public DbSet<XScheduledReport> ScheduledReports { get; set; } = null!;

		// For db-view, we do not have PK-column, so, we declare it with 'HasNoKey()' call
		protected override void OnModelCreating(ModelBuilder modelBuilder)
		{
			base.OnModelCreating(modelBuilder);

			// Fluent configuration takes precedence over data annotations, so HasNoKey here
			// discards the [Key] attributes on models such as XAbandonedChatsStatistics and
			// XBreachesSla.
			modelBuilder.Entity<XCallLogData>().HasNoKey();


			modelBuilder.Entity<XExtensionStatisticsByGroup>().HasNoKey();

			modelBuilder.Entity<XExtensionsStatisticsByRingGroups>().HasNoKey();

			modelBuilder.Entity<XQueuePerformanceOverview>().HasNoKey();

			modelBuilder.Entity<XAbandonedQueueCalls>().HasNoKey();

			modelBuilder.Entity<XQueueAnsweredCallsByWaitTime>().HasNoKey();

			modelBuilder.Entity<XAgentsInQueueStatistics>().HasNoKey();

			modelBuilder.Entity<XQueueFailedCallbacks>().HasNoKey();

			modelBuilder.Entity<XBreachesSla>().HasNoKey();

			modelBuilder.Entity<XQueueChatPerformance>().HasNoKey();

			modelBuilder.Entity<XQueueAgentsChatStatistics>().HasNoKey();

			modelBuilder.Entity<XAbandonedChatsStatistics>().HasNoKey();

			modelBuilder.Entity<XAgentLoginHistory>().HasNoKey();

			modelBuilder.Entity<XTimeReportData>().HasNoKey();


			modelBuilder.Entity<XTeamQueueGeneralStatistics>().HasNoKey();

			modelBuilder.Entity<XDetailedQueueStatistics>().HasNoKey();

			modelBuilder.Entity<XQueueCallbacks>().HasNoKey();

			// A conversation's messages share its id: read as keyed rows, each message would come back as the first.
			modelBuilder.Entity<XChatHistoryView>().HasNoKey();



			// Required because the SLA rows come from raw SQL with no key column, and the report
			// only reads them.
			modelBuilder.Entity<XStatisticSla>().HasNoKey();

		}

	}
}
