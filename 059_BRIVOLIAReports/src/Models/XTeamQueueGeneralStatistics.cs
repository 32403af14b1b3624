/*
 * Maps team_queue_general_statistics rows to per queue agent counts, received and answered counts,
 * and total and average talk time.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace _BRIVOLIA.Reports.Models
{
	[Table("team_queue_general_statistics")]
	public class XTeamQueueGeneralStatistics
	{
        [Key]
        [Column("queue_dn_number")]
        public string? QueueDnNumber { get; set; }

		[Column("dn")]
		public string? Dn { get; set; }

		[Column("agents_in_q_count")]
		public int? AgentsInQueueCount { get; set; }

		[Column("received_count")]
		public long? ReceivedCount { get; set; }

		[Column("answered_count")]
		public long? AnsweredCount { get; set; }

		/// <summary>
		/// The TimeSpan columns hold durations that the Npgsql provider reads from PostgreSQL
		/// interval values.
		/// </summary>
		[Column("total_talk_time")]
		public TimeSpan? TotalTalkTime { get; set; }

		[Column("avg_talk_time")]
		public TimeSpan? AvgTalkTime { get; set; }
	}
}
