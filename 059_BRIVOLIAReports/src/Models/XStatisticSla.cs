/*
 * Maps statistic_sla rows to per queue counts of received calls and of calls that broke the
 * service level.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace _BRIVOLIA.Reports.Models
{
	[Table("statistic_sla")]
	public class XStatisticSla
	{
        /// <summary>
        /// Queue DN number is the key: one row per queue.
        /// </summary>
        [Key]
        [Column("queue_dn_number")]
        public string? QueueDnNumber { get; set; }

		[Column("dn")]
		public string? Dn { get; set; }

		[Column("received_count")]
		public long? ReceivedCount { get; set; }

		[Column("bad_sla_calls_count")]
		public long? BadSlaCallsCount { get; set; }
	}
}
