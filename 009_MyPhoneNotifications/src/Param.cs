/*
 * Defines the protobuf-net contracts for meeting rows and their documents, polls, meeting state
 * notices, closing a meeting, forwarding a chat message, asking whether an IP address is blocked,
 * and listing a contact's earlier calls and chats. The types nest: Param is a name/value pair
 * reused by WmBridgeParameters and by each WmPolling's Fields. MeetingRows and WmPollings wrap
 * lists of rows that each carry their own ActionType next to the wrapper's. Every type keeps an
 * extension object so unknown fields survive a read-and-write round trip. Field numbers are the
 * wire identity of each value, so renumbering or reusing one breaks compatibility with peers
 * already deployed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using ProtoBuf;

namespace MyPhone.Notifications
{
  /// <summary>
  /// A generic name/value pair; a list of them stands in for an open-ended set of settings without
  /// changing the contract.
  /// </summary>
  [ProtoContract(Name = "Param")]
  public class Param : IExtensible
  {
    private string _Name;
    private string _Value;

    /// <summary>
    /// The only member here marked IsRequired, so protobuf-net treats Name as required rather than
    /// optional; Value may be null and is then omitted.
    /// </summary>
    [ProtoMember(1, IsRequired = true, Name = @"Name", DataFormat = DataFormat.Default)]
    public string Name
    {
      get { return this._Name; }
      set { this._Name = value; }
    }

    [ProtoMember(2, IsRequired = false, Name = @"Value", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public string Value
    {
      get { return this._Value; }
      set { this._Value = value; }
    }

    /// <summary>
    /// Stores unrecognized field numbers read from the stream so they are written back unchanged;
    /// it stays null until something asks with createIfMissing set.
    /// </summary>
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = "WmBridgeParameters")]
  public class WmBridgeParameters : IExtensible
  {
    /// <summary>
    /// A repeated field read in order: two Params with the same Name are both kept, and nothing
    /// merges or deduplicates them.
    /// </summary>
    private readonly List<Param> _Parameters = new List<Param>();

    [ProtoMember(1, Name = @"Parameters", DataFormat = DataFormat.Default)]
    public List<Param> Parameters => this._Parameters;

    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

#if !MYPHONESERVER // 049 declares this type again (its copy is built)
  /// <summary>
  /// One meeting described by twelve optional fields plus a required Action; when it sits in
  /// MeetingRows, each row carries its own Action alongside the wrapper's Action.
  /// </summary>
  [ProtoContract(Name = "MeetingRow")]
  public class MeetingRow : IExtensible
  {
    private ActionType? _Action;
    private int? _Id;
    private string _Name;
    private string _Description;
    private string _Pin;
    private string _Target;
    private DateTime _StartAt;
    private DateTime _EndAt;
    private string _MeetingObject;
    private int? _MeetingType;
    private string _Documents;
    private string _UniqueName;

    /// <summary>
    /// Declared nullable yet marked IsRequired, so the serializer treats field 1 as required while
    /// C# code can still leave it null.
    /// </summary>
    [ProtoMember(1, IsRequired = true, Name = @"Action", DataFormat = DataFormat.TwosComplement)]
    public ActionType? Action
    {
      get { return this._Action; }
      set { this._Action = value; }
    }

    [ProtoMember(2, IsRequired = false, Name = @"Id", DataFormat = DataFormat.TwosComplement)]
    [DefaultValue(null)]
    public int? Id
    {
      get { return this._Id; }
      set { this._Id = value; }
    }

    [ProtoMember(3, IsRequired = false, Name = @"Name", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public string Name
    {
      get { return this._Name; }
      set { this._Name = value; }
    }

    [ProtoMember(4, IsRequired = false, Name = @"Description", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public string Description
    {
      get { return this._Description; }
      set { this._Description = value; }
    }

    [ProtoMember(5, IsRequired = false, Name = @"Pin", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public string Pin
    {
      get { return this._Pin; }
      set { this._Pin = value; }
    }

    [ProtoMember(6, IsRequired = false, Name = @"Target", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public string Target
    {
      get { return this._Target; }
      set { this._Target = value; }
    }

    /// <summary>
    /// StartAt and EndAt are non-nullable, so an absent field leaves DateTime.MinValue; nothing
    /// here checks that EndAt falls after StartAt.
    /// </summary>
    [ProtoMember(7, IsRequired = false, Name = @"StartAt", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public DateTime StartAt
    {
      get { return this._StartAt; }
      set { this._StartAt = value; }
    }

    [ProtoMember(8, IsRequired = false, Name = @"EndAt", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public DateTime EndAt
    {
      get { return this._EndAt; }
      set { this._EndAt = value; }
    }

    [ProtoMember(9, IsRequired = false, Name = @"MeetingObject", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public string MeetingObject
    {
      get { return this._MeetingObject; }
      set { this._MeetingObject = value; }
    }

    /// <summary>
    /// Carried as a bare int rather than an enum, so any value the peer sends is accepted as is.
    /// </summary>
    [ProtoMember(10, IsRequired = false, Name = @"MeetingType", DataFormat = DataFormat.TwosComplement)]
    [DefaultValue(null)]
    public int? MeetingType
    {
      get { return this._MeetingType; }
      set { this._MeetingType = value; }
    }

    /// <summary>
    /// Documents is one string field and not a list, so any structure inside it is up to the sender
    /// and receiver.
    /// </summary>
    [ProtoMember(11, IsRequired = false, Name = @"Documents", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public string Documents
    {
      get { return this._Documents; }
      set { this._Documents = value; }
    }

    [ProtoMember(12, IsRequired = false, Name = @"UniqueName", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public string UniqueName
    {
      get { return this._UniqueName; }
      set { this._UniqueName = value; }
    }

    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }
#endif

  /// <summary>
  /// Sends only a meeting's Id and its new Documents string, without the rest of the MeetingRow; Id
  /// is marked required, while a null Documents is omitted from the output.
  /// </summary>
  [ProtoContract(Name = "RequestUpdateMeetingDocuments")]
  public class RequestUpdateMeetingDocuments : IExtensible
  {
    private int? _Id;
    private string _Documents;

    [ProtoMember(1, IsRequired = true, Name = @"Id", DataFormat = DataFormat.TwosComplement)]
    public int? Id
    {
      get { return this._Id; }
      set { this._Id = value; }
    }

    [ProtoMember(2, IsRequired = false, Name = @"Documents", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public string Documents
    {
      get { return this._Documents; }
      set { this._Documents = value; }
    }

    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = "MeetingRows")]
  public class MeetingRows : IExtensible
  {
    private ActionType? _Action;
    /// <summary>
    /// Rows are written as repeated field 2 after the Action in field 1; an empty Rows list writes
    /// only the Action.
    /// </summary>
    private readonly List<MeetingRow> _Rows = new List<MeetingRow>();

    [ProtoMember(1, IsRequired = true, Name = @"Action", DataFormat = DataFormat.TwosComplement)]
    public ActionType? Action
    {
      get { return this._Action; }
      set { this._Action = value; }
    }

    [ProtoMember(2, Name = @"Rows", DataFormat = DataFormat.Default)]
    public List<MeetingRow> Rows => this._Rows;

    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  /// <summary>
  /// Built like MeetingRows: one required Action and then a repeated list, here of WmPolling
  /// entries.
  /// </summary>
  [ProtoContract(Name = "WmPollings")]
  public class WmPollings : IExtensible
  {
    private ActionType? _Action;
    private readonly List<WmPolling> _Pollings = new List<WmPolling>();

    [ProtoMember(1, IsRequired = true, Name = @"Action", DataFormat = DataFormat.TwosComplement)]
    public ActionType? Action
    {
      get { return this._Action; }
      set { this._Action = value; }
    }

    [ProtoMember(2, Name = @"Pollings", DataFormat = DataFormat.Default)]
    public List<WmPolling> Pollings => this._Pollings;

    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

#if !MYPHONESERVER // 049 declares this type again (its copy is built)
  [ProtoContract(Name = "WmPolling")]
  public class WmPolling : IExtensible
  {
    private ActionType? _Action;
    private int? _Id;
    private string _Name;
    private string _Owner;
    private readonly List<Param> _Fields = new List<Param>();

    [ProtoMember(1, IsRequired = true, Name = @"Action", DataFormat = DataFormat.TwosComplement)]
    public ActionType? Action
    {
      get { return this._Action; }
      set { this._Action = value; }
    }

    /// <summary>
    /// Unlike MeetingRow, a poll's Id is marked required, so every WmPolling identifies which poll
    /// it is.
    /// </summary>
    [ProtoMember(2, IsRequired = true, Name = @"Id", DataFormat = DataFormat.TwosComplement)]
    public int? Id
    {
      get { return this._Id; }
      set { this._Id = value; }
    }

    [ProtoMember(3, IsRequired = false, Name = @"Name", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public string Name
    {
      get { return this._Name; }
      set { this._Name = value; }
    }

    [ProtoMember(4, IsRequired = false, Name = @"Owner", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public string Owner
    {
      get { return this._Owner; }
      set { this._Owner = value; }
    }

    /// <summary>
    /// Reuses Param, so a poll's fields are an ordered list of name/value pairs rather than fixed
    /// properties.
    /// </summary>
    [ProtoMember(5, Name = @"Fields", DataFormat = DataFormat.Default)]
    public List<Param> Fields => this._Fields;

    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }
#endif

  /// <summary>
  /// Id, State and IsQuickMeeting are all optional; State is a bare int whose values this contract
  /// does not restrict.
  /// </summary>
  [ProtoContract(Name = "MeetingStateNotification")]
  public class MeetingStateNotification : IExtensible
  {
    private ActionType? _Action;
    private int? _Id;
    private int? _State;
    private bool? _IsQuickMeeting;

    [ProtoMember(1, IsRequired = true, Name = @"Action", DataFormat = DataFormat.TwosComplement)]
    public ActionType? Action
    {
      get { return this._Action; }
      set { this._Action = value; }
    }

    [ProtoMember(2, IsRequired = false, Name = @"Id", DataFormat = DataFormat.TwosComplement)]
    [DefaultValue(null)]
    public int? Id
    {
      get { return this._Id; }
      set { this._Id = value; }
    }

    [ProtoMember(3, IsRequired = false, Name = @"State", DataFormat = DataFormat.TwosComplement)]
    [DefaultValue(null)]
    public int? State
    {
      get { return this._State; }
      set { this._State = value; }
    }

    /// <summary>
    /// A nullable bool gives three states on the wire: absent for null, otherwise a one-byte varint
    /// 0 or 1.
    /// </summary>
    [ProtoMember(4, IsRequired = false, Name = @"IsQuickMeeting", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public bool? IsQuickMeeting
    {
      get { return this._IsQuickMeeting; }
      set { this._IsQuickMeeting = value; }
    }

    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = "MeetingStateNotifications")]
  public class MeetingStateNotifications : IExtensible
  {
    /// <summary>
    /// Wraps a batch of state notices in one message; the list is owned by the instance and filled
    /// in place.
    /// </summary>
    private readonly List<MeetingStateNotification> _States = new List<MeetingStateNotification>();

    [ProtoMember(1, Name = @"States", DataFormat = DataFormat.Default)]
    public List<MeetingStateNotification> States => this._States;

    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = "RequestCloseMeeting")]
  public class RequestCloseMeeting : IExtensible
  {
    /// <summary>
    /// Unlike RequestUpdateMeetingDocuments, the Id here is optional, so a request with no Id still
    /// serializes.
    /// </summary>
    private int? _Id;

    [ProtoMember(1, IsRequired = false, Name = @"Id", DataFormat = DataFormat.TwosComplement)]
    [DefaultValue(null)]
    public int? Id
    {
      get { return this._Id; }
      set { this._Id = value; }
    }

    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = "RequestForwardChatMessage")]
  public class RequestForwardChatMessage : IExtensible
  {
    /// <summary>
    /// Pairs a source message id with a destination conversation id; either may be null and is then
    /// left out.
    /// </summary>
    private int? _SrcIdMessage;
    private int? _DstIdConversation;

    [ProtoMember(1, IsRequired = false, Name = @"SrcIdMessage", DataFormat = DataFormat.TwosComplement)]
    [DefaultValue(null)]
    public int? SrcIdMessage
    {
      get { return this._SrcIdMessage; }
      set { this._SrcIdMessage = value; }
    }

    [ProtoMember(2, IsRequired = false, Name = @"DstIdConversation", DataFormat = DataFormat.TwosComplement)]
    [DefaultValue(null)]
    public int? DstIdConversation
    {
      get { return this._DstIdConversation; }
      set { this._DstIdConversation = value; }
    }

    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = "RequestCheckIpBlocked")]
  public class RequestCheckIpBlocked : IExtensible
  {
    private string _IpAddress;

    [ProtoMember(1, IsRequired = false, Name = @"IpAddress", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public string IpAddress
    {
      get { return this._IpAddress; }
      set { this._IpAddress = value; }
    }

    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = "ResponseCheckIpBlocked")]
  public class ResponseCheckIpBlocked : IExtensible
  {
    /// <summary>
    /// Echoes the address next to the answer, so a reply can be matched to its request even when
    /// several checks are pending.
    /// </summary>
    private string _IpAddress;
    private bool? _IsBlocked;

    [ProtoMember(1, IsRequired = false, Name = @"IpAddress", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public string IpAddress
    {
      get { return this._IpAddress; }
      set { this._IpAddress = value; }
    }

    [ProtoMember(2, IsRequired = false, Name = @"IsBlocked", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public bool? IsBlocked
    {
      get { return this._IsBlocked; }
      set { this._IsBlocked = value; }
    }

    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = "RequestPreviousInteractions")]
  public class RequestPreviousInteractions : IExtensible
  {
    /// <summary>
    /// The contact is a nested message; when it is null, field 1 is omitted and the request has an
    /// empty body.
    /// </summary>
    private Contact _Contact;

    [ProtoMember(1, IsRequired = false, Name = @"Contact", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public Contact Contact
    {
      get { return this._Contact; }
      set { this._Contact = value; }
    }

    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = "InteractionDetails")]
  public class InteractionDetails : IExtensible
  {
    /// <summary>
    /// One earlier interaction: IsChat and IdConversation describe a chat, while CallType, Duration
    /// and the queue fields describe a call; all are optional, and no rule here ties them together.
    /// </summary>
    private bool? _IsChat;
    private int? _IdConversation;
    private Contact _LocalExtension;
    private DateTime _LastActivity;
    private CallHistoryType? _CallType;
    private int? _Duration;
    private string _QueueNumber;
    private string _QueueName;
    private bool? _IsTaken;

    [ProtoMember(1, IsRequired = false, Name = @"IsChat", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public bool? IsChat
    {
      get { return this._IsChat; }
      set { this._IsChat = value; }
    }

    [ProtoMember(2, IsRequired = false, Name = @"IdConversation", DataFormat = DataFormat.TwosComplement)]
    [DefaultValue(null)]
    public int? IdConversation
    {
      get { return this._IdConversation; }
      set { this._IdConversation = value; }
    }

    [ProtoMember(3, IsRequired = false, Name = @"LocalExtension", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public Contact LocalExtension
    {
      get { return this._LocalExtension; }
      set { this._LocalExtension = value; }
    }

    /// <summary>
    /// Non-nullable, so a missing field reads back as DateTime.MinValue.
    /// </summary>
    [ProtoMember(4, IsRequired = false, Name = @"LastActivity", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public DateTime LastActivity
    {
      get { return this._LastActivity; }
      set { this._LastActivity = value; }
    }

    [ProtoMember(5, IsRequired = false, Name = @"CallType", DataFormat = DataFormat.TwosComplement)]
    [DefaultValue(null)]
    public CallHistoryType? CallType
    {
      get { return this._CallType; }
      set { this._CallType = value; }
    }

    /// <summary>
    /// Carried as a plain int with no unit stated in the contract; a null is not written.
    /// </summary>
    [ProtoMember(6, IsRequired = false, Name = @"Duration", DataFormat = DataFormat.TwosComplement)]
    [DefaultValue(null)]
    public int? Duration
    {
      get { return this._Duration; }
      set { this._Duration = value; }
    }

    [ProtoMember(7, IsRequired = false, Name = @"QueueNumber", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public string QueueNumber
    {
      get { return this._QueueNumber; }
      set { this._QueueNumber = value; }
    }

    [ProtoMember(8, IsRequired = false, Name = @"QueueName", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public string QueueName
    {
      get { return this._QueueName; }
      set { this._QueueName = value; }
    }

    [ProtoMember(9, IsRequired = false, Name = @"IsTaken", DataFormat = DataFormat.Default)]
    [DefaultValue(null)]
    public bool? IsTaken
    {
      get { return this._IsTaken; }
      set { this._IsTaken = value; }
    }

    /// <summary>
    /// Same unknown-field store as on the other contracts, kept per instance.
    /// </summary>
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }
}
