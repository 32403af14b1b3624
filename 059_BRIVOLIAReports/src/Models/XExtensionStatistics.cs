/*
 * Maps extension_statistics, one row per extension number. Each row holds inbound and outbound
 * answered counts, talking durations and unanswered counts, which Entity Framework Core reads
 * through the attributes shown.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace _BRIVOLIA.Reports.Models;

[Table("extension_statistics")]
public class XExtensionStatistics
{
    /// <summary>
    /// Column names here end in an underscore, as in dn_ and display_name_, and must be written
    /// exactly so.
    /// </summary>
    [Key]                                     [Column("dn_")]                      public string?   Dn                        { get; set; }
    [Column("display_name_")]                                                      public string?   DisplayName               { get; set; }
    [Column("inbound_answered_count_")]       public long?    InboundAnsweredCount { get; set; }
    [Column("inbound_answered_talking_dur_")] public TimeSpan? InboundAnsweredTalkingDur { get; set; }
    /// <summary>
    /// Answered and unanswered counts are separate columns. A direction's total needs both, for
    /// example 7 answered plus 3 unanswered gives 10, and a null in either must be handled before
    /// adding.
    /// </summary>
    [Column("inbound_unanswered_count_")]     public long?    InboundUnansweredCount { get; set; }
    [Column("outbound_answered_count_")]      public long?    OutboundAnsweredCount  { get; set; }
    [Column("outbound_answered_talking_dur_")] public TimeSpan? OutboundAnsweredTalkingDur { get; set; }
    [Column("outbound_unanswered_count_")]     public long?    OutboundUnansweredCount { get; set; }
}
