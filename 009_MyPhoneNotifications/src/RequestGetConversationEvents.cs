/*
 * Defines the protobuf-net contracts for paging through a conversation's chat events, for asking
 * that a conversation be refreshed, and for the reply that carries the events back. A caller fills
 * a request with a conversation id and an offset/count window, and the serializer writes each
 * non-null property under its numbered field. The reply is a single ResponseConversationEvents
 * whose list holds one ConversationEvent per message, each with its own nested sender. None of
 * these types holds logic: they share no state and need no call order beyond being filled before
 * serialization.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using ProtoBuf;

namespace MyPhone.Notifications
{
  /// <summary>
  /// All three properties are optional nullable ints: a null is not written at all, so a receiver
  /// can tell "not sent" from an explicit 0. Nothing here checks that Offset or Count are
  /// non-negative.
  /// </summary>
  [ProtoContract(Name = "RequestGetConversationEvents")]
  public class RequestGetConversationEvents : IExtensible
  {
    private int? _IdConversation;
    private int? _Offset;
    private int? _Count;

    [ProtoMember(1, IsRequired = false, Name = @"IdConversation", DataFormat = DataFormat.TwosComplement)]
    [DefaultValue(null)]
    public int? IdConversation
    {
      get { return this._IdConversation; }
      set { this._IdConversation = value; }
    }

    /// <summary>
    /// TwosComplement is plain varint encoding: an Offset of 300 goes out as the two bytes 0xAC
    /// 0x02, while any negative value costs ten bytes.
    /// </summary>
    [ProtoMember(2, IsRequired = false, Name = @"Offset", DataFormat = DataFormat.TwosComplement)]
    [DefaultValue(null)]
    public int? Offset
    {
      get { return this._Offset; }
      set { this._Offset = value; }
    }

    [ProtoMember(3, IsRequired = false, Name = @"Count", DataFormat = DataFormat.TwosComplement)]
    [DefaultValue(null)]
    public int? Count
    {
      get { return this._Count; }
      set { this._Count = value; }
    }

    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  /// <summary>
  /// Same field numbers and types as RequestGetConversationEvents, so the bytes are identical; only
  /// the contract name differs, which matters for schema generation and for the receiver picking
  /// the handler.
  /// </summary>
  [ProtoContract(Name = "RequestGetQMConversationEvents")]
  public class RequestGetQMConversationEvents : IExtensible
  {
    private int? _IdConversation;
    private int? _Offset;
    private int? _Count;

    [ProtoMember(1, IsRequired = false, Name = @"IdConversation", DataFormat = DataFormat.TwosComplement)]
    [DefaultValue(null)]
    public int? IdConversation
    {
      get { return this._IdConversation; }
      set { this._IdConversation = value; }
    }

    [ProtoMember(2, IsRequired = false, Name = @"Offset", DataFormat = DataFormat.TwosComplement)]
    [DefaultValue(null)]
    public int? Offset
    {
      get { return this._Offset; }
      set { this._Offset = value; }
    }

    [ProtoMember(3, IsRequired = false, Name = @"Count", DataFormat = DataFormat.TwosComplement)]
    [DefaultValue(null)]
    public int? Count
    {
      get { return this._Count; }
      set { this._Count = value; }
    }

    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = "ResponseConversationEvents")]
  public class ResponseConversationEvents : IExtensible
  {
    /// <summary>
    /// Created once and never replaced, which is why the property has no setter: callers and the
    /// deserializer add to this instance, and an empty list puts no bytes on the wire.
    /// </summary>
    private readonly List<ConversationEvent> _Events = new List<ConversationEvent>();

    [ProtoMember(1, Name = @"Events", DataFormat = DataFormat.Default)]
    public List<ConversationEvent> Events => this._Events;

    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = "ConversationEvent")]
  public class ConversationEvent : IExtensible
  {
    private int? _IdMessage;
    /// <summary>
    /// A non-nullable DateTime, so when field 2 is absent from the input it keeps DateTime.MinValue
    /// rather than null.
    /// </summary>
    private DateTime _TimeSent;
    private ChatMessageType? _MessageType;
    private ChatRecipient _Sender;
    private string _Message;

    [ProtoMember(1, IsRequired = false, Name = @"IdMessage", DataFormat = DataFormat.TwosComplement)]
    [DefaultValue(null)]
    public int? IdMessage
    {
      get { return this._IdMessage; }
      set { this._IdMessage = value; }
    }

    [ProtoMember(2, IsRequired = false, Name = @"TimeSent", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public DateTime TimeSent
    {
      get { return this._TimeSent; }
      set { this._TimeSent = value; }
    }

    [ProtoMember(3, IsRequired = false, Name = @"MessageType", DataFormat = DataFormat.TwosComplement)]
    [DefaultValue(null)]
    public ChatMessageType? MessageType
    {
      get { return this._MessageType; }
      set { this._MessageType = value; }
    }

    /// <summary>
    /// Sender is a nested ChatRecipient message written as its own length-prefixed field; when it
    /// is null, field 4 is left out.
    /// </summary>
    [ProtoMember(4, IsRequired = false, Name = @"Sender", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public ChatRecipient Sender
    {
      get { return this._Sender; }
      set { this._Sender = value; }
    }

    [ProtoMember(5, IsRequired = false, Name = @"Message", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public string Message
    {
      get { return this._Message; }
      set { this._Message = value; }
    }

    /// <summary>
    /// Holds any fields whose numbers this class does not declare, so a message read from a newer
    /// peer and written again keeps them; the extension is created only when createIfMissing is
    /// true.
    /// </summary>
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = "RequestRefreshConversation")]
  public class RequestRefreshConversation : IExtensible
  {
    private int? _IdConversation;

    [ProtoMember(1, IsRequired = false, Name = @"IdConversation", DataFormat = DataFormat.TwosComplement)]
    [DefaultValue(null)]
    public int? IdConversation
    {
      get { return this._IdConversation; }
      set { this._IdConversation = value; }
    }

    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }
}
