/*
 * Maps ring_group_statistics rows to per ring group received and answered call counts and a
 * sentiment score, read through Entity Framework Core.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace _BRIVOLIA.Reports.Models
{
	[Table("ring_group_statistics")]
	public class XRingGroupStatistics
	{
		/// <summary>
		/// The ring group DN is the key, so each ring group is expected to appear once per result.
		/// </summary>
		[Key]
		[Column("ring_group_dn")]
		public string? RingGroupDn { get; set; }

		[Column("ring_group_display_name")]
		public string? RingGroupDisplayName { get; set; }

		[Column("ring_group_received_count")]
		public long? RingGroupReceivedCount { get; set; }

		[Column("ring_group_answered_count")]
		public long? RingGroupAnsweredCount { get; set; }

		[Column("ring_group_sentiment_score")]
		public int? RingGroupSentimentScore { get; set; }
	}
}
