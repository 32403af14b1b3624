/*
 * Maps one row of the abandoned chats statistics source, with every column nullable so that NULLs
 * from the database read as null.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
namespace _BRIVOLIA.Reports.Models
{
    /// <summary>
    /// Names the database object that EF Core selects from when this set is queried.
    /// </summary>
    [Table("abandoned_chats_statistics")]
    public class XAbandonedChatsStatistics
    {
        /// <summary>
        /// These [Key] marks have no effect because the context configures the type as keyless, so
        /// no column combination has to be unique.
        /// </summary>
        [Key]
        [Column("chat_id")]
        public int? ChatId { get; set; }

        [Key]
        [Column("queue_no")]
        public string? QueueNo { get; set; }

        [Column("queue_display_name")]
        public string? QueueDisplayName { get; set; }

        [Key]
        [Column("source")]
        public string? Source { get; set; }

        [Column("participant_name")]
        public string? ParticipantName { get; set; }

        [Key]
        [Column("participant_number")]
        public string? ParticipantNumber { get; set; }

        [Key]
        [Column("participant_email")]
        public string? ParticipantEmail { get; set; }

        [Key]
        [Column("date_of_request")]
        public DateTime? DateOfRequest { get; set; }

        [Key]
        [Column("participant_message")]
        public string? ParticipantMessage { get; set; }

        [Column("reason_for_dealt_with")]
        public string? ReasonForDealtWith { get; set; }

        [Column("reason_for_abandoned")]
        public string? ReasonForAbandoned { get; set; }
    }
}
