/*
 * Maps chat_messages_history_view, one row per message, keyed by message_id and grouped by
 * conversation_id. It gives the sender's IP, name, number, phone, email and PBX, plus the message
 * text, send time, recipients and participant groups. Entity Framework Core fills it from the view
 * through the attributes shown.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace _BRIVOLIA.Reports.Models;

[Table("chat_messages_history_view")]
public class XChatMessagesHistoryView
{
    /// <summary>
    /// Rows here are keyed per message, while XChatHistoryView is keyed per conversation;
    /// ConversationId links a message to that view's key.
    /// </summary>
    [Key] [Column("message_id")]         public required int         MessageId                { get; set; }
    [Column("conversation_id")]          public required int         ConversationId           { get; set; }
    [Column("is_external")]              public required bool        IsExternal               { get; set; }
    [Column("queue_number")]             public          string?     QueueNumber              { get; set; }
    [Column("sender_participant_ip")]    public          string?     SenderParticipantIp      { get; set; }
    [Column("sender_participant_name")]  public          string?     SenderParticipantName    { get; set; }
    [Column("sender_participant_no")]    public          string?     SenderParticipantNo      { get; set; }
    [Column("sender_participant_phone")] public          string?     SenderParticipantPhone   { get; set; }
    [Column("sender_participant_email")] public          string?     SenderParticipantEmail   { get; set; }
    [Column("sender_participant_pbx")]   public          string?     SenderParticipantPbx     { get; set; }
    [Column("message")]                  public          string?     Message                  { get; set; }
    /// <summary>
    /// As in XChatHistoryView, a null time_sent cannot be loaded into the non-nullable TimeSent.
    /// </summary>
    [Column("time_sent")]                public          DateTimeOffset TimeSent              { get; set; }
    /// <summary>
    /// Recipients is one string while participant groups come as an array, so any code that splits
    /// recipients relies on the view's text format.
    /// </summary>
    [Column("recipients")]               public          string?     Recipients               { get; set; }
    [Column("participants_grp_array")]   public          string[]?   ParticipantsGroupsArray  { get; set; }
}
