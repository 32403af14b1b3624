/*
 * Describes a change to one call group's routing as a protobuf-net message: which group it is, its
 * name and language, which hours mode is in force and when an override expires, plus a forwarding
 * destination, a prompt and a disable flag for each of the opened-hours, break-time, closed-hours
 * and custom cases. Every member except IdGroup is optional and nullable or a reference, so a
 * sender fills only the parts it means to send and the rest stay off the wire. Fields this
 * contract does not know are kept in the extension object and written back out when the message is
 * serialized again.
 */
namespace MyPhone.Notifications
{
  [global::ProtoBuf.ProtoContract(Name = @"RequestUpdateGroup")]
  public class RequestUpdateGroup : global::ProtoBuf.IExtensible
  {

    private int? _IdGroup;

    /// <summary>
    /// Field 1 is marked required, so protobuf-net writes it even when the value is 0, but as an
    /// int? it still writes nothing while null. TwosComplement is the plain varint form, in which a
    /// negative id takes ten bytes on the wire.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name = @"IdGroup", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public int? IdGroup
    {
      get {
        return _IdGroup;
      }
      set {
        _IdGroup = value;
      }
    }

    /// <summary>
    /// Field numbers, not property names, identify members on the wire: a property can be renamed
    /// freely, but changing or reusing a number breaks messages already exchanged with peers.
    /// </summary>
    private string _Name;
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name = @"Name", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string Name
    {
      get {
        return _Name;
      }
      set {
        _Name = value;
      }
    }

    private string _Language;
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name = @"Language", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string Language
    {
      get {
        return _Language;
      }
      set {
        _Language = value;
      }
    }

    /// <summary>
    /// The hours mode travels as the enum's underlying integer in field 4, so changing the numeric
    /// values of GroupHoursMode members changes what existing peers read.
    /// </summary>
    private GroupHoursMode? _CurrentGroupHours;
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name = @"CurrentGroupHours", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public GroupHoursMode? CurrentGroupHours
    {
      get {
        return _CurrentGroupHours;
      }
      set {
        _CurrentGroupHours = value;
      }
    }

    /// <summary>
    /// Unlike the nullable members, this DateTime cannot be null: a message decoded without field 5
    /// leaves it at DateTime.MinValue, so a reader cannot tell an absent expiry from that value.
    /// </summary>
    private System.DateTime _OverrideExpiresAt;
    [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name = @"OverrideExpiresAt", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public System.DateTime OverrideExpiresAt
    {
      get {
        return _OverrideExpiresAt;
      }
      set {
        _OverrideExpiresAt = value;
      }
    }

    /// <summary>
    /// Each of the four ForwardDestination members, fields 6 to 9, is a nested message, and a null
    /// one leaves its field out entirely.
    /// </summary>
    private ForwardDestination _OpenedHoursOperator;
    [global::ProtoBuf.ProtoMember(6, IsRequired = false, Name = @"OpenedHoursOperator", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ForwardDestination OpenedHoursOperator
    {
      get {
        return _OpenedHoursOperator;
      }
      set {
        _OpenedHoursOperator = value;
      }
    }

    private ForwardDestination _BreakTimeOperator;
    [global::ProtoBuf.ProtoMember(7, IsRequired = false, Name = @"BreakTimeOperator", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ForwardDestination BreakTimeOperator
    {
      get {
        return _BreakTimeOperator;
      }
      set {
        _BreakTimeOperator = value;
      }
    }

    private ForwardDestination _ClosedHoursOperator;
    [global::ProtoBuf.ProtoMember(8, IsRequired = false, Name = @"ClosedHoursOperator", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ForwardDestination ClosedHoursOperator
    {
      get {
        return _ClosedHoursOperator;
      }
      set {
        _ClosedHoursOperator = value;
      }
    }

    private ForwardDestination _CustomOperator;
    [global::ProtoBuf.ProtoMember(9, IsRequired = false, Name = @"CustomOperator", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ForwardDestination CustomOperator
    {
      get {
        return _CustomOperator;
      }
      set {
        _CustomOperator = value;
      }
    }

    /// <summary>
    /// The four prompt strings, fields 10 to 13, pair by name with the four operators above and the
    /// four Disable flags below. Each is independent on the wire, so nothing here makes a prompt
    /// and its flag travel together.
    /// </summary>
    private string _OpenedHoursPrompt;
    [global::ProtoBuf.ProtoMember(10, IsRequired = false, Name = @"OpenedHoursPrompt", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string OpenedHoursPrompt
    {
      get {
        return _OpenedHoursPrompt;
      }
      set {
        _OpenedHoursPrompt = value;
      }
    }

    private string _ClosedHoursPrompt;
    [global::ProtoBuf.ProtoMember(11, IsRequired = false, Name = @"ClosedHoursPrompt", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string ClosedHoursPrompt
    {
      get {
        return _ClosedHoursPrompt;
      }
      set {
        _ClosedHoursPrompt = value;
      }
    }

    private string _BreakTimePrompt;
    [global::ProtoBuf.ProtoMember(12, IsRequired = false, Name = @"BreakTimePrompt", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string BreakTimePrompt
    {
      get {
        return _BreakTimePrompt;
      }
      set {
        _BreakTimePrompt = value;
      }
    }

    private string _CustomPrompt;
    [global::ProtoBuf.ProtoMember(13, IsRequired = false, Name = @"CustomPrompt", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string CustomPrompt
    {
      get {
        return _CustomPrompt;
      }
      set {
        _CustomPrompt = value;
      }
    }

    /// <summary>
    /// bool? gives three states: true and false are written and null is not, so a receiver can tell
    /// a flag left unset from one set to false.
    /// </summary>
    private bool? _DisableCustomPrompt;
    [global::ProtoBuf.ProtoMember(14, IsRequired = false, Name = @"DisableCustomPrompt", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public bool? DisableCustomPrompt
    {
      get {
        return _DisableCustomPrompt;
      }
      set {
        _DisableCustomPrompt = value;
      }
    }

    private bool? _DisableOpenedHoursPrompt;
    [global::ProtoBuf.ProtoMember(15, IsRequired = false, Name = @"DisableOpenedHoursPrompt", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public bool? DisableOpenedHoursPrompt
    {
      get {
        return _DisableOpenedHoursPrompt;
      }
      set {
        _DisableOpenedHoursPrompt = value;
      }
    }

    private bool? _DisableClosedHoursPrompt;
    [global::ProtoBuf.ProtoMember(16, IsRequired = false, Name = @"DisableClosedHoursPrompt", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public bool? DisableClosedHoursPrompt
    {
      get {
        return _DisableClosedHoursPrompt;
      }
      set {
        _DisableClosedHoursPrompt = value;
      }
    }

    private bool? _DisableBreakTimePrompt;
    [global::ProtoBuf.ProtoMember(17, IsRequired = false, Name = @"DisableBreakTimePrompt", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public bool? DisableBreakTimePrompt
    {
      get {
        return _DisableBreakTimePrompt;
      }
      set {
        _DisableBreakTimePrompt = value;
      }
    }

    /// <summary>
    /// Holds fields this contract does not know. GetExtensionObject creates it only when called
    /// with createIfMissing true, so a message without unknown fields carries no extra object.
    /// </summary>
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);

    [global::ProtoBuf.ProtoMember(18, IsRequired = false, Name = @"GroupName")]
    public string GroupName { get; set; }

    [global::ProtoBuf.ProtoMember(19, IsRequired = false, Name = @"OfflineBehaviour")]
    public int? OfflineBehaviour { get; set; }

    [global::ProtoBuf.ProtoMember(20, IsRequired = false, Name = @"DoNotDisturb")]
    public bool? DoNotDisturb { get; set; }

    [global::ProtoBuf.ProtoMember(21, IsRequired = false, Name = @"OutsideOfficeHours")]
    public bool? OutsideOfficeHours { get; set; }

    [global::ProtoBuf.ProtoMember(22, IsRequired = false, Name = @"MaxCallCount")]
    public int? MaxCallCount { get; set; }

    [global::ProtoBuf.ProtoMember(23, IsRequired = false, Name = @"MaxCallCountHandling")]
    public int? MaxCallCountHandling { get; set; }

    [global::ProtoBuf.ProtoMember(24, IsRequired = false, Name = @"ActionBusyDst")]
    public string ActionBusyDst { get; set; }

    [global::ProtoBuf.ProtoMember(25, IsRequired = false, Name = @"ActionNoanswerDst")]
    public string ActionNoanswerDst { get; set; }

    [global::ProtoBuf.ProtoMember(26, IsRequired = false, Name = @"ActionUserincontrol")]
    public bool? ActionUserincontrol { get; set; }

    [global::ProtoBuf.ProtoMember(27, IsRequired = false, Name = @"PrimaryFM")]
    public ForwardDestination PrimaryFM { get; set; }

    [global::ProtoBuf.ProtoMember(28, IsRequired = false, Name = @"SecondaryFM")]
    public ForwardDestination SecondaryFM { get; set; }

    [global::ProtoBuf.ProtoMember(29, IsRequired = false, Name = @"NoAnswerAction")]
    public ForwardDestination NoAnswerAction { get; set; }

    [global::ProtoBuf.ProtoMember(30, IsRequired = false, Name = @"BusyAction")]
    public ForwardDestination BusyAction { get; set; }

    [global::ProtoBuf.ProtoMember(31, IsRequired = false, Name = @"OutsideOfficeHoursAction")]
    public ForwardDestination OutsideOfficeHoursAction { get; set; }

    [global::ProtoBuf.ProtoMember(32, Name = @"Content")]
    public List<string> Content { get; set; } = new List<string>();
  }
}
