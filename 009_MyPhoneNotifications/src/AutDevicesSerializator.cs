/*
 * Defines the protobuf-net message contracts this client exchanges for five areas: ending an
 * anonymous session, querying and deleting or archiving call recordings, rating chat
 * conversations, watching chat queues, and mapping external messaging providers to extensions and
 * groups. Each class is a plain data holder whose members are bound to fixed field tags. Messages
 * nest: a recordings query holds participant filters, a recordings reply holds recordings, each
 * recording holds participants, and a provider mapping wraps one provider description with lists
 * of extension and group identifiers. Every class also implements IExtensible, so fields this code
 * does not declare are kept rather than lost. No class depends on another being sent first.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
#pragma warning disable CS1591, CS0612, CS3021, IDE1006
namespace MyPhone.Notifications {
  /// <summary>
  /// Asks for an anonymous session to be ended, identified only by its session id string. IsHandled
  /// is a separate flag carried in the same message under tag 2.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name=@"RequestDisconnectAnonymous")]
  public class RequestDisconnectAnonymous : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// Sent as tag 1, a length-delimited UTF-8 string; while it is null the field is left out of
    /// the serialized bytes entirely.
    /// </summary>
    private string _SessionId;
    /// <summary>Získá nebo nastaví SessionId id</summary>
  [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name=@"SessionId", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string SessionId
    {
      get => _SessionId;
      set => _SessionId = value;
    }
    /// <summary>
    /// Nullable so that three states exist: null is not written at all, while false and true are
    /// each written as a one-byte varint under tag 2. A receiver can therefore tell "not set" apart
    /// from an explicit false.
    /// </summary>
    private bool? _IsHandled;
  /// <summary>Získá nebo nastaví Marker, že request je obsloužen</summary>
  [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"IsHandled", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public bool? IsHandled
    {
      get => _IsHandled;
      set => _IsHandled = value;
    }
    /// <summary>
    /// Backing store for unknown fields; it stays null until protobuf-net needs it, so a message
    /// with no unknown fields costs nothing extra.
    /// </summary>
    private global::ProtoBuf.IExtension extensionObject;
    /// <summary>
    /// Explicit IExtensible member that protobuf-net calls while reading and writing. With
    /// createIfMissing true it creates the store on first use, with false it may return null;
    /// fields read under tags this class does not map are parked here and written back out on
    /// re-serialization, so they survive a round trip.
    /// </summary>
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
  /// <summary>
  /// One party to a recorded call: its DN, caller id, display name, dialled DID number, an optional
  /// contact and an enum-typed DNType. Field numbering begins at 2, so anything arriving under tag
  /// 1 ends up in the extension store.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name=@"RecordingParticipant")]
  public class RecordingParticipant : global::ProtoBuf.IExtensible
  {
    private DnType? _DNType;
    /// <summary>
    /// The enum is written as the varint of its underlying integer, so renumbering DnType members
    /// would change the meaning of data already on the wire.
    /// </summary>
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"DNType", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public DnType? DNType
    {
      get => _DNType;
      set => _DNType = value;
    }

    /// <summary>
    /// Tag 3. All string members of this class are independent; any subset may be null and is then
    /// simply omitted.
    /// </summary>
    private string _DN;
    /// <summary>Číslo účastníka</summary>
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"DN", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string DN
    {
      get => _DN;
      set => _DN = value;
    }
    private string _CallerId;
    /// <summary>CallerId</summary>
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"CallerId", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string CallerId
    {
      get => _CallerId;
      set => _CallerId = value;
    }

    private string _DNName;
    /// <summary>Jméno účastníka</summary>
    [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name=@"DNName", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string DNName
    {
      get => _DNName;
      set => _DNName = value;
    }
    private string _DidNumber;
    /// <summary>Volané číslo</summary>
    [global::ProtoBuf.ProtoMember(6, IsRequired = false, Name=@"DidNumber", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string DidNumber
    {
      get => _DidNumber;
      set => _DidNumber = value;
    }
    /// <summary>
    /// A nested message written length-prefixed under tag 7; when null, no bytes are emitted for it
    /// and the receiver sees null.
    /// </summary>
    private Contact _CallerContact;
    /// <summary>Kontakt</summary>
    [global::ProtoBuf.ProtoMember(7, IsRequired = false, Name=@"CallerContact", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public Contact CallerContact
    {
      get => _CallerContact;
      set => _CallerContact = value;
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
  /// <summary>
  /// One recording as returned to the client: a required id, start and end times, the participants,
  /// an optional transcription text and two permission-style flags. Tags 2 and 8 are not mapped
  /// here, so values sent under them land in the extension store instead of any property.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name=@"RecordingData")]
  public class RecordingData : global::ProtoBuf.IExtensible
  {
    private int? _Id;
    /// <summary>
    /// IsRequired makes protobuf-net always write this field instead of skipping a default value,
    /// so an id of 0 is still sent. As a varint under tag 1, an id of 1 encodes as bytes 08 01 and
    /// an id of 300 as 08 AC 02.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"Id", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public int? Id
    {
      get => _Id;
      set => _Id = value;
    }

    /// <summary>
    /// Tag 3, a nested message; StartTime and EndTime are independent, so either can be null, and
    /// nothing here checks that the end follows the start.
    /// </summary>
    private Timestamp _StartTime;
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"StartTime", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public Timestamp StartTime
    {
      get => _StartTime;
      set => _StartTime = value;
    }
    private Timestamp _EndTime;
    /// <summary>Čas ukončení</summary>
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"EndTime", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public Timestamp EndTime
    {
      get => _EndTime;
      set => _EndTime = value;
    }
    /// <summary>
    /// Get-only and initialised empty, so it is never null; on deserialization protobuf-net appends
    /// each incoming tag-5 item to this list. Reading into an instance that already holds
    /// participants therefore adds to them rather than replacing them. An empty list writes no
    /// bytes.
    /// </summary>
    private readonly global::System.Collections.Generic.List<RecordingParticipant> _Participants = [];
  /// <summary>Účastníci</summary>
  [global::ProtoBuf.ProtoMember(5, Name=@"Participants", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<RecordingParticipant> Participants => _Participants;

    /// <summary>
    /// Tag 6, a plain string; null means no transcription was sent, while an empty string is
    /// written and arrives as empty.
    /// </summary>
    private string _Transcription;
    [global::ProtoBuf.ProtoMember(6, IsRequired = false, Name=@"Transcription", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string Transcription
    {
      get => _Transcription;
      set => _Transcription = value;
    }
    /// <summary>
    /// Nullable flag at tag 7; null is not sent, so only an explicit true or false reaches the
    /// other side.
    /// </summary>
    private bool? _IsArchived;
    /// <summary>Je nahrávka archivovaná?</summary>
    [global::ProtoBuf.ProtoMember(7, IsRequired = false, Name=@"IsArchived", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public bool? IsArchived
    {
      get => _IsArchived;
      set => _IsArchived = value;
    }

    /// <summary>
    /// Tag 9, nullable like IsArchived, so a reader must treat null separately from false.
    /// </summary>
    private bool? _CanDelete;
    /// <summary>Je možné nahrávku smazat?</summary>
    [global::ProtoBuf.ProtoMember(9, IsRequired = false, Name=@"CanDelete", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public bool? CanDelete
    {
      get => _CanDelete;
      set => _CanDelete = value;
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
  /// <summary>
  /// Reply to a recordings query: a single repeated field of RecordingData, where each element is
  /// written as its own tag-1 length-prefixed entry in list order.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name=@"ResponseRecordings")]
  public class ResponseRecordings : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// Never null; a reply with no matching recordings serializes to zero bytes and arrives as an
    /// empty list.
    /// </summary>
    private readonly global::System.Collections.Generic.List<RecordingData> _Records = [];
    [global::ProtoBuf.ProtoMember(1, Name=@"Records", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<RecordingData> Records => _Records;
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
  /// <summary>
  /// Three optional strings describing one side of a call for filtering; it is reused for the From,
  /// To and Filter members of RequestGetRecordings. Every member may be null, in which case it is
  /// not written.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name=@"ParticipantFilter")]
  public class ParticipantFilter : global::ProtoBuf.IExtensible
  {
    private string _DidNumber;
    /// <summary>Číslo volaného</summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name=@"DidNumber", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string DidNumber
    {
      get => _DidNumber;
      set => _DidNumber = value;
    }

    private string _DNName;
    /// <summary>Jméno</summary>
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"DNName", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string DNName
    {
      get => _DNName;
      set => _DNName = value;
    }
    private string _CallerId;
    /// <summary>Číslo volajícího</summary>
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"CallerId", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string CallerId
    {
      get => _CallerId;
      set => _CallerId = value;
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
  /// <summary>
  /// Query for recordings. Every member is nullable or a reference, so a caller sends only the
  /// criteria it sets: a time window, archived state, an internal-calls flag, paging values, three
  /// participant filters, a personal-only flag and transcription text. An instance with nothing set
  /// serializes to zero bytes.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name=@"RequestGetRecordings")]
  public class RequestGetRecordings : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// After and Before are independent nested messages under tags 1 and 2; either can be sent
    /// without the other.
    /// </summary>
    private Timestamp _After;
    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name=@"After", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public Timestamp After
    {
      get => _After;
      set => _After = value;
    }
    private Timestamp _Before;
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"Before", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public Timestamp Before
    {
      get => _Before;
      set => _Before = value;
    }
    private bool? _IsArchived;
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"IsArchived", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public bool? IsArchived
    {
      get => _IsArchived;
      set => _IsArchived = value;
    }

    /// <summary>
    /// Tag 4; null keeps the field off the wire, which differs from sending an explicit false.
    /// </summary>
    private bool? _InternalCallsOnly;
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"InternalCallsOnly", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public bool? InternalCallsOnly
    {
      get => _InternalCallsOnly;
      set => _InternalCallsOnly = value;
    }

    /// <summary>
    /// Varint under tag 5: values 0 to 127 take one byte after the key, 128 takes two, and a
    /// negative value such as -1 takes ten bytes in this encoding. Null means the field is absent,
    /// not zero.
    /// </summary>
    private int? _Offset;
    /// <summary>Kolik záznamů se má přeskočit</summary>
    [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name=@"Offset", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public int? Offset
    {
      get => _Offset;
      set => _Offset = value;
    }
    /// <summary>
    /// Tag 6 with the same varint rules as Offset; nothing in this class bounds it, so any int
    /// value, including zero or a negative one, can be sent.
    /// </summary>
    private int? _Limit;
    [global::ProtoBuf.ProtoMember(6, IsRequired = false, Name=@"Limit", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public int? Limit
    {
      get => _Limit;
      set => _Limit = value;
    }

    /// <summary>
    /// From, To and Filter share the ParticipantFilter type but sit under tags 7, 8 and 9, so the
    /// receiver tells them apart only by tag; swapping the numbers would swap their meaning.
    /// </summary>
    private ParticipantFilter _From;
    [global::ProtoBuf.ProtoMember(7, IsRequired = false, Name=@"From", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public ParticipantFilter From
    {
      get => _From;
      set => _From = value;
    }
    private ParticipantFilter _To;
    [global::ProtoBuf.ProtoMember(8, IsRequired = false, Name=@"To", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public ParticipantFilter To
    {
      get => _To;
      set => _To = value;
    }
    private ParticipantFilter _Filter;
    [global::ProtoBuf.ProtoMember(9, IsRequired = false, Name=@"Filter", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public ParticipantFilter Filter
    {
      get => _Filter;
      set => _Filter = value;
    }
    /// <summary>
    /// Tag 10; with tags above 15 the key would need two bytes, but 10 still fits in one.
    /// </summary>
    private bool? _PersonalOnly;
    [global::ProtoBuf.ProtoMember(10, IsRequired = false, Name=@"PersonalOnly", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public bool? PersonalOnly
    {
      get => _PersonalOnly;
      set => _PersonalOnly = value;
    }

    /// <summary>
    /// Tag 11, a free-text string sent as-is; null omits it.
    /// </summary>
    private string _Transcription;
    [global::ProtoBuf.ProtoMember(11, IsRequired = false, Name=@"Transcription", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string Transcription
    {
      get => _Transcription;
      set => _Transcription = value;
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
  /// <summary>
  /// Acts on one recording by id, with two separate nullable flags under tags 2 and 3. Nothing in
  /// this class stops both flags, or neither, from being set; the message just carries whatever
  /// combination the caller chose.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name=@"RequestDeleteRecording")]
  public class RequestDeleteRecording : global::ProtoBuf.IExtensible
  {
    private int? _Id;
    /// <summary>
    /// Always written because of IsRequired, so even id 0 reaches the receiver.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"Id", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public int? Id
    {
      get => _Id;
      set => _Id = value;
    }
    /// <summary>
    /// Nullable: only a set value is transmitted, and false is sent as an explicit byte.
    /// </summary>
    private bool? _Delete;
    /// <summary>Smazat</summary>
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"Delete", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public bool? Delete
    {
      get => _Delete;
      set => _Delete = value;
    }
    private bool? _Archive;
    /// <summary>Přesunout do archivu</summary>
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"Archive", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public bool? Archive
    {
      get => _Archive;
      set => _Archive = value;
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
  /// <summary>
  /// Shared rating payload: a conversation id, an integer rating and free-text comments. It is
  /// embedded unchanged in both RequestChatRating and NotificationChatRating, so a change to its
  /// tags affects both messages.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name=@"ChatRating")]
  public class ChatRating : global::ProtoBuf.IExtensible
  {
    private int? _IdConversation;
    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name=@"IdConversation", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public int? IdConversation
    {
      get => _IdConversation;
      set => _IdConversation = value;
    }

    private int? _Rating;
    /// <summary>
    /// Plain varint under tag 2; this class puts no range on the rating, so any int, negative
    /// values included, is carried.
    /// </summary>
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"Rating", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public int? Rating
    {
      get => _Rating;
      set => _Rating = value;
    }

    /// <summary>
    /// Tag 3; null leaves it out, an empty string is sent as an empty field.
    /// </summary>
    private string _Comments;
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"Comments", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string Comments
    {
      get => _Comments;
      set => _Comments = value;
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
  /// <summary>
  /// Wraps one ChatRating under tag 1, written length-prefixed; if Rating is null the message body
  /// is empty.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name=@"RequestChatRating")]
  public class RequestChatRating : global::ProtoBuf.IExtensible
  {
    private ChatRating _Rating;
    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name=@"Rating", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public ChatRating Rating
    {
      get => _Rating;
      set => _Rating = value;
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
  /// <summary>
  /// Same shape and tag as RequestChatRating; the two are told apart only by their contract names,
  /// not by their contents.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name=@"NotificationChatRating")]
  public class NotificationChatRating : global::ProtoBuf.IExtensible
  {
    private ChatRating _Rating;
    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name=@"Rating", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public ChatRating Rating
    {
      get => _Rating;
      set => _Rating = value;
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
  /// <summary>Vyžádání front, ke kterým je uživatel připojen</summary>
  [global::ProtoBuf.ProtoContract(Name=@"RequestMyQueues")]
  public class RequestMyQueues : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// RequestMyQueues declares no fields, so it serializes to zero bytes unless unknown fields
    /// were kept in this store; the message type alone says what is asked.
    /// </summary>
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
  /// <summary>
  /// Reply listing queue numbers as a get-only list of strings under tag 1, each entry written
  /// separately in list order; an empty list writes nothing and arrives empty, never null.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name=@"ResponseMyQueues")]
  public class ResponseMyQueues : global::ProtoBuf.IExtensible
  {
    /// <summary>Čísla front, ke kterým je uživatel připojen</summary>
  [global::ProtoBuf.ProtoMember(1, Name=@"QueueNumber", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<string> QueueNumber { get; } = [];

    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
  /// <summary>
  /// Names a single queue to monitor by its number string; a null number sends an empty message.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name=@"RequestStartChatMonitoring")]
  public class RequestStartChatMonitoring : global::ProtoBuf.IExtensible
  {
    private string _QueueNumber;
    /// <summary>Číslo fronty</summary>
  [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name=@"QueueNumber", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string QueueNumber
    {
      get => _QueueNumber;
      set => _QueueNumber = value;
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
  /// <summary>
  /// Carries no fields, not even a queue number, so it does not identify which monitoring to stop.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name=@"RequestStopChatMonitoring")]
  public class RequestStopChatMonitoring : global::ProtoBuf.IExtensible
  {
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
  /// <summary>
  /// Two independent repeated fields: conversations under tag 1 and messages under tag 2. The two
  /// lists are read separately and nothing here links a message to its conversation; each list is
  /// never null.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name=@"ResponseChatMonitoring")]
  public class ResponseChatMonitoring : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// Appended to on deserialization because the property has no setter.
    /// </summary>
    private readonly global::System.Collections.Generic.List<ChatPartyInfo> _Conversations = [];
    [global::ProtoBuf.ProtoMember(1, Name=@"Conversations", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<ChatPartyInfo> Conversations => _Conversations;
    private readonly global::System.Collections.Generic.List<ChatMessage> _Messages = [];
  [global::ProtoBuf.ProtoMember(2, Name=@"Messages", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<ChatMessage> Messages => _Messages;
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
  /// <summary>
  /// Sends a batch of provider mappings as one repeated field under tag 1; an empty batch
  /// serializes to zero bytes.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name=@"RequestProviderMapping")]
  public class RequestProviderMapping : global::ProtoBuf.IExtensible
  {
    private readonly global::System.Collections.Generic.List<ProviderMapping> _Mappings = [];
  [global::ProtoBuf.ProtoMember(1, Name=@"Mappings", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<ProviderMapping> Mappings => _Mappings;
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
  /// <summary>
  /// Describes one external messaging provider entirely as optional strings plus one nullable flag,
  /// under tags 1 to 10. Every member is independent and any may be null, in which case it is not
  /// written.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name=@"ProviderInfo")]
  public class ProviderInfo : global::ProtoBuf.IExtensible
  {
    private string _ExternalNumber;
    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name=@"ExternalNumber", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string ExternalNumber
    {
      get => _ExternalNumber;
      set => _ExternalNumber = value;
    }

    /// <summary>
    /// Carried as an opaque string; nothing in this class parses or checks its contents.
    /// </summary>
    private string _EncodedProvider;
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"EncodedProvider", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string EncodedProvider
    {
      get => _EncodedProvider;
      set => _EncodedProvider = value;
    }
    private string _Type;
  [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"Type", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string Type
    {
      get => _Type;
      set => _Type = value;
    }
    private string _InstanceName;
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"InstanceName", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string InstanceName
    {
      get => _InstanceName;
      set => _InstanceName = value;
    }
    private string _LocalLogo;
    [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name=@"LocalLogo", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string LocalLogo
    {
      get => _LocalLogo;
      set => _LocalLogo = value;
    }

    /// <summary>
    /// Tag 6, sent under the wire name Provider_id exactly as written.
    /// </summary>
    private string _Provider_id;
    [global::ProtoBuf.ProtoMember(6, IsRequired = false, Name=@"Provider_id", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string Provider_id
    {
      get => _Provider_id;
      set => _Provider_id = value;
    }
    private string _LocalIcon;
    [global::ProtoBuf.ProtoMember(7, IsRequired = false, Name=@"LocalIcon", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string LocalIcon
    {
      get => _LocalIcon;
      set => _LocalIcon = value;
    }
    /// <summary>
    /// Tag 8, the only non-string member here; null is omitted, false is sent.
    /// </summary>
    private bool? _UsePhoneNumbers;
    [global::ProtoBuf.ProtoMember(8, IsRequired = false, Name=@"UsePhoneNumbers", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public bool? UsePhoneNumbers
    {
      get => _UsePhoneNumbers;
      set => _UsePhoneNumbers = value;
    }
    private string _UnavailableAutoReply;
    [global::ProtoBuf.ProtoMember(9, IsRequired = false, Name=@"UnavailableAutoReply", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string UnavailableAutoReply
    {
      get => _UnavailableAutoReply;
      set => _UnavailableAutoReply = value;
    }
    /// <summary>
    /// Tag 10, a plain string; nothing in this class checks its contents.
    /// </summary>
    private string _RouteTo;
  [global::ProtoBuf.ProtoMember(10, IsRequired = false, Name=@"RouteTo", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string RouteTo
    {
      get => _RouteTo;
      set => _RouteTo = value;
    }
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
  /// <summary>
  /// Joins one ProviderInfo with the lists of DN and group identifiers it applies to; all three are
  /// optional, and both lists are never null.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name=@"ProviderMapping")]
  public class ProviderMapping : global::ProtoBuf.IExtensible
  {
    private ProviderInfo _Provider;
    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name=@"Provider", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public ProviderInfo Provider
    {
      get => _Provider;
      set => _Provider = value;
    }
    /// <summary>
    /// Repeated string under tag 2; duplicates and order are kept exactly as added, since a List
    /// applies no uniqueness.
    /// </summary>
    private readonly global::System.Collections.Generic.List<string> _DNs = [];
    [global::ProtoBuf.ProtoMember(2, Name=@"DNs", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<string> DNs => _DNs;
    /// <summary>
    /// Same rules as DNs but under tag 3, so the two lists stay apart on the wire only by their tag
    /// numbers.
    /// </summary>
    private readonly global::System.Collections.Generic.List<string> _Groups = [];
    [global::ProtoBuf.ProtoMember(3, Name=@"Groups", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<string> Groups => _Groups;
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
  /// <summary>Vyžádání dostupných operátorů</summary>
  [global::ProtoBuf.ProtoContract(Name=@"RequestAvailableProviders")]
  public class RequestAvailableProviders : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// RequestAvailableProviders has no declared fields; like the other empty requests, its body is
    /// empty apart from any preserved unknown fields.
    /// </summary>
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
  /// <summary>
  /// Reply listing ProviderInfo entries under tag 1, each one a separate length-prefixed item in
  /// list order.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name=@"ResponseAvailableProviders")]
  public class ResponseAvailableProviders : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// Never null; a reply without providers arrives as an empty list.
    /// </summary>
    private readonly global::System.Collections.Generic.List<ProviderInfo> _Providers = [];
    [global::ProtoBuf.ProtoMember(1, Name=@"Providers", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<ProviderInfo> Providers => _Providers;
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
}
#pragma warning restore CS1591, CS0612, CS3021, IDE1006
