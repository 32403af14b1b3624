/*
 * Defines the call quality report message. One QualityReport per call holds a call identifier, an
 * overall Summary grade, a transcoding flag, an optional MOS score and up to two nested LegReport
 * messages, one per party. protobuf-net reads the ProtoContract and ProtoMember attributes to map
 * each property to a numbered wire field. Nested LegReports travel as length-prefixed sub-messages
 * inside the parent. No state is shared and no call order is needed: a caller fills properties and
 * serializes, or deserializes and reads them.
 */
using System;
using ProtoBuf;
using System.ComponentModel;
namespace MyPhone.Notifications {
  /// <summary>
  /// The numbers in each ProtoMember are the wire identity of the fields, so renumbering a member
  /// breaks exchange with peers built against the old numbers; the contract Name is the message
  /// name protobuf-net uses for this type in generated schemas.
  /// </summary>
  [global::ProtoBuf.ProtoContractAttribute(Name=@"QualityReport")]
  public class QualityReport : global::ProtoBuf.IExtensible {
    /// <summary>
    /// Backing fields are nullable so an unset value can be told apart from zero or false after
    /// deserialization; a field absent from the input stays null.
    /// </summary>
    private int? _CallID;
    /// <summary>
    /// IsRequired makes protobuf-net write CallID even when it holds 0, which an optional member
    /// would omit; TwosComplement writes it as a plain varint, so a negative id takes ten bytes.
    /// </summary>
    [global::ProtoBuf.ProtoMemberAttribute(1, IsRequired = true, Name=@"CallID", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public int? CallID {
      get { return _CallID; }
      set { _CallID = value; }
    }
    /// <summary>
    /// Summary is an enum written as its underlying integer, so renumbering members of Quality
    /// changes what the other side decodes.
    /// </summary>
    private Quality? _Summary;
    [global::ProtoBuf.ProtoMemberAttribute(2, IsRequired = true, Name=@"Summary", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public Quality? Summary {
      get { return _Summary; }
      set { _Summary = value; }
    }
    /// <summary>
    /// Party1 and Party2 are optional: when null nothing is written for tags 3 and 4, and a reader
    /// that receives neither keeps both null, so consumers must check for null before reading leg
    /// data.
    /// </summary>
    private QualityReport.LegReport _Party1 = null;
    [global::ProtoBuf.ProtoMemberAttribute(3, IsRequired = false, Name=@"Party1", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public QualityReport.LegReport Party1 {
      get { return _Party1; }
      set { _Party1 = value; }
    }
    private QualityReport.LegReport _Party2 = null;
    [global::ProtoBuf.ProtoMemberAttribute(4, IsRequired = false, Name=@"Party2", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public QualityReport.LegReport Party2 {
      get { return _Party2; }
      set { _Party2 = value; }
    }
    /// <summary>
    /// Required, so false is still written as a varint 0 rather than left off the wire.
    /// </summary>
    private bool? _Transcoding;
    [global::ProtoBuf.ProtoMemberAttribute(5, IsRequired = true, Name=@"Transcoding", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public bool? Transcoding {
      get { return _Transcoding; }
      set { _Transcoding = value; }
    }
    /// <summary>
    /// FixedSize writes the float as four bytes; null omits tag 6, so a missing score reads back as
    /// null rather than 0.
    /// </summary>
    private float? _MOS = null;
    [global::ProtoBuf.ProtoMemberAttribute(6, IsRequired = false, Name=@"MOS", DataFormat = global::ProtoBuf.DataFormat.FixedSize)]
    [global::System.ComponentModel.DefaultValue(null)]
    public float? MOS {
      get { return _MOS; }
      set { _MOS = value; }
    }
    /// <summary>
    /// Holds fields whose numbers this class does not know; protobuf-net stores them here while
    /// reading and writes them back when the object is serialized again, so a message passed
    /// through unchanged keeps data added by a newer peer.
    /// </summary>
    private global::ProtoBuf.IExtension extensionObject;
    /// <summary>
    /// The store is created only when createIfMissing is true; the ref lets the helper assign the
    /// new store into extensionObject.
    /// </summary>
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
    /// <summary>
    /// One party's side of the call: Number, UserAgent and Codec are required tags, while every
    /// measurement is optional and stays null when the sender omitted it.
    /// </summary>
    [global::ProtoBuf.ProtoContractAttribute(Name=@"LegReport")]
    public class LegReport : global::ProtoBuf.IExtensible {
      private string _Number;
      [global::ProtoBuf.ProtoMemberAttribute(1, IsRequired = true, Name=@"Number", DataFormat = global::ProtoBuf.DataFormat.Default)]
      public string Number {
        get { return _Number; }
        set { _Number = value; }
      }
      private string _UserAgent;
      [global::ProtoBuf.ProtoMemberAttribute(2, IsRequired = true, Name=@"UserAgent", DataFormat = global::ProtoBuf.DataFormat.Default)]
      public string UserAgent {
        get { return _UserAgent; }
        set { _UserAgent = value; }
      }
      private string _Address = null;
      [global::ProtoBuf.ProtoMemberAttribute(3, IsRequired = false, Name=@"Address", DataFormat = global::ProtoBuf.DataFormat.Default)]
      [global::System.ComponentModel.DefaultValue(null)]
      public string Address {
        get { return _Address; }
        set { _Address = value; }
      }
      private MSEndpointType? _Type = null;
      [global::ProtoBuf.ProtoMemberAttribute(4, IsRequired = false, Name=@"Type", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
      [global::System.ComponentModel.DefaultValue(null)]
      public MSEndpointType? Type {
        get { return _Type; }
        set { _Type = value; }
      }
      private string _Codec;
      [global::ProtoBuf.ProtoMemberAttribute(5, IsRequired = true, Name=@"Codec", DataFormat = global::ProtoBuf.DataFormat.Default)]
      public string Codec {
        get { return _Codec; }
        set { _Codec = value; }
      }
      /// <summary>
      /// MOSFromPBX and MOSToPBX, like the Rx and Tx groups below, pair the same measure for the
      /// two directions; each member is independent and may be present without its counterpart.
      /// </summary>
      private float? _MOSFromPBX = null;
      [global::ProtoBuf.ProtoMemberAttribute(6, IsRequired = false, Name=@"MOSFromPBX", DataFormat = global::ProtoBuf.DataFormat.FixedSize)]
      [global::System.ComponentModel.DefaultValue(null)]
      public float? MOSFromPBX {
        get { return _MOSFromPBX; }
        set { _MOSFromPBX = value; }
      }
      private float? _RTT = null;
      [global::ProtoBuf.ProtoMemberAttribute(7, IsRequired = false, Name=@"RTT", DataFormat = global::ProtoBuf.DataFormat.FixedSize)]
      [global::System.ComponentModel.DefaultValue(null)]
      public float? RTT {
        get { return _RTT; }
        set { _RTT = value; }
      }
      private float? _RxJitter = null;
      [global::ProtoBuf.ProtoMemberAttribute(8, IsRequired = false, Name=@"RxJitter", DataFormat = global::ProtoBuf.DataFormat.FixedSize)]
      [global::System.ComponentModel.DefaultValue(null)]
      public float? RxJitter {
        get { return _RxJitter; }
        set { _RxJitter = value; }
      }
      private float? _RxLost = null;
      [global::ProtoBuf.ProtoMemberAttribute(9, IsRequired = false, Name=@"RxLost", DataFormat = global::ProtoBuf.DataFormat.FixedSize)]
      [global::System.ComponentModel.DefaultValue(null)]
      public float? RxLost {
        get { return _RxLost; }
        set { _RxLost = value; }
      }
      /// <summary>
      /// Packet counts are ints written as varints, unlike the float loss and jitter values, which
      /// always take four bytes each.
      /// </summary>
      private int? _RxPackets = null;
      [global::ProtoBuf.ProtoMemberAttribute(10, IsRequired = false, Name=@"RxPackets", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
      [global::System.ComponentModel.DefaultValue(null)]
      public int? RxPackets {
        get { return _RxPackets; }
        set { _RxPackets = value; }
      }
      private float? _MOSToPBX = null;
      [global::ProtoBuf.ProtoMemberAttribute(11, IsRequired = false, Name=@"MOSToPBX", DataFormat = global::ProtoBuf.DataFormat.FixedSize)]
      [global::System.ComponentModel.DefaultValue(null)]
      public float? MOSToPBX {
        get { return _MOSToPBX; }
        set { _MOSToPBX = value; }
      }
      private float? _TxJitter = null;
      [global::ProtoBuf.ProtoMemberAttribute(12, IsRequired = false, Name=@"TxJitter", DataFormat = global::ProtoBuf.DataFormat.FixedSize)]
      [global::System.ComponentModel.DefaultValue(null)]
      public float? TxJitter {
        get { return _TxJitter; }
        set { _TxJitter = value; }
      }
      private float? _TxLost = null;
      [global::ProtoBuf.ProtoMemberAttribute(13, IsRequired = false, Name=@"TxLost", DataFormat = global::ProtoBuf.DataFormat.FixedSize)]
      [global::System.ComponentModel.DefaultValue(null)]
      public float? TxLost {
        get { return _TxLost; }
        set { _TxLost = value; }
      }
      private int? _TxPackets = null;
      [global::ProtoBuf.ProtoMemberAttribute(14, IsRequired = false, Name=@"TxPackets", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
      [global::System.ComponentModel.DefaultValue(null)]
      public int? TxPackets {
        get { return _TxPackets; }
        set { _TxPackets = value; }
      }
      private int? _TxBursts = null;
      [global::ProtoBuf.ProtoMemberAttribute(15, IsRequired = false, Name=@"TxBursts", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
      [global::System.ComponentModel.DefaultValue(null)]
      public int? TxBursts {
        get { return _TxBursts; }
        set { _TxBursts = value; }
      }
      private int? _TxBurstLen = null;
      [global::ProtoBuf.ProtoMemberAttribute(16, IsRequired = false, Name=@"TxBurstLen", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
      [global::System.ComponentModel.DefaultValue(null)]
      public int? TxBurstLen {
        get { return _TxBurstLen; }
        set { _TxBurstLen = value; }
      }
      private int? _Duration = null;
      [global::ProtoBuf.ProtoMemberAttribute(17, IsRequired = false, Name=@"Duration", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
      [global::System.ComponentModel.DefaultValue(null)]
      public int? Duration {
        get { return _Duration; }
        set { _Duration = value; }
      }
      /// <summary>
      /// TunnelAddress holds tag 18, the highest number in use; any new member needs a number not
      /// already taken in this class.
      /// </summary>
      private string _TunnelAddress = null;
      [global::ProtoBuf.ProtoMemberAttribute(18, IsRequired = false, Name=@"TunnelAddress", DataFormat = global::ProtoBuf.DataFormat.Default)]
      [global::System.ComponentModel.DefaultValue(null)]
      public string TunnelAddress {
        get { return _TunnelAddress; }
        set { _TunnelAddress = value; }
      }
      private global::ProtoBuf.IExtension extensionObject;
      global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
        => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
    }
  
  }
  
}
