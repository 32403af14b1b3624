/*
 * Maps extension_statistics_by_group, with the same underscore-suffixed extension columns as
 * XExtensionStatistics plus a sentiment score. Entity Framework Core reads it, one row per
 * extension number, through the attributes shown.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace _BRIVOLIA.Reports.Models;

[Table("extension_statistics_by_group")]
public class XExtensionStatisticsByGroup
{
    /// <summary>
    /// The column set matches XExtensionStatistics except for SentimentScore, so a change to one
    /// class's shared columns usually belongs in the other too.
    /// </summary>
    [Key]                                     [Column("dn_")]                         public string?   Dn                         { get; set; }
    [Column("display_name_")]                                                          public string?   DisplayName                { get; set; }
    [Column("inbound_answered_count_")]       public long?    InboundAnsweredCount   { get; set; }
    [Column("inbound_answered_talking_dur_")] public TimeSpan? InboundAnsweredTalkingDur { get; set; }
    [Column("inbound_unanswered_count_")]     public long?    InboundUnansweredCount { get; set; }
    [Column("outbound_answered_count_")]      public long?    OutboundAnsweredCount  { get; set; }
    [Column("outbound_answered_talking_dur_")] public TimeSpan? OutboundAnsweredTalkingDur { get; set; }
    [Column("outbound_unanswered_count_")]     public long?    OutboundUnansweredCount { get; set; }
    /// <summary>
    /// SentimentScore is the only column here without the trailing underscore, and it is null when
    /// the view has no score.
    /// </summary>
    [Column("sentiment_score")]                public int?     SentimentScore          { get; set; }
}
