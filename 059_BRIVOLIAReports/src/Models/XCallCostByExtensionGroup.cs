/*
 * Maps one call segment with its source, destination, start time, answer state, talking and
 * ringing durations and billing cost, grouped under an extension group name.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace _BRIVOLIA.Reports.Models
{
    [Table("call_cost_by_extension_group")]
    public class XCallCostByExtensionGroup
    {
        /// <summary>
        /// This type is absent from the context's keyless list, so SegId is a real primary key: it
        /// cannot be null, and each value identifies one tracked row.
        /// </summary>
        [Key]
        [Column("seg_id")]
        public int SegId { get; set; }

        [Column("group_name")]
        public string? GroupName { get; set; }

        [Column("src_dn")]
        public string? SrcDn { get; set; }

        [Column("src_display_name")]
        public string? SrcDisplayName { get; set; }

        [Column("start_time")]
        public DateTime? StartTime { get; set; }

        [Column("dst_dn")]
        public string? DstDn { get; set; }

        [Column("dst_dn_class")]
        public int? DstDnClass { get; set; }

        [Column("is_answered")]
        public bool? IsAnswered { get; set; }

        [Column("talking_dur")]
        public TimeSpan? TalkingDur { get; set; }

        [Column("ringing_dur")]
        public TimeSpan? RingingDur { get; set; }

        /// <summary>
        /// Held as decimal, so the cost stays exact instead of being rounded through binary
        /// floating point.
        /// </summary>
        [Column("billing_cost")]
        public decimal? BillingCost { get; set; }

         [Column("call_type")]
         public string? CallType { get; set; }
    }
}
