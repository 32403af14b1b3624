/*
 * Maps each row of the call_history_view to one call segment, pairing a source and a destination
 * participant with the segment's times, type, call time and answered flag. The class has no logic:
 * Entity Framework Core fills it from the view, and the Table, Key and Column attributes fix which
 * database names each property binds to. Properties marked required must also be set by any code
 * that builds an instance with an object initializer.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace _BRIVOLIA.Reports.Models;

[Table("call_history_view")]
public class XCallHistoryView
{
    /// <summary>
    /// SegmentId is the entity key, and tracking queries resolve rows with equal keys to one
    /// instance, so the view has to give each segment_id once.
    /// </summary>
    [Key] [Column("segment_id")] public required int   SegmentId   { get; set; }
    [Column("segment_start_time")] public required DateTime SegmentStartTime { get; set; }
    [Column("segment_end_time")] public required DateTime SegmentEndTime { get; set; }
    [Column("segment_action_id")]  public required int     SegmentActionId { get; set; }
    [Column("segment_type")] public required int SegmentType { get; set; }
    /// <summary>
    /// The Src and Dst groups mirror each other column for column; a column added to one side needs
    /// its twin on the other to keep the pairs aligned.
    /// </summary>
    [Column("src_id")]                      public required int     SrcId                     { get; set; }
    [Column("src_extended_display_name")]   public          string? SrcExtendedDisplayName    { get; set; }
    [Column("src_display_name")]            public          string? SrcDisplayName            { get; set; }
    [Column("src_internal")]                public required bool    SrcInternal               { get; set; }
    [Column("src_external")]                public required bool    SrcExternal               { get; set; }
    [Column("src_dn_type")]                 public          int     SrcDnType                 { get; set; }
    [Column("src_dn")]                      public          string? SrcDn                     { get; set; }
    [Column("src_caller_number")]           public          string? SrcCallerNumber           { get; set; }
    [Column("src_participant_id")]          public required int     SrcParticipantId          { get; set; }
    /// <summary>
    /// Being both required and nullable, SrcRecId has to be assigned in an initializer, but null is
    /// accepted: setting SrcRecId = null compiles, while leaving it out does not. DstRecId works
    /// the same way.
    /// </summary>
    [Column("src_rec_id")]                  public required int?    SrcRecId                  { get; set; }
    [Column("dst_id")]                      public required int     DstId                     { get; set; }
    [Column("dst_extended_display_name")]   public          string? DstExtendedDisplayName    { get; set; }
    [Column("dst_display_name")]            public          string? DstDisplayName            { get; set; }
    [Column("dst_internal")]                public required bool    DstInternal               { get; set; }
    [Column("dst_external")]                public required bool    DstExternal               { get; set; }
    [Column("dst_dn_type")]                 public          int     DstDnType                 { get; set; }
    [Column("dst_dn")]                      public          string? DstDn                     { get; set; }
    [Column("dst_caller_number")]           public          string? DstCallerNumber           { get; set; }
    [Column("dst_participant_id")]          public required int     DstParticipantId          { get; set; }
    [Column("dst_rec_id")]                  public required int?    DstRecId                  { get; set; }
    [Column("call_time")]                   public required TimeSpan CallTime                 { get; set; }
    /// <summary>
    /// CallAnswered is required yet nullable, so null is a third state apart from true and false.
    /// </summary>
    [Column("call_answered")]               public required bool?    CallAnswered             { get; set; }
}
