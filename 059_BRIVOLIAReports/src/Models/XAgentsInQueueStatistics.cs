/*
 * Carries one agent's statistics within one queue: login time, lost and answered counts, answered
 * share, answered calls per hour, and ring and talk times with their averages.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
namespace _BRIVOLIA.Reports.Models;


[Table("agents_in_queue_statistics")]
public class XAgentsInQueueStatistics
{

	/// <summary>
	/// The context configures this type as keyless, so Dn is not treated as a key and the same
	/// agent may appear once per queue.
	/// </summary>
	[Key]
	[Column("dn")]
	public string? Dn { get; set; }
	[Column("dn_display_name")]
	public string? DnDisplayName { get; set; }
	[Column("queue")]
	public string? Queue { get; set; }
	[Column("queue_display_name")]
	public string? QueueDisplayName { get; set; }
	[Column("logged_in_time")]
	public TimeSpan? LoggedInTime { get; set; }
	[Column("lost_count")]
	public long? LostCount { get; set; }
	[Column("answered_count")]
	public long? AnsweredCount { get; set; }
	[Column("answered_percent")]
	public int? AnsweredPercent { get; set; }
	[Column("answered_per_hour_count")]
	public long? AnsweredPerHourCount { get; set; }
	[Column("ring_time")]
	public TimeSpan? RingTime { get; set; }
	[Column("avg_ring_time")]
	public TimeSpan? AvgRingTime { get; set; }
	[Column("talk_time")]
	public TimeSpan? TalkTime { get; set; }
	[Column("avg_talk_time")]
	public TimeSpan? AvgTalkTime { get; set; }
}
