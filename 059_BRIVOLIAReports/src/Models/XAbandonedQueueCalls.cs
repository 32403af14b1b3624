/*
 * Holds one abandoned queue call, with its queue, call time, wait, caller, agent, polling attempts
 * and login state. Every value is nullable, so missing data reads as null.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace _BRIVOLIA.Reports.Models
{
    [Table("abandoned_queue_calls")]
    public class XAbandonedQueueCalls
    {

        /// <summary>
        /// The context makes this type keyless, so this [Key] does not make QueueDn unique and a
        /// queue may have many rows.
        /// </summary>
        [Key]
        [Column("queue_dn")]
        public string? QueueDn { get; set; }

        [Column("queue_display_name")]
        public string?  QueueDisplayName { get; set; }

        [Column("call_time")]
        public DateTime? CallTime { get; set; }

        [Column("call_time_for_csv")]
        public DateTime? CallTimeForCsv { get; set; }

        /// <summary>
        /// Read as a TimeSpan, which Npgsql maps from a PostgreSQL interval.
        /// </summary>
        [Column("wait_time")]
        public TimeSpan? WaitTime { get; set; }

        [Column("caller_id")]
        public string? CallerId { get; set; }

        [Column("extension_dn")]
        public string? ExtensionDn { get; set; }

        [Column("extension_display_name")]
        public string? ExtensionDisplayName { get; set; }

        [Column("call_history_id")]
        public string? CallHistoryId { get; set; }

        [Column("polling_attempts")]
        public long? PollingAttempts { get; set; }

        [Column("is_logged_in")]
        public bool? IsLoggedIn { get; set; }
    }
}
