/*
 * Maps detailed_queue_statistics, one row per queue number. Each row holds call and answered
 * counts, total and average ring and talk times, and a callback count, which Entity Framework Core
 * reads through the attributes shown.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace _BRIVOLIA.Reports.Models;

[Table("detailed_queue_statistics")]       // Detailed Queue Statistics table
public class XDetailedQueueStatistics
{
    [Key]                                   [Column("queue_dn_number")]   public string?   QueueDnNumber   { get; set; }
    [Column("queue_dn")]                    public string?   QueueDn       { get; set; }
    /// <summary>
    /// Each count can be null independently. A ratio such as AnsweredCount / CallsCount needs
    /// checks for both null and zero: with long values, CallsCount 0 throws a divide-by-zero error.
    /// </summary>
    [Column("calls_count")]                 public long?      CallsCount    { get; set; }
    [Column("answered_count")]              public long?      AnsweredCount { get; set; }
    [Column("ring_time")]                   public TimeSpan?  RingTime      { get; set; }
    [Column("avg_ring_time")]               public TimeSpan?  AvgRingTime   { get; set; }
    [Column("talk_time")]                   public TimeSpan?  TalkTime      { get; set; }
    [Column("avg_talk_time")]               public TimeSpan?  AvgTalkTime   { get; set; }
    [Column("callbacks_count")]             public long?      CallbacksCount{ get; set; }
}
