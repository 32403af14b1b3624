/*
 * Defines the protobuf-net message contracts for change notifications, in two shapes. Every
 * message starts with a required Action at tag 1. Entity messages (Group, GroupId,
 * CallParticipant, Call, ConferenceParticipant, WebRtcInboundRule) add a required Id at tag 2 and
 * optional detail fields. List wrappers (VoiceMails, GroupMembers, GroupIds, CallParticipants,
 * LocalConnections, Calls) hold one entity type as a repeated Items field at tag 2, and Group
 * nests a GroupMembers list. protobuf-net reads and writes everything through the properties, and
 * any tag a class does not declare is kept in that class's extension object and written back out.
 */
using System;

namespace MyPhone.Notifications
{
#if !MYPHONESERVER // 049 declares this type again (its copy is built)
  /// <summary>
  /// Pairs one Action with a list of VoiceMail entries. The wire format identifies fields only by
  /// tag number, not by the Name strings, so members can be renamed but tags must stay fixed for
  /// existing peers to keep reading each other.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name=@"VoiceMails")]
  public class VoiceMails : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// Nullable backing field, so an action that was never set stays null instead of reading as the
    /// enum's first value.
    /// </summary>
    private Nullable<ActionType> _Action;
    /// <summary>
    /// IsRequired makes protobuf-net write tag 1 even when the value equals the enum's default.
    /// TwosComplement sends the enum as a plain varint, so a negative enum value would take ten
    /// bytes on the wire.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"Action", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public Nullable<ActionType> Action
    {
      get { return _Action; }
      set { _Action = value; }
    }

    /// <summary>
    /// Created eagerly and readonly, so Items is never null. With no setter, protobuf-net adds each
    /// decoded entry into this same list; deserializing into an already filled instance therefore
    /// appends rather than replaces.
    /// </summary>
    private readonly global::System.Collections.Generic.List<VoiceMail> _Items = new global::System.Collections.Generic.List<VoiceMail>();
    /// <summary>
    /// A repeated field of sub-messages: each entry is written as its own length-prefixed tag 2
    /// record. An empty list writes nothing and reads back as an empty list.
    /// </summary>
    [global::ProtoBuf.ProtoMember(2, Name=@"Items", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<VoiceMail> Items
    {
      get { return _Items; }
    }

    /// <summary>
    /// Stays null until protobuf-net meets a tag this class does not declare. The data from such
    /// tags is held here so that reserializing the object writes it back out instead of dropping
    /// it.
    /// </summary>
    private global::ProtoBuf.IExtension extensionObject;
    /// <summary>
    /// Delegates to Extensible.GetExtensionObject through a ref to the field. With createIfMissing
    /// false it returns the current holder, possibly null, without allocating. With true it creates
    /// a holder, stores it in the field and returns it.
    /// </summary>
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);

    /// <summary>
    /// Builds a multi-line text for logs: a header line with the action, then one line per item in
    /// list order. For example, a set Action and two items give three lines, each ending in a line
    /// break.
    /// </summary>
    public override string ToString()
    {
      var sb = new System.Text.StringBuilder();
      // A null Action interpolates as an empty string, so the line then ends right after the
      // equals sign.
      sb.AppendLine($"VoiceMails.Action={Action}");
      // An empty Items list leaves the header as the only line. Each entry contributes whatever
      // its own ToString returns, followed by a line break.
      foreach (var x in Items) sb.AppendLine(x.ToString());
      return sb.ToString();
    }
  }
#endif

#if !MYPHONESERVER // 049 declares this type again (its copy is built)
  /// <summary>
  /// Same shape as VoiceMails but with GroupMember entries. Group.Members carries it as a nested
  /// sub-message, and the nested copy has its own Action separate from the enclosing Group's
  /// Action. There is no ToString override here, so logging shows only the type name.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name=@"GroupMembers")]
  public class GroupMembers : global::ProtoBuf.IExtensible
  {
    private Nullable<ActionType> _Action;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"Action", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public Nullable<ActionType> Action
    {
      get { return _Action; }
      set { _Action = value; }
    }

    /// <summary>
    /// Readonly and never null; protobuf-net appends decoded members here, one tag 2 record per
    /// entry.
    /// </summary>
    private readonly global::System.Collections.Generic.List<GroupMember> _Items = new global::System.Collections.Generic.List<GroupMember>();
    [global::ProtoBuf.ProtoMember(2, Name=@"Items", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<GroupMember> Items
    {
      get { return _Items; }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
#endif

#if !MYPHONESERVER // 049 declares this type again (its copy is built)
  /// <summary>
  /// One group entity: the required Action and Id, then optional name, member list, language, hours
  /// mode, an override expiry, four ForwardDestination sub-messages, four prompt strings, four
  /// prompt-disable flags and AllowCallService. Every optional field is omitted from the wire when
  /// unset, so a receiver sees only the fields the sender filled in.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name=@"Group")]
  public class Group : global::ProtoBuf.IExtensible
  {
    private Nullable<ActionType> _Action;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"Action", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public Nullable<ActionType> Action
    {
      get { return _Action; }
      set { _Action = value; }
    }

    /// <summary>
    /// Required at tag 2 and sent as a varint; a negative Id would cost ten bytes, while 0 to 127
    /// fits in one.
    /// </summary>
    private Nullable<int> _Id;
    [global::ProtoBuf.ProtoMember(2, IsRequired = true, Name=@"Id", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public Nullable<int> Id
    {
      get { return _Id; }
      set { _Id = value; }
    }

    private string _Name;
    /// <summary>
    /// Tags jump from 3 to 5: tag 4 is not declared in this class, so data arriving with tag 4
    /// lands in the extension object. Giving a new member tag 4 would change how such data is read.
    /// DefaultValue(null) makes protobuf-net skip writing a null Name, while an empty string is
    /// still written.
    /// </summary>
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"Name", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string Name
    {
      get { return _Name; }
      set { _Name = value; }
    }

    /// <summary>
    /// Null means the group carries no member list and nothing is written for tag 5. When set, it
    /// is encoded as a nested message holding its own required Action and its Items.
    /// </summary>
    private GroupMembers _Members;
    [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name=@"Members", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public GroupMembers Members
    {
      get { return _Members; }
      set { _Members = value; }
    }

    /// <summary>
    /// A plain optional string at tag 6, written only when not null.
    /// </summary>
    private string _Language;
    [global::ProtoBuf.ProtoMember(6, IsRequired = false, Name=@"Language", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string Language
    {
      get { return _Language; }
      set { _Language = value; }
    }

    /// <summary>
    /// Nullable so an absent tag 7 reads back as null rather than as the enum's zero value. When
    /// set, it is sent as a varint.
    /// </summary>
    private Nullable<GroupHoursMode> _CurrentGroupHours;
    [global::ProtoBuf.ProtoMember(7, IsRequired = false, Name=@"CurrentGroupHours", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public Nullable<GroupHoursMode> CurrentGroupHours
    {
      get { return _CurrentGroupHours; }
      set { _CurrentGroupHours = value; }
    }

    /// <summary>
    /// DateTime is a value type, so if tag 8 is absent this keeps default(DateTime), which is
    /// DateTime.MinValue. A reader cannot tell a value that was never sent apart from a real
    /// DateTime.MinValue.
    /// </summary>
    private DateTime _OverrideExpiresAt;
    [global::ProtoBuf.ProtoMember(8, IsRequired = false, Name=@"OverrideExpiresAt", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public DateTime OverrideExpiresAt
    {
      get { return _OverrideExpiresAt; }
      set { _OverrideExpiresAt = value; }
    }

    /// <summary>
    /// Tags 9 to 12 hold four independent ForwardDestination sub-messages. Each one is null when
    /// its tag is absent and is written only when set.
    /// </summary>
    private ForwardDestination _OpenedHoursOperator;
    [global::ProtoBuf.ProtoMember(9, IsRequired = false, Name=@"OpenedHoursOperator", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ForwardDestination OpenedHoursOperator
    {
      get { return _OpenedHoursOperator; }
      set { _OpenedHoursOperator = value; }
    }

    private ForwardDestination _BreakTimeOperator;
    [global::ProtoBuf.ProtoMember(10, IsRequired = false, Name=@"BreakTimeOperator", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ForwardDestination BreakTimeOperator
    {
      get { return _BreakTimeOperator; }
      set { _BreakTimeOperator = value; }
    }

    private ForwardDestination _ClosedHoursOperator;
    [global::ProtoBuf.ProtoMember(11, IsRequired = false, Name=@"ClosedHoursOperator", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ForwardDestination ClosedHoursOperator
    {
      get { return _ClosedHoursOperator; }
      set { _ClosedHoursOperator = value; }
    }

    private ForwardDestination _CustomOperator;
    [global::ProtoBuf.ProtoMember(12, IsRequired = false, Name=@"CustomOperator", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ForwardDestination CustomOperator
    {
      get { return _CustomOperator; }
      set { _CustomOperator = value; }
    }

    /// <summary>
    /// Tags 13 to 16 are four optional prompt strings, each omitted from the wire when null.
    /// </summary>
    private string _OpenedHoursPrompt;
    [global::ProtoBuf.ProtoMember(13, IsRequired = false, Name=@"OpenedHoursPrompt", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string OpenedHoursPrompt
    {
      get { return _OpenedHoursPrompt; }
      set { _OpenedHoursPrompt = value; }
    }

    private string _ClosedHoursPrompt;
    [global::ProtoBuf.ProtoMember(14, IsRequired = false, Name=@"ClosedHoursPrompt", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string ClosedHoursPrompt
    {
      get { return _ClosedHoursPrompt; }
      set { _ClosedHoursPrompt = value; }
    }

    private string _BreakTimePrompt;
    [global::ProtoBuf.ProtoMember(15, IsRequired = false, Name=@"BreakTimePrompt", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string BreakTimePrompt
    {
      get { return _BreakTimePrompt; }
      set { _BreakTimePrompt = value; }
    }

    private string _CustomPrompt;
    [global::ProtoBuf.ProtoMember(16, IsRequired = false, Name=@"CustomPrompt", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string CustomPrompt
    {
      get { return _CustomPrompt; }
      set { _CustomPrompt = value; }
    }

    /// <summary>
    /// Tags 17 to 20 are tri-state flags: null is not written at all, while false is written
    /// explicitly, because false differs from the declared default of null. Code reading them must
    /// decide how to treat null.
    /// </summary>
    private Nullable<bool> _DisableCustomPrompt;
    [global::ProtoBuf.ProtoMember(17, IsRequired = false, Name=@"DisableCustomPrompt", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public Nullable<bool> DisableCustomPrompt
    {
      get { return _DisableCustomPrompt; }
      set { _DisableCustomPrompt = value; }
    }

    private Nullable<bool> _DisableOpenedHoursPrompt;
    [global::ProtoBuf.ProtoMember(18, IsRequired = false, Name=@"DisableOpenedHoursPrompt", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public Nullable<bool> DisableOpenedHoursPrompt
    {
      get { return _DisableOpenedHoursPrompt; }
      set { _DisableOpenedHoursPrompt = value; }
    }

    private Nullable<bool> _DisableClosedHoursPrompt;
    [global::ProtoBuf.ProtoMember(19, IsRequired = false, Name=@"DisableClosedHoursPrompt", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public Nullable<bool> DisableClosedHoursPrompt
    {
      get { return _DisableClosedHoursPrompt; }
      set { _DisableClosedHoursPrompt = value; }
    }

    private Nullable<bool> _DisableBreakTimePrompt;
    [global::ProtoBuf.ProtoMember(20, IsRequired = false, Name=@"DisableBreakTimePrompt", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public Nullable<bool> DisableBreakTimePrompt
    {
      get { return _DisableBreakTimePrompt; }
      set { _DisableBreakTimePrompt = value; }
    }

    /// <summary>
    /// Tag 21 is the highest tag declared in this class; tags 1 to 21 are in use except 4.
    /// </summary>
    private Nullable<bool> _AllowCallService;
    [global::ProtoBuf.ProtoMember(21, IsRequired = false, Name=@"AllowCallService", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public Nullable<bool> AllowCallService
    {
      get { return _AllowCallService; }
      set { _AllowCallService = value; }
    }

    /// <summary>
    /// Keeps the data from undeclared tags, including tag 4, so it is re-emitted when the group is
    /// serialized again.
    /// </summary>
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
#endif

#if !MYPHONESERVER // 049 declares this type again (its copy is built)
  /// <summary>
  /// One group entry for a member: the required Action and Id, an optional Name, tri-state
  /// permission flags at tags 4 to 11, 14 and 15, and RoleName and Number strings at tags 12 and
  /// 13. It is the element type carried by GroupIds.Items.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name=@"GroupId")]
  public class GroupId : global::ProtoBuf.IExtensible
  {
    private Nullable<ActionType> _Action;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"Action", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public Nullable<ActionType> Action
    {
      get { return _Action; }
      set { _Action = value; }
    }

    /// <summary>
    /// Required at tag 2 and sent as a varint, like every Id in these contracts.
    /// </summary>
    private Nullable<int> _Id;
    [global::ProtoBuf.ProtoMember(2, IsRequired = true, Name=@"Id", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public Nullable<int> Id
    {
      get { return _Id; }
      set { _Id = value; }
    }

    private string _Name;
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"Name", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string Name
    {
      get { return _Name; }
      set { _Name = value; }
    }

    /// <summary>
    /// Like the other bool? flags here, null is omitted from the wire and reads back as null, so
    /// receivers can tell an unsent flag apart from an explicit false.
    /// </summary>
    private Nullable<bool> _AllowChangePresence;
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"AllowChangePresence", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public Nullable<bool> AllowChangePresence
    {
      get { return _AllowChangePresence; }
      set { _AllowChangePresence = value; }
    }

    private Nullable<bool> _ShowGroupMembers;
    [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name=@"ShowGroupMembers", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public Nullable<bool> ShowGroupMembers
    {
      get { return _ShowGroupMembers; }
      set { _ShowGroupMembers = value; }
    }

    private Nullable<bool> _ShowGroupCalls;
    [global::ProtoBuf.ProtoMember(6, IsRequired = false, Name=@"ShowGroupCalls", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public Nullable<bool> ShowGroupCalls
    {
      get { return _ShowGroupCalls; }
      set { _ShowGroupCalls = value; }
    }

    private Nullable<bool> _ShowMyPresence;
    [global::ProtoBuf.ProtoMember(7, IsRequired = false, Name=@"ShowMyPresence", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public Nullable<bool> ShowMyPresence
    {
      get { return _ShowMyPresence; }
      set { _ShowMyPresence = value; }
    }

    private Nullable<bool> _ShowMyCalls;
    [global::ProtoBuf.ProtoMember(8, IsRequired = false, Name=@"ShowMyCalls", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public Nullable<bool> ShowMyCalls
    {
      get { return _ShowMyCalls; }
      set { _ShowMyCalls = value; }
    }

    private Nullable<bool> _PerformOperations;
    [global::ProtoBuf.ProtoMember(9, IsRequired = false, Name=@"PerformOperations", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public Nullable<bool> PerformOperations
    {
      get { return _PerformOperations; }
      set { _PerformOperations = value; }
    }

    private Nullable<bool> _AssignClearOperations;
    [global::ProtoBuf.ProtoMember(10, IsRequired = false, Name=@"AssignClearOperations", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public Nullable<bool> AssignClearOperations
    {
      get { return _AssignClearOperations; }
      set { _AssignClearOperations = value; }
    }

    private Nullable<bool> _AllowToManageCompanyBook;
    [global::ProtoBuf.ProtoMember(11, IsRequired = false, Name=@"AllowToManageCompanyBook", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public Nullable<bool> AllowToManageCompanyBook
    {
      get { return _AllowToManageCompanyBook; }
      set { _AllowToManageCompanyBook = value; }
    }

    /// <summary>
    /// The optional strings at tags 12 and 13 sit between the flag blocks. Only null skips writing
    /// them; an empty string is still sent.
    /// </summary>
    private string _RoleName;
    [global::ProtoBuf.ProtoMember(12, IsRequired = false, Name=@"RoleName", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string RoleName
    {
      get { return _RoleName; }
      set { _RoleName = value; }
    }

    private string _Number;
    [global::ProtoBuf.ProtoMember(13, IsRequired = false, Name=@"Number", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string Number
    {
      get { return _Number; }
      set { _Number = value; }
    }

    /// <summary>
    /// Tags 14 and 15 continue the flag set after the two strings and follow the same
    /// null-means-absent rule.
    /// </summary>
    private Nullable<bool> _IsPrimaryGroup;
    [global::ProtoBuf.ProtoMember(14, IsRequired = false, Name=@"IsPrimaryGroup", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public Nullable<bool> IsPrimaryGroup
    {
      get { return _IsPrimaryGroup; }
      set { _IsPrimaryGroup = value; }
    }

    private Nullable<bool> _CanSeeGroupRecordings;
    [global::ProtoBuf.ProtoMember(15, IsRequired = false, Name=@"CanSeeGroupRecordings", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public Nullable<bool> CanSeeGroupRecordings
    {
      get { return _CanSeeGroupRecordings; }
      set { _CanSeeGroupRecordings = value; }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
#endif

#if !MYPHONESERVER // 049 declares this type again (its copy is built)
  /// <summary>
  /// Wraps a list of GroupId entries under one Action. Each entry also carries its own required
  /// Action.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name=@"GroupIds")]
  public class GroupIds : global::ProtoBuf.IExtensible
  {
    private Nullable<ActionType> _Action;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"Action", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public Nullable<ActionType> Action
    {
      get { return _Action; }
      set { _Action = value; }
    }

    /// <summary>
    /// Readonly and never null; decoded GroupId entries are appended here in the order they arrive
    /// on the wire.
    /// </summary>
    private readonly global::System.Collections.Generic.List<GroupId> _Items = new global::System.Collections.Generic.List<GroupId>();
    [global::ProtoBuf.ProtoMember(2, Name=@"Items", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<GroupId> Items
    {
      get { return _Items; }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
#endif

  /// <summary>
  /// One call participant: the required Action and Id plus optional CallerName and CallerID strings
  /// at tags 3 and 4, each written only when not null.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name=@"CallParticipant")]
  public class CallParticipant : global::ProtoBuf.IExtensible
  {
    private Nullable<ActionType> _Action;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"Action", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public Nullable<ActionType> Action
    {
      get { return _Action; }
      set { _Action = value; }
    }

    /// <summary>
    /// Required at tag 2 and sent as a varint.
    /// </summary>
    private Nullable<int> _Id;
    [global::ProtoBuf.ProtoMember(2, IsRequired = true, Name=@"Id", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public Nullable<int> Id
    {
      get { return _Id; }
      set { _Id = value; }
    }

    private string _CallerName;
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"CallerName", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string CallerName
    {
      get { return _CallerName; }
      set { _CallerName = value; }
    }

    private string _CallerID;
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"CallerID", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string CallerID
    {
      get { return _CallerID; }
      set { _CallerID = value; }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

  /// <summary>
  /// Wraps CallParticipant entries under one Action; the list is readonly, filled in by appending,
  /// and empty when tag 2 is absent.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name=@"CallParticipants")]
  public class CallParticipants : global::ProtoBuf.IExtensible
  {
    private Nullable<ActionType> _Action;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"Action", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public Nullable<ActionType> Action
    {
      get { return _Action; }
      set { _Action = value; }
    }

    /// <summary>
    /// Each participant is written as its own tag 2 sub-message record.
    /// </summary>
    private readonly global::System.Collections.Generic.List<CallParticipant> _Items = new global::System.Collections.Generic.List<CallParticipant>();
    [global::ProtoBuf.ProtoMember(2, Name=@"Items", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<CallParticipant> Items
    {
      get { return _Items; }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }

#if !MYPHONESERVER // 049 declares this type again (its copy is built)
  /// <summary>
  /// Wraps LocalConnection entries under one Action, in the same shape as the other list wrappers.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name=@"LocalConnections")]
  public class LocalConnections : global::ProtoBuf.IExtensible
  {
    private Nullable<ActionType> _Action;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"Action", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public Nullable<ActionType> Action
    {
      get { return _Action; }
      set { _Action = value; }
    }

    /// <summary>
    /// Readonly and never null; deserialization adds to this list instead of swapping in a new one.
    /// </summary>
    private readonly global::System.Collections.Generic.List<LocalConnection> _Items = new global::System.Collections.Generic.List<LocalConnection>();
    [global::ProtoBuf.ProtoMember(2, Name=@"Items", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<LocalConnection> Items
    {
      get { return _Items; }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
#endif

#if !MYPHONESERVER // 049 declares this type again (its copy is built)
  /// <summary>
  /// One call: the required Action and Id, the Owner, TalkingTo and RoutingTo strings, and the
  /// StartedAt and AnsweredAt times. Tag 3 is not declared, so data carrying tag 3 goes to the
  /// extension object, and assigning tag 3 to a new member would change how such data is read.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name=@"Call")]
  public class Call : global::ProtoBuf.IExtensible
  {
    private Nullable<ActionType> _Action;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"Action", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public Nullable<ActionType> Action
    {
      get { return _Action; }
      set { _Action = value; }
    }

    private Nullable<int> _Id;
    [global::ProtoBuf.ProtoMember(2, IsRequired = true, Name=@"Id", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public Nullable<int> Id
    {
      get { return _Id; }
      set { _Id = value; }
    }

    /// <summary>
    /// Tags 4 to 6 are optional strings, each skipped on the wire when null.
    /// </summary>
    private string _Owner;
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"Owner", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string Owner
    {
      get { return _Owner; }
      set { _Owner = value; }
    }

    private string _TalkingTo;
    [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name=@"TalkingTo", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string TalkingTo
    {
      get { return _TalkingTo; }
      set { _TalkingTo = value; }
    }

    private string _RoutingTo;
    [global::ProtoBuf.ProtoMember(6, IsRequired = false, Name=@"RoutingTo", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string RoutingTo
    {
      get { return _RoutingTo; }
      set { _RoutingTo = value; }
    }

    /// <summary>
    /// DateTime cannot be null, so an absent tag 7 leaves DateTime.MinValue. DefaultValue(null)
    /// never equals a DateTime, so a set StartedAt, including DateTime.MinValue, is always eligible
    /// to be written.
    /// </summary>
    private DateTime _StartedAt;
    [global::ProtoBuf.ProtoMember(7, IsRequired = false, Name=@"StartedAt", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public DateTime StartedAt
    {
      get { return _StartedAt; }
      set { _StartedAt = value; }
    }

    /// <summary>
    /// The same rule holds for tag 8: if nothing was received, AnsweredAt reads as
    /// DateTime.MinValue, and that value is the only sign that it was absent.
    /// </summary>
    private DateTime _AnsweredAt;
    [global::ProtoBuf.ProtoMember(8, IsRequired = false, Name=@"AnsweredAt", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public DateTime AnsweredAt
    {
      get { return _AnsweredAt; }
      set { _AnsweredAt = value; }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
#endif

#if !MYPHONESERVER // 049 declares this type again (its copy is built)
  /// <summary>
  /// Wraps Call entries under one Action, with a readonly Items list that is filled by appending.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name=@"Calls")]
  public class Calls : global::ProtoBuf.IExtensible
  {
    private Nullable<ActionType> _Action;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"Action", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public Nullable<ActionType> Action
    {
      get { return _Action; }
      set { _Action = value; }
    }

    /// <summary>
    /// Each Call is written as a separate tag 2 record; an empty list writes nothing.
    /// </summary>
    private readonly global::System.Collections.Generic.List<Call> _Items = new global::System.Collections.Generic.List<Call>();
    [global::ProtoBuf.ProtoMember(2, Name=@"Items", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<Call> Items
    {
      get { return _Items; }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
#endif

#if !MYPHONESERVER // 049 declares this type again (its copy is built)
  /// <summary>
  /// One conference participant: the required Action and Id, optional Number and DisplayName
  /// strings, and an optional Status enum.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name=@"ConferenceParticipant")]
  public class ConferenceParticipant : global::ProtoBuf.IExtensible
  {
    private Nullable<ActionType> _Action;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"Action", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public Nullable<ActionType> Action
    {
      get { return _Action; }
      set { _Action = value; }
    }

    private Nullable<int> _Id;
    [global::ProtoBuf.ProtoMember(2, IsRequired = true, Name=@"Id", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public Nullable<int> Id
    {
      get { return _Id; }
      set { _Id = value; }
    }

    private string _Number;
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"Number", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string Number
    {
      get { return _Number; }
      set { _Number = value; }
    }

    private string _DisplayName;
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"DisplayName", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string DisplayName
    {
      get { return _DisplayName; }
      set { _DisplayName = value; }
    }

    /// <summary>
    /// Nullable, so an absent tag 5 reads as null instead of the enum's zero value; when set, it is
    /// written as a varint.
    /// </summary>
    private Nullable<ConferenceParticipantStatus> _Status;
    [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name=@"Status", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public Nullable<ConferenceParticipantStatus> Status
    {
      get { return _Status; }
      set { _Status = value; }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
#endif

#if !MYPHONESERVER // 049 declares this type again (its copy is built)
  /// <summary>
  /// One inbound web-call rule: the required Action and Id, a tri-state IsEnabled flag, and the DID
  /// and CallUrl strings. Its ToString gives a one-line text for logs.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name=@"WebRtcInboundRule")]
  public class WebRtcInboundRule : global::ProtoBuf.IExtensible
  {
    private Nullable<ActionType> _Action;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"Action", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public Nullable<ActionType> Action
    {
      get { return _Action; }
      set { _Action = value; }
    }

    private Nullable<int> _Id;
    [global::ProtoBuf.ProtoMember(2, IsRequired = true, Name=@"Id", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public Nullable<int> Id
    {
      get { return _Id; }
      set { _Id = value; }
    }

    /// <summary>
    /// Null is not written and reads back as null, which stays distinct from an explicit false on
    /// the wire, though ToString prints both the same way.
    /// </summary>
    private Nullable<bool> _IsEnabled;
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"IsEnabled", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public Nullable<bool> IsEnabled
    {
      get { return _IsEnabled; }
      set { _IsEnabled = value; }
    }

    /// <summary>
    /// Optional strings at tags 4 and 5, each written only when not null.
    /// </summary>
    private string _DID;
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"DID", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string DID
    {
      get { return _DID; }
      set { _DID = value; }
    }

    private string _CallUrl;
    [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name=@"CallUrl", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string CallUrl
    {
      get { return _CallUrl; }
      set { _CallUrl = value; }
    }

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);

    /// <summary>
    /// Builds one line from IsEnabled, DID and CallUrl only; Action and Id are left out. For
    /// example, IsEnabled null, DID "100" and CallUrl null give "IsEnabled: False, DID: 100,
    /// CallUrl: &lt;null&gt;", because a null flag is printed as false and null strings as the
    /// literal &lt;null&gt;.
    /// </summary>
    public override string ToString()
    {
      return $"IsEnabled: {IsEnabled ?? false}, DID: {DID ?? "<null>"}, CallUrl: {CallUrl ?? "<null>"}";
    }
  }
#endif
}
