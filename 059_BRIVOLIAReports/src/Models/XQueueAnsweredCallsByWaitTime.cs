/*
 * Maps queue_answered_calls_by_wait_time, where each row is one answered queue call. It holds the
 * call's time, number, destination, source, ring time, answer time, number label and sentiment
 * score, which Entity Framework Core reads through the attributes shown.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace _BRIVOLIA.Reports.Models;

[Table("queue_answered_calls_by_wait_time")]
public class XQueueAnsweredCallsByWaitTime
{
    /// <summary>
    /// CallTime, Dn, Destination, Source and AnsweredTime all carry [Key]. RingTime, DnNumber and
    /// SentimentScore stay outside the row's identity.
    /// </summary>
    [Key]                                [Column("calltime")]       public DateTime? CallTime    { get; set; }
    [Key]                                [Column("dn")]             public string?   Dn          { get; set; }
    [Key]                                [Column("destination")]    public string?   Destination { get; set; }
    [Key]                                [Column("source")]         public string?   Source      { get; set; }
    /// <summary>
    /// RingTime is a nullable TimeSpan, so rows without a value must be skipped when grouping by
    /// wait time.
    /// </summary>
    [Column("ringtime")]                 public TimeSpan? RingTime   { get; set; }
    [Key]                                [Column("answeredtime")]   public DateTime? AnsweredTime{ get; set; }
    [Column("dn_number")]                public string?   DnNumber   { get; set; }
    [Column("sentiment_score")]          public int?      SentimentScore { get; set; }
}
