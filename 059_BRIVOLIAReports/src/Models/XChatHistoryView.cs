/*
 * Maps chat_history_view, where each row is keyed by conversation. A row carries the external
 * flag, queue number, sender, provider name and XChatType, participant contact data, a message
 * with its send time, the chat name, participant groups and source. Entity Framework Core fills it
 * from the view through the attributes shown.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using _BRIVOLIA.Reports.Enums;

namespace _BRIVOLIA.Reports.Models;

[Table("chat_history_view")]
public class XChatHistoryView
{
    [Key] [Column("conversation_id")]  public required int         ConversationId        { get; set; }
    [Column("is_external")]            public required bool        IsExternal            { get; set; }
    [Column("queue_number")]           public          string?     QueueNumber           { get; set; }
    [Column("from_no")]                public          string?     FromNo                { get; set; }
    [Column("from_name")]              public          string?     FromName              { get; set; }
    [Column("provider_name")]          public          string?     ProviderName          { get; set; }
    /// <summary>
    /// ProviderType reads provider_type into the nullable XChatType enum and is null when the view
    /// has no value.
    /// </summary>
    [Column("provider_type")]          public          XChatType?  ProviderType          { get; set; }
    [Column("participant_ip")]         public          string?     ParticipantIp         { get; set; }
    [Column("participant_phone")]      public          string?     ParticipantPhone      { get; set; }
    [Column("participant_email")]      public          string?     ParticipantEmail      { get; set; }
    /// <summary>
    /// TimeSent is a non-nullable DateTimeOffset, so a null time_sent in the view cannot be loaded
    /// into this property.
    /// </summary>
    [Column("time_sent")]              public          DateTimeOffset TimeSent           { get; set; }
    [Column("message")]                public          string?        Message            { get; set; }
    [Column("chat_name")]              public          string?        ChatName           { get; set; }
    /// <summary>
    /// Through Npgsql a string[] binds to a PostgreSQL array column. A null array stays null, and
    /// an empty array becomes an empty string[].
    /// </summary>
    [Column("participants_grp_array")] public          string[]?      ParticipantsGroupsArray { get; set; }
    [Column("source")]                 public          string?        Source             { get; set; }
}
