/*
 * Maps each row of recordings_view to one recording, with its URL, start and end times,
 * transcript, summary and sentiment score. It also carries the caller ("from") and callee ("to")
 * participant details. Every property is nullable, so rows with NULL columns still load. Entity
 * Framework Core reads the rows; the class has no logic of its own.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using _BRIVOLIA.Recordings;

namespace _BRIVOLIA.Reports.Models
{
	[Table("recordings_view")]
	public class XRecording
	{
        /// <summary>
        /// Id is the entity key. Entity Framework Core needs a key even for a view, and uses it to
        /// tell rows apart.
        /// </summary>
        [Key]
        [Column("id_recording")]
        public int? Id { get; set; }

        [Column("cl_participants_id")]
        public int? RefParticipantId { get; set; }

        [Column("recording_url")]
        public string? RecordingUrl { get; set; }

        [Column("start_time")]
        public DateTimeOffset? StartTime { get; set; }

        [Column("end_time")]
        public DateTimeOffset? EndTime { get; set; }

        [Column("transcription")]
        public string? Transcription { get; set; }

        [Column("archived")]
        public bool? IsArchived { get; set; }

        [Column("archived_url")]
        public string? ArchivedUrl { get; set; }


        /// <summary>
        /// CallType uses the RecordingCallType enum from _BRIVOLIA.Recordings rather than a raw
        /// number.
        /// </summary>
        [Column("call_type")]
        public RecordingCallType? CallType { get; set; }

        /// <summary>
        /// The from_* and to_* columns form two matching sets that describe the two participants of
        /// the recording.
        /// </summary>
        [Column("from_id_participant")]
        public int? FromIdParticipant { get; set; }

        /// <summary>
        /// FromDnType and ToDnType stay plain integers; the model gives them no enum meaning.
        /// </summary>
        [Column("from_dn_type")]
        public int? FromDnType { get; set; }

        [Column("from_dn")]
        public string? FromDn { get; set; }

        [Column("from_caller_number")]
        public string? FromCallerNumber { get; set; }

        [Column("from_display_name")]
        public string? FromDisplayName { get; set; }

        [Column("from_did_number")]
        public string? FromDidNumber { get; set; }

        [Column("from_crm_contact")]
        public string? FromCrmContact { get; set; }

        [Column("to_id_participant")]
        public int? ToIdParticipant { get; set; }

        [Column("to_dn_type")]
        public int? ToDnType { get; set; }

        [Column("to_dn")]
        public string? ToDn { get; set; }

        [Column("to_caller_number")]
        public string? ToCallerNumber { get; set; }

        [Column("to_display_name")]
        public string? ToDisplayName { get; set; }

        [Column("to_did_number")]
        public string? ToDidNumber { get; set; }

        [Column("to_crm_contact")]
        public string? ToCrmContact { get; set; }

        [Column("summary")]
        public string? Summary { get; set; }

        /// <summary>
        /// SentimentScore is stored as a whole number; the model sets no range on it.
        /// </summary>
        [Column("sentiment_score")]
        public int? SentimentScore { get; set; }
    }
}
