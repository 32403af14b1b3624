/*
 * Schedule options for saved reports, numbered by position from 0.
 */
namespace _BRIVOLIA.Reports.Enums
{
	/// <summary>
	/// XScheduledReport stores this value, so reordering or inserting members changes what stored
	/// rows mean.
	/// </summary>
	public enum ReportScheduleType
	{
		Daily,
		Weekly,
		Monthly,
		Hourly,
		NotScheduled
	}
}
