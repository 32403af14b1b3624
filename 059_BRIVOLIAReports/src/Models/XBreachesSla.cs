/*
 * Holds one call with its call time, queue, caller and waiting time, plus the queue number as a
 * separate column.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace _BRIVOLIA.Reports.Models
{
    [Table("breaches_sla")]
    public class XBreachesSla
    {
        [Key]
        [Column("call_time")]
        public DateTime? CallTime { get; set; }

        [Key]
        [Column("queue")]
        public string? Queue { get; set; }

        [Key]
        [Column("caller_id")]
        public string? CallerId { get; set; }

        [Column("waiting_time")]
        public TimeSpan? WaitingTime { get; set; }

        /// <summary>
        /// Not marked [Key]; the other three keys are ignored anyway because the context makes this
        /// type keyless.
        /// </summary>
        [Column("queue_dn_number")]
        public string? QueueDnNumber { get; set; }


    }
}
