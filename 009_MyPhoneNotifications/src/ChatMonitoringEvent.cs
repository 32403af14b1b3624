/*
 * Carries one live chat monitoring update: a changed conversation, a closed anonymous session, a
 * typing notice or a new ChatMessage, each as an optional nested message. ToString lists all four,
 * one per line.
 */
using System.ComponentModel;
using ProtoBuf;

namespace MyPhone.Notifications;

[ProtoContract(Name = @"ChatMonitoringEvent")]
public class ChatMonitoringEvent : IExtensible
{
    public override string ToString()
    {
        // Uses \r\n on every platform; unset members print as empty text, and set ones use their
        // own ToString, so OnNewMessage shows ChatMessage's one-line summary.
        return $"ChatMonitoringEvent. OnCloseConversation = {OnCloseConversation}\r\n" +
               $"OnConversationChanged = {OnConversationChanged}\r\n" + $"OnNewMessage = {OnNewMessage}\r\n" +
               $"OnTyping = {OnTyping}";
    }
    private ResponseConversationInfo _OnConversationChanged;

    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name = @"OnConversationChanged",
        DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public ResponseConversationInfo OnConversationChanged
    {
        get { return _OnConversationChanged; }
        set { _OnConversationChanged = value; }
    }

    private AnonymousSessionClosed _OnCloseConversation;

    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name = @"OnCloseConversation",
        DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public AnonymousSessionClosed OnCloseConversation
    {
        get { return _OnCloseConversation; }
        set { _OnCloseConversation = value; }
    }

    private ChatTyping _OnTyping;

    /// <summary>
    /// Tags jump from 2 to 5; data under tags 3 and 4 has no property and is kept in the extension
    /// object.
    /// </summary>
    [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name = @"OnTyping",
        DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public ChatTyping OnTyping
    {
        get { return _OnTyping; }
        set { _OnTyping = value; }
    }

    private ChatMessage _OnNewMessage;

    [global::ProtoBuf.ProtoMember(6, IsRequired = false, Name = @"OnNewMessage",
        DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public ChatMessage OnNewMessage
    {
        get { return _OnNewMessage; }
        set { _OnNewMessage = value; }
    }

    /// <summary>
    /// Keeps undeclared fields so they round-trip; created only when GetExtensionObject is asked to
    /// create it.
    /// </summary>
    private IExtension extensionObject;

    IExtension IExtensible.GetExtensionObject(bool createIfMissing)
    {
        return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
    }
}
