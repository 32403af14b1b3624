/*
 * Maps one row of call_log_data to a call log entry. Each entry carries its source, destination
 * and action parties, ringing and talking durations, cost, answer state, recording link, reason,
 * segment link and optional quality, sentiment, summary and transcription values. Entity Framework
 * Core reads the table through the attributes shown here. Apart from CallId and SourceType, any
 * column may be left unset and stays null.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace _BRIVOLIA.Reports.Models;

[Table("call_log_data")]
public class XCallLogData
{
    /// <summary>
    /// Both CallId and StartTime carry [Key], so the pair, not call_id alone, is meant as the row's
    /// identity.
    /// </summary>
    [Key] [Column("call_id")]    public required int       CallId              { get; set; }
    [Column("indent")]           public          int?      Indent              { get; set; }
    [Key] [Column("start_time")] public          DateTime? StartTime           { get; set; }
    /// <summary>
    /// SourceType is required yet nullable, so an object initializer must assign it, even if only
    /// to null.
    /// </summary>
    [Column("source_type")]      public required int?      SourceType          { get; set; }
    [Column("source_dn")]        public          string?   SourceDn            { get; set; }
    [Column("source_caller_id")] public          string?   SourceCallerId      { get; set; }
    [Column("source_display_name")] public       string?   SourceDisplayName   { get; set; }
    [Column("destination_type")] public          int?      DestinationType     { get; set; }
    [Column("destination_dn")]          public string? DestinationDn          { get; set; }
    [Column("destination_caller_id")]   public string? DestinationCallerId    { get; set; }
    [Column("destination_display_name")] public string? DestinationDisplayName { get; set; }
    [Column("action_type")]          public int?     ActionType         { get; set; }
    [Column("action_dn_type")]       public int?     ActionDnType       { get; set; }
    /// <summary>
    /// actionDnDn keeps its lower-case name; the Column attribute pins the database name, so
    /// renaming the property affects only C# callers.
    /// </summary>
    [Column("action_dn_dn")]         public string?  actionDnDn         { get; set; }
    [Column("action_dn_caller_id")]  public string?  ActionDnCallerId  { get; set; }
    [Column("action_dn_display_name")] public string? ActionDnDisplayName { get; set; }
    /// <summary>
    /// The durations stay null when the row has none, so totals over them must skip nulls rather
    /// than treat them as zero.
    /// </summary>
    [Column("ringing_duration")]       public TimeSpan? RingingDuration  { get; set; }
    [Column("talking_duration")]       public TimeSpan? TalkingDuration  { get; set; }
    [Column("call_cost")]              public decimal?  CallCost         { get; set; }
    [Column("answered")]               public bool?     Answered         { get; set; }
    [Column("recording_url")]          public string?   RecordingUrl     { get; set; }
    [Column("subrow_desc_number")]     public int?      SubrowDescNumber { get; set; }
    [Column("reason")]                 public string?   Reason           { get; set; }
    [Column("src_rec_id")]             public int?      SrcRecId         { get; set; }
    [Column("dst_rec_id")]             public int?      DstRecId         { get; set; }
    [Column("segment_id")]             public int?      SegmentId        { get; set; }
    [Column("quality_report")]         public bool?     QualityReport    { get; set; }
    [Column("sentiment_score")]        public int?      SentimentScore   { get; set; }
    /// <summary>
    /// Summary and Transcription are free text read as stored and may be null.
    /// </summary>
    [Column("summary")]                public string?   Summary          { get; set; }   
    [Column("transcription")]          public string?   Transcription    { get; set; }   
}
