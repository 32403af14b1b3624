/*
 * Every report kind the service knows. It is used as the Autofac key for data readers and stored
 * in the type column of scheduled_reports.
 */
using System.Runtime.Serialization;

namespace _BRIVOLIA.Reports.Models
{
	[DataContract(Name = "ScheduledReportType")]
	public enum XScheduledReportType
	{
		[EnumMember]
		None,
		[EnumMember]
		CallLogs,
		[EnumMember]
		ChatLogs,
		[EnumMember]
		AuditLogs,
		[EnumMember]
		InboundRules,
		[EnumMember]
		QueueAbandonedCalls,
		[EnumMember]
		QueueAnsweredCallsByWaitingTime,
		[EnumMember]
		QueueCallbacks,
		[EnumMember]
		QueueFailedCallbacks,
		[EnumMember]
		QueuePerformanceOverview,
		[EnumMember]
		QueueDetailedStatistics,
		[EnumMember]
		QueueTeamGeneralStatistics,
		[EnumMember]
		SlaStatistics,
		[EnumMember]
		SlaBreaches,
		[EnumMember]
		AgentInQueueStatistics,
		[EnumMember]
		AgentLoginHistory,
		[EnumMember]
		ExtensionsStatisticsByRingGroups,
		[EnumMember]
		ExtensionStatistics,
		[EnumMember]
		CallCostByExtensionDept,
		[EnumMember]
		QueueChatPerformance,
		[EnumMember]
		QueueAgentsChat,
		[EnumMember]
		AbandonedChats,
		[EnumMember]
		RingGroups,
	}
}
