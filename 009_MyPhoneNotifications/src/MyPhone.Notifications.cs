/*
 * Defines the protocol buffer envelope that carries every message between the phone system and its
 * clients. The envelope is one class, and each of its many nullable properties holds one nested
 * payload, identified on the wire by its ProtoMember tag. A sender sets MessageId and the payload
 * properties it needs, then serializes the object with protobuf-net. A receiver can tell which
 * payloads arrived because every absent field stays null after reading. Request payloads use tags
 * 100 to 199 and 500 to 560, and responses and notifications use 200 to 265. The order of
 * declaration in the class has no effect on the tags. Fields whose tags this class does not
 * declare are kept in the extension object, so they come back out unchanged when the envelope is
 * serialized again.
 */
namespace MyPhone.Notifications {
  /// <summary>
  /// The contract name is only what protobuf-net reports for this type in schema output, because
  /// the wire carries tag numbers and never names. Renaming the class leaves the bytes the same,
  /// but renumbering any tag does not. Nothing in the class makes the payloads mutually exclusive:
  /// the setters check nothing, so several properties can be non-null at once, and every non-null
  /// one is written.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name=@"GenericMessage")]
  public class GenericMessage : global::ProtoBuf.IExtensible {
    /// <summary>
    /// Backing store for MessageId. A new envelope starts with null here, because the field has no
    /// initializer.
    /// </summary>
    private int? _MessageId;
    /// <summary>
    /// Tag 1 with varint wire type gives the key (1 &lt;&lt; 3) | 0 = 8, one byte 0x08, the
    /// cheapest key in the message. TwosComplement is plain varint encoding. For example, 150
    /// becomes 0x96 0x01, values up to 127 take one byte, and any negative value is sign-extended
    /// and takes ten bytes. IsRequired makes protobuf-net write the value even when it equals the
    /// default, so an id of 0 is sent rather than skipped.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"MessageId", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public int? MessageId {
      // Returns exactly what was last assigned or read from the stream, and substitutes no default
      // when the field was absent.
      get { return _MessageId; }
      set { _MessageId = value; }
    }

    /// <summary>
    /// First request payload slot. Null means absent: protobuf-net writes nothing for a null
    /// member, and an envelope read without tag 100 leaves this initializer's null in place.
    /// </summary>
    private Login _LoginRequest = null;
    /// <summary>
    /// A nested message uses wire type 2 (length-delimited), so the key is (100 &lt;&lt; 3) | 2 =
    /// 802, written as the varint bytes 0xA2 0x06. Every tag from 16 to 2047 needs a two-byte key
    /// like this. Obsolete only raises compiler warnings where code touches the property. The
    /// ProtoMember attribute still keeps tag 100 in the contract, so the payload is still read and
    /// written.
    /// </summary>
    [global::ProtoBuf.ProtoMember(100, IsRequired = false, Name=@"LoginRequest", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    [global::System.Obsolete]
    public Login LoginRequest {
      get { return _LoginRequest; }
      set { _LoginRequest = value; }
    }

    /// <summary>
    /// The setter stores the very reference it is given. If that Logout object changes after
    /// assignment but before serialization, the changed state is what goes on the wire.
    /// </summary>
    private Logout _LogoutRequest = null;
    /// <summary>
    /// A non-null but empty Logout is still written: the key 0xAA 0x06 for tag 101, then a zero
    /// length byte, three bytes in all. It reads back as a non-null instance, so an empty payload
    /// stays distinguishable from an absent one.
    /// </summary>
    [global::ProtoBuf.ProtoMember(101, IsRequired = false, Name=@"LogoutRequest", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public Logout LogoutRequest {
      get { return _LogoutRequest; }
      set { _LogoutRequest = value; }
    }

    /// <summary>
    /// Worked example of a whole envelope: MessageId 5 plus an empty RequestMyInfo serializes to 08
    /// 05 for the id and B2 06 00 for this member, five bytes in total. Every other property stays
    /// null and adds nothing.
    /// </summary>
    private RequestMyInfo _GetMyInfo = null;
    /// <summary>
    /// Name repeats the property name and serves only schema output. The C# property can be renamed
    /// without changing the bytes, but moving this payload off tag 102 would make peers that still
    /// use 102 see it as unknown data.
    /// </summary>
    [global::ProtoBuf.ProtoMember(102, IsRequired = false, Name=@"GetMyInfo", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestMyInfo GetMyInfo {
      get { return _GetMyInfo; }
      set { _GetMyInfo = value; }
    }

    private RequestChangeStatus _ChangeStatus = null;
    /// <summary>
    /// DataFormat.Default on a class-typed member encodes the object as its own message, prefixed
    /// by its byte length as a varint. If the RequestChangeStatus body is 300 bytes, the prefix is
    /// 0xAC 0x02 after the key. A body of up to 127 bytes needs just one length byte.
    /// </summary>
    [global::ProtoBuf.ProtoMember(103, IsRequired = false, Name=@"ChangeStatus", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestChangeStatus ChangeStatus {
      get { return _ChangeStatus; }
      set { _ChangeStatus = value; }
    }

    /// <summary>
    /// DefaultValue(null) agrees with the field initializer. With IsRequired false and a null
    /// value, the member costs nothing on the wire, so unused payload slots add no size to the
    /// envelope.
    /// </summary>
    private RequestLookupContact _LookupContact = null;
    [global::ProtoBuf.ProtoMember(104, IsRequired = false, Name=@"LookupContact", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestLookupContact LookupContact {
      get { return _LookupContact; }
      set { _LookupContact = value; }
    }

    /// <summary>
    /// If tag 105 appears twice in one stream, protobuf-net merges the second occurrence into the
    /// instance built from the first instead of replacing it. Fields that only the first copy set
    /// survive the merge.
    /// </summary>
    private RequestGetFile _GetFile = null;
    [global::ProtoBuf.ProtoMember(105, IsRequired = false, Name=@"GetFile", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestGetFile GetFile {
      get { return _GetFile; }
      set { _GetFile = value; }
    }

    private RequestCallHistory _GetCallHistory = null;
    [global::ProtoBuf.ProtoMember(106, IsRequired = false, Name=@"GetCallHistory", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestCallHistory GetCallHistory {
      get { return _GetCallHistory; }
      set { _GetCallHistory = value; }
    }

    /// <summary>
    /// The count request has its own tag, 107, and its own type, separate from the history request
    /// on 106. Setting both produces one envelope that carries both requests side by side.
    /// </summary>
    private RequestCallHistoryCount _GetCallHistoryCount = null;
    [global::ProtoBuf.ProtoMember(107, IsRequired = false, Name=@"GetCallHistoryCount", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestCallHistoryCount GetCallHistoryCount {
      get { return _GetCallHistoryCount; }
      set { _GetCallHistoryCount = value; }
    }

    /// <summary>
    /// The property name is plural and the type name is singular. Only tag 108 and the
    /// RequestUpdateFwdProfile contract decide how the payload is parsed.
    /// </summary>
    private RequestUpdateFwdProfile _UpdateFwdProfiles = null;
    [global::ProtoBuf.ProtoMember(108, IsRequired = false, Name=@"UpdateFwdProfiles", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestUpdateFwdProfile UpdateFwdProfiles {
      get { return _UpdateFwdProfiles; }
      set { _UpdateFwdProfiles = value; }
    }

    private RequestGetExtensions _GetExtensions = null;
    /// <summary>
    /// Tag 109 gives the key 874, sent as 0xEA 0x06. The accessors around it are plain field reads
    /// and writes, with no validation and no change notification, as in every payload property of
    /// this class.
    /// </summary>
    [global::ProtoBuf.ProtoMember(109, IsRequired = false, Name=@"GetExtensions", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestGetExtensions GetExtensions {
      get { return _GetExtensions; }
      set { _GetExtensions = value; }
    }

    private RequestSendChatMessage _SendChatMessage = null;
    /// <summary>
    /// Tag 110 gives the key (110 &lt;&lt; 3) | 2 = 882, sent as 0xF2 0x06. A receiver only needs
    /// this key to know that a RequestSendChatMessage body follows.
    /// </summary>
    [global::ProtoBuf.ProtoMember(110, IsRequired = false, Name=@"SendChatMessage", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestSendChatMessage SendChatMessage {
      get { return _SendChatMessage; }
      set { _SendChatMessage = value; }
    }

    private RequestGetMyMessages _GetMyMessages = null;
    /// <summary>
    /// Tag 111 stays bound to RequestGetMyMessages while the member is marked Obsolete. Deleting
    /// the property would make an incoming 111 land in the extension object as raw bytes instead of
    /// a typed object. Giving 111 to another type would make the parser read those bytes as the
    /// wrong message.
    /// </summary>
    [global::ProtoBuf.ProtoMember(111, IsRequired = false, Name=@"GetMyMessages", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    [global::System.Obsolete]
    public RequestGetMyMessages GetMyMessages {
      get { return _GetMyMessages; }
      set { _GetMyMessages = value; }
    }

    /// <summary>
    /// The property name differs from its type, RequestSetChatReceived. Code that builds this
    /// payload must assign MessagesReceived, which is what places it under tag 112.
    /// </summary>
    private RequestSetChatReceived _MessagesReceived = null;
    [global::ProtoBuf.ProtoMember(112, IsRequired = false, Name=@"MessagesReceived", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestSetChatReceived MessagesReceived {
      get { return _MessagesReceived; }
      set { _MessagesReceived = value; }
    }

    private RequestPutFile _PutFile = null;
    /// <summary>
    /// The file payload travels inside the same envelope as everything else, so its serialized size
    /// adds directly to the length of the whole message. Nothing in this class splits or caps it.
    /// </summary>
    [global::ProtoBuf.ProtoMember(113, IsRequired = false, Name=@"PutFile", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestPutFile PutFile {
      get { return _PutFile; }
      set { _PutFile = value; }
    }

    private RequestSetVoiceMailHeard _SetVMRead = null;
    /// <summary>
    /// Tag 114 holds the voicemail-heard request. The short property name SetVMRead and its Name
    /// string stand as given and only label schema output.
    /// </summary>
    [global::ProtoBuf.ProtoMember(114, IsRequired = false, Name=@"SetVMRead", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestSetVoiceMailHeard SetVMRead {
      get { return _SetVMRead; }
      set { _SetVMRead = value; }
    }

    private RequestDropCall _DropCall = null;
    /// <summary>
    /// Tags 115 to 119 hold the call requests for dropping, diverting, picking up, transferring and
    /// making calls. Each is an independent slot, so this class cannot express an order among
    /// several of them in one envelope. Tag 115 produces the key bytes 0x9A 0x07.
    /// </summary>
    [global::ProtoBuf.ProtoMember(115, IsRequired = false, Name=@"DropCall", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestDropCall DropCall {
      get { return _DropCall; }
      set { _DropCall = value; }
    }

    private RequestDivertCall _DivertCall = null;
    [global::ProtoBuf.ProtoMember(116, IsRequired = false, Name=@"DivertCall", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestDivertCall DivertCall {
      get { return _DivertCall; }
      set { _DivertCall = value; }
    }

    private RequestPickupCall _PickupCall = null;
    [global::ProtoBuf.ProtoMember(117, IsRequired = false, Name=@"PickupCall", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestPickupCall PickupCall {
      get { return _PickupCall; }
      set { _PickupCall = value; }
    }

    private RequestTransferCall _TransferCall = null;
    [global::ProtoBuf.ProtoMember(118, IsRequired = false, Name=@"TransferCall", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestTransferCall TransferCall {
      get { return _TransferCall; }
      set { _TransferCall = value; }
    }

    private RequestMakeCall _MakeCall = null;
    /// <summary>
    /// Tag 119 produces the key (119 &lt;&lt; 3) | 2 = 954, sent as 0xBA 0x07. It closes the run of
    /// call-control request tags.
    /// </summary>
    [global::ProtoBuf.ProtoMember(119, IsRequired = false, Name=@"MakeCall", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestMakeCall MakeCall {
      get { return _MakeCall; }
      set { _MakeCall = value; }
    }

    private RequestUpdateContact _UpdateContact = null;
    [global::ProtoBuf.ProtoMember(120, IsRequired = false, Name=@"UpdateContact", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestUpdateContact UpdateContact {
      get { return _UpdateContact; }
      set { _UpdateContact = value; }
    }

    private RequestChangeConference _ChangeConference = null;
    /// <summary>
    /// Conference changes ride on tag 121. As with every payload, reading an envelope without this
    /// tag leaves the property null, never an empty object.
    /// </summary>
    [global::ProtoBuf.ProtoMember(121, IsRequired = false, Name=@"ChangeConference", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestChangeConference ChangeConference {
      get { return _ChangeConference; }
      set { _ChangeConference = value; }
    }

    private RequestGetSystemParameters _GetSystemParameters = null;
    /// <summary>
    /// A sender asks for system parameters by putting a RequestGetSystemParameters under tag 122.
    /// Even an empty instance is sent, because it is non-null.
    /// </summary>
    [global::ProtoBuf.ProtoMember(122, IsRequired = false, Name=@"GetSystemParameters", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestGetSystemParameters GetSystemParameters {
      get { return _GetSystemParameters; }
      set { _GetSystemParameters = value; }
    }

    private RequestBargeInCall _BargeInCall = null;
    /// <summary>
    /// Tag 123 carries the barge-in request. Its key is 986, written as 0xDA 0x07.
    /// </summary>
    [global::ProtoBuf.ProtoMember(123, IsRequired = false, Name=@"BargeInCall", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestBargeInCall BargeInCall {
      get { return _BargeInCall; }
      set { _BargeInCall = value; }
    }

    private RequestConnectionAccessRights _GetAccessRights = null;
    [global::ProtoBuf.ProtoMember(124, IsRequired = false, Name=@"GetAccessRights", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestConnectionAccessRights GetAccessRights {
      get { return _GetAccessRights; }
      set { _GetAccessRights = value; }
    }

    private RequestResetMyMissedCalls _ResetMyMissedCalls = null;
    /// <summary>
    /// Reset of missed calls on tag 125. The setter only stores a reference, so the same request
    /// object can be assigned to many envelopes, and each serialization reads its state at that
    /// moment.
    /// </summary>
    [global::ProtoBuf.ProtoMember(125, IsRequired = false, Name=@"ResetMyMissedCalls", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestResetMyMissedCalls ResetMyMissedCalls {
      get { return _ResetMyMissedCalls; }
      set { _ResetMyMissedCalls = value; }
    }

    private RequestDeleteVoiceMail _DeleteVM = null;
    [global::ProtoBuf.ProtoMember(126, IsRequired = false, Name=@"DeleteVM", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestDeleteVoiceMail DeleteVM {
      get { return _DeleteVM; }
      set { _DeleteVM = value; }
    }

    private RequestPlayVoiceMail _PlayVM = null;
    /// <summary>
    /// Tag 127 gives the key (127 &lt;&lt; 3) | 2 = 1018, sent as 0xFA 0x07. The key stays two
    /// bytes because the boundary at one byte is tag 15, and the next boundary is at tag 2047.
    /// </summary>
    [global::ProtoBuf.ProtoMember(127, IsRequired = false, Name=@"PlayVM", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestPlayVoiceMail PlayVM {
      get { return _PlayVM; }
      set { _PlayVM = value; }
    }

    private RequestGetFolder _GetFolderRequest = null;
    /// <summary>
    /// Tag 128 gives the key 1026, sent as 0x82 0x08. That is still two bytes, so crossing tag 128
    /// costs nothing extra, unlike the jump at tag 16.
    /// </summary>
    [global::ProtoBuf.ProtoMember(128, IsRequired = false, Name=@"GetFolderRequest", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestGetFolder GetFolderRequest {
      get { return _GetFolderRequest; }
      set { _GetFolderRequest = value; }
    }

    private RequestDeleteFile _DeleteFile = null;
    [global::ProtoBuf.ProtoMember(129, IsRequired = false, Name=@"DeleteFile", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestDeleteFile DeleteFile {
      get { return _DeleteFile; }
      set { _DeleteFile = value; }
    }

    private RequestPlayRecording _PlayRec = null;
    /// <summary>
    /// Recording playback on tag 130, next to the voicemail playback on 127. They are separate
    /// types and slots, and both can be present together.
    /// </summary>
    [global::ProtoBuf.ProtoMember(130, IsRequired = false, Name=@"PlayRec", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestPlayRecording PlayRec {
      get { return _PlayRec; }
      set { _PlayRec = value; }
    }

    private RequestServerTime _ServerTimeRequest = null;
    /// <summary>
    /// Tag 131 for the server time request. An envelope carrying only this and MessageId consists
    /// of the id bytes plus three bytes for the empty payload.
    /// </summary>
    [global::ProtoBuf.ProtoMember(131, IsRequired = false, Name=@"ServerTimeRequest", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestServerTime ServerTimeRequest {
      get { return _ServerTimeRequest; }
      set { _ServerTimeRequest = value; }
    }

    private RequestSetQueueStatus _SetQueueStatus = null;
    /// <summary>
    /// Queue status change on tag 132. The nested object is written as a length-prefixed body, so a
    /// receiver that does not know RequestSetQueueStatus can still skip it by that length.
    /// </summary>
    [global::ProtoBuf.ProtoMember(132, IsRequired = false, Name=@"SetQueueStatus", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestSetQueueStatus SetQueueStatus {
      get { return _SetQueueStatus; }
      set { _SetQueueStatus = value; }
    }

    private RequestUpsertScheduledConference _ScheduleConferenceRequest = null;
    [global::ProtoBuf.ProtoMember(133, IsRequired = false, Name=@"ScheduleConferenceRequest", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestUpsertScheduledConference ScheduleConferenceRequest {
      get { return _ScheduleConferenceRequest; }
      set { _ScheduleConferenceRequest = value; }
    }

    private RequestGetConferenceSchedule _GetSchedule = null;
    /// <summary>
    /// The conference schedule request on tag 134 sits between the upsert on 133 and the template
    /// creation on 135. Each is an independent optional slot.
    /// </summary>
    [global::ProtoBuf.ProtoMember(134, IsRequired = false, Name=@"GetSchedule", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestGetConferenceSchedule GetSchedule {
      get { return _GetSchedule; }
      set { _GetSchedule = value; }
    }

    private RequestCreateConferenceScheduleTemplate _CreateConferenceScheduleTemplate = null;
    [global::ProtoBuf.ProtoMember(135, IsRequired = false, Name=@"CreateConferenceScheduleTemplate", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestCreateConferenceScheduleTemplate CreateConferenceScheduleTemplate {
      get { return _CreateConferenceScheduleTemplate; }
      set { _CreateConferenceScheduleTemplate = value; }
    }

    private RequestJoinCallParticipantsToConference _JoinCallParticipantsToConference = null;
    /// <summary>
    /// Tag 136 joins call participants into a conference, and tag 166 further down carries a
    /// separate RequestJoinCalls. The two use different types and do not share a tag.
    /// </summary>
    [global::ProtoBuf.ProtoMember(136, IsRequired = false, Name=@"JoinCallParticipantsToConference", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestJoinCallParticipantsToConference JoinCallParticipantsToConference {
      get { return _JoinCallParticipantsToConference; }
      set { _JoinCallParticipantsToConference = value; }
    }

    private RequestRecordCall _RecordCall = null;
    [global::ProtoBuf.ProtoMember(137, IsRequired = false, Name=@"RecordCall", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestRecordCall RecordCall {
      get { return _RecordCall; }
      set { _RecordCall = value; }
    }

    private RequestMyChatParties _GetMyChatParties = null;
    /// <summary>
    /// Chat party request on tag 138. A null value here writes nothing, so a client that never uses
    /// chat pays no bytes for this slot.
    /// </summary>
    [global::ProtoBuf.ProtoMember(138, IsRequired = false, Name=@"GetMyChatParties", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestMyChatParties GetMyChatParties {
      get { return _GetMyChatParties; }
      set { _GetMyChatParties = value; }
    }

    private RequestDeleteChat _DeleteChat = null;
    [global::ProtoBuf.ProtoMember(139, IsRequired = false, Name=@"DeleteChat", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestDeleteChat DeleteChat {
      get { return _DeleteChat; }
      set { _DeleteChat = value; }
    }

    private RequestGetMyRights _GetMyRights = null;
    /// <summary>
    /// Tag 140 carries RequestGetMyRights. That request type is not marked Obsolete, while its
    /// response member MyRights on 221 is, and tag 559 holds a separate RequestRights.
    /// </summary>
    [global::ProtoBuf.ProtoMember(140, IsRequired = false, Name=@"GetMyRights", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestGetMyRights GetMyRights {
      get { return _GetMyRights; }
      set { _GetMyRights = value; }
    }

    private RequestGetGreetings _GetGreetings = null;
    [global::ProtoBuf.ProtoMember(141, IsRequired = false, Name=@"GetGreetings", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestGetGreetings GetGreetings {
      get { return _GetGreetings; }
      set { _GetGreetings = value; }
    }

    private RequestSetGreetings _SetGreetings = null;
    /// <summary>
    /// Greeting updates on tag 142 pair with the greeting query on 141 only by name. The class
    /// links no two members.
    /// </summary>
    [global::ProtoBuf.ProtoMember(142, IsRequired = false, Name=@"SetGreetings", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestSetGreetings SetGreetings {
      get { return _SetGreetings; }
      set { _SetGreetings = value; }
    }

    private RequestPlayVMGreetingOnPhone _PlayVMGreetingOnPhone = null;
    [global::ProtoBuf.ProtoMember(143, IsRequired = false, Name=@"PlayVMGreetingOnPhone", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestPlayVMGreetingOnPhone PlayVMGreetingOnPhone {
      get { return _PlayVMGreetingOnPhone; }
      set { _PlayVMGreetingOnPhone = value; }
    }

    private RequestRecordVMGreetingFromPhone _RecordVMGreetingFromPhone = null;
    [global::ProtoBuf.ProtoMember(144, IsRequired = false, Name=@"RecordVMGreetingFromPhone", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestRecordVMGreetingFromPhone RecordVMGreetingFromPhone {
      get { return _RecordVMGreetingFromPhone; }
      set { _RecordVMGreetingFromPhone = value; }
    }

    private RequestQueueCalls _GetQueueCalls = null;
    /// <summary>
    /// The queue call list and its count use tags 145 and 146 with distinct types, mirroring the
    /// call history pair on 106 and 107.
    /// </summary>
    [global::ProtoBuf.ProtoMember(145, IsRequired = false, Name=@"GetQueueCalls", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestQueueCalls GetQueueCalls {
      get { return _GetQueueCalls; }
      set { _GetQueueCalls = value; }
    }

    private RequestQueueCallsCount _GetQueueCallsCount = null;
    [global::ProtoBuf.ProtoMember(146, IsRequired = false, Name=@"GetQueueCallsCount", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestQueueCallsCount GetQueueCallsCount {
      get { return _GetQueueCallsCount; }
      set { _GetQueueCallsCount = value; }
    }

    private RequestSetQueueCallData _SetQueueCallData = null;
    [global::ProtoBuf.ProtoMember(147, IsRequired = false, Name=@"SetQueueCallData", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestSetQueueCallData SetQueueCallData {
      get { return _SetQueueCallData; }
      set { _SetQueueCallData = value; }
    }

    private RequestDeleteCallHistory _DeleteCallHistory = null;
    /// <summary>
    /// Deletion of call history on tag 148. The deletion happens in whatever handles the payload,
    /// not in this class, which only carries the object.
    /// </summary>
    [global::ProtoBuf.ProtoMember(148, IsRequired = false, Name=@"DeleteCallHistory", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestDeleteCallHistory DeleteCallHistory {
      get { return _DeleteCallHistory; }
      set { _DeleteCallHistory = value; }
    }

    private RequestSetQueueCallDataBulk _SetQueueCallDataBulk = null;
    [global::ProtoBuf.ProtoMember(149, IsRequired = false, Name=@"SetQueueCallDataBulk", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestSetQueueCallDataBulk SetQueueCallDataBulk {
      get { return _SetQueueCallDataBulk; }
      set { _SetQueueCallDataBulk = value; }
    }

    private RequestUpdateWebRtcInboundRules _UpdateWebRtcInboundRules = null;
    /// <summary>
    /// Tag 150 carries inbound rule updates. Its key is 1202, sent as 0xB2 0x09.
    /// </summary>
    [global::ProtoBuf.ProtoMember(150, IsRequired = false, Name=@"UpdateWebRtcInboundRules", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestUpdateWebRtcInboundRules UpdateWebRtcInboundRules {
      get { return _UpdateWebRtcInboundRules; }
      set { _UpdateWebRtcInboundRules = value; }
    }

    private RequestWelcomeEmail _SendWelcomeEmail = null;
    [global::ProtoBuf.ProtoMember(151, IsRequired = false, Name=@"SendWelcomeEmail", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestWelcomeEmail SendWelcomeEmail {
      get { return _SendWelcomeEmail; }
      set { _SendWelcomeEmail = value; }
    }

    private RequestAutoAnswerConnection _ConvertToAutoAnswer = null;
    /// <summary>
    /// Tag 152 holds RequestAutoAnswerConnection under the property name ConvertToAutoAnswer.
    /// Callers must use the property name, not the type name, to place it.
    /// </summary>
    [global::ProtoBuf.ProtoMember(152, IsRequired = false, Name=@"ConvertToAutoAnswer", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestAutoAnswerConnection ConvertToAutoAnswer {
      get { return _ConvertToAutoAnswer; }
      set { _ConvertToAutoAnswer = value; }
    }

    private WebMeetingState _UpsertWebMeeting = null;
    /// <summary>
    /// The type here is WebMeetingState rather than a Request type. The same class can therefore
    /// appear as a request payload under tag 153, and the tag alone tells which role it plays.
    /// </summary>
    [global::ProtoBuf.ProtoMember(153, IsRequired = false, Name=@"UpsertWebMeeting", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public WebMeetingState UpsertWebMeeting {
      get { return _UpsertWebMeeting; }
      set { _UpsertWebMeeting = value; }
    }

    private RequestGetWebMeetings _GetWebMeetings = null;
    /// <summary>
    /// Web meeting query on tag 154. No member of this class uses tags 155 or 156, so a stream
    /// carrying them finds no property to bind to.
    /// </summary>
    [global::ProtoBuf.ProtoMember(154, IsRequired = false, Name=@"GetWebMeetings", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestGetWebMeetings GetWebMeetings {
      get { return _GetWebMeetings; }
      set { _GetWebMeetings = value; }
    }

    private RequestPutWebMeetingReports _PutWebMeetingReports = null;
    /// <summary>
    /// Tag 157 follows a gap after 154. Incoming fields numbered 155 or 156 are stored raw in the
    /// extension object and written back out unchanged when this envelope is serialized again.
    /// </summary>
    [global::ProtoBuf.ProtoMember(157, IsRequired = false, Name=@"PutWebMeetingReports", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestPutWebMeetingReports PutWebMeetingReports {
      get { return _PutWebMeetingReports; }
      set { _PutWebMeetingReports = value; }
    }

    private RequestWebMeetingPrivateRoom _CreatePrivateRoom = null;
    /// <summary>
    /// Private room creation on tag 158. Any reply belongs under a response tag of its own type,
    /// ResponseWebMeetingPrivateRoom on 226.
    /// </summary>
    [global::ProtoBuf.ProtoMember(158, IsRequired = false, Name=@"CreatePrivateRoom", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestWebMeetingPrivateRoom CreatePrivateRoom {
      get { return _CreatePrivateRoom; }
      set { _CreatePrivateRoom = value; }
    }

    private RequestWebMeetingError _SendError = null;
    [global::ProtoBuf.ProtoMember(159, IsRequired = false, Name=@"SendError", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestWebMeetingError SendError {
      get { return _SendError; }
      set { _SendError = value; }
    }

    private RequestWmReinviteOrganizer _ReinviteOrganizer = null;
    [global::ProtoBuf.ProtoMember(160, IsRequired = false, Name=@"ReinviteOrganizer", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestWmReinviteOrganizer ReinviteOrganizer {
      get { return _ReinviteOrganizer; }
      set { _ReinviteOrganizer = value; }
    }

    private RequestSetSharedBlfs _SetSharedBlfs = null;
    /// <summary>
    /// Shared BLF settings on tag 161. The property is null by default and is only sent when
    /// assigned.
    /// </summary>
    [global::ProtoBuf.ProtoMember(161, IsRequired = false, Name=@"SetSharedBlfs", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestSetSharedBlfs SetSharedBlfs {
      get { return _SetSharedBlfs; }
      set { _SetSharedBlfs = value; }
    }

    private RequestGetMyLastMessages _GetMyLastMessages = null;
    [global::ProtoBuf.ProtoMember(162, IsRequired = false, Name=@"GetMyLastMessages", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestGetMyLastMessages GetMyLastMessages {
      get { return _GetMyLastMessages; }
      set { _GetMyLastMessages = value; }
    }

    private RequestRegisterWebRTCEndpoint _registerWebRTC = null;
    /// <summary>
    /// The lower-case property name registerWebRTC and its Name string are kept as they stand.
    /// Changing either would alter only schema output, while the wire keeps using tag 163.
    /// </summary>
    [global::ProtoBuf.ProtoMember(163, IsRequired = false, Name=@"registerWebRTC", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestRegisterWebRTCEndpoint registerWebRTC {
      get { return _registerWebRTC; }
      set { _registerWebRTC = value; }
    }

    private RequestWebRTCChangeSDPState _ChangeSDPState = null;
    [global::ProtoBuf.ProtoMember(164, IsRequired = false, Name=@"ChangeSDPState", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestWebRTCChangeSDPState ChangeSDPState {
      get { return _ChangeSDPState; }
      set { _ChangeSDPState = value; }
    }

    private RequestUnreadMessagesCount _GetUnreadMessagesCount = null;
    /// <summary>
    /// Unread message count request on tag 165. Its key is 1322, sent as 0xAA 0x0A.
    /// </summary>
    [global::ProtoBuf.ProtoMember(165, IsRequired = false, Name=@"GetUnreadMessagesCount", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestUnreadMessagesCount GetUnreadMessagesCount {
      get { return _GetUnreadMessagesCount; }
      set { _GetUnreadMessagesCount = value; }
    }

    private RequestJoinCalls _JoinCalls = null;
    [global::ProtoBuf.ProtoMember(166, IsRequired = false, Name=@"JoinCalls", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestJoinCalls JoinCalls {
      get { return _JoinCalls; }
      set { _JoinCalls = value; }
    }

    private RequestControlCallRecording _RecordingControl = null;
    [global::ProtoBuf.ProtoMember(167, IsRequired = false, Name=@"RecordingControl", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestControlCallRecording RecordingControl {
      get { return _RecordingControl; }
      set { _RecordingControl = value; }
    }

    private RequestChangeWebClientPassword _ChangeWCPassword = null;
    /// <summary>
    /// Tag 168 carries a password change payload as an ordinary length-prefixed nested message,
    /// like every other slot.
    /// </summary>
    [global::ProtoBuf.ProtoMember(168, IsRequired = false, Name=@"ChangeWCPassword", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestChangeWebClientPassword ChangeWCPassword {
      get { return _ChangeWCPassword; }
      set { _ChangeWCPassword = value; }
    }

    private RequestUpdateFavorites _UpdateFavorites = null;
    [global::ProtoBuf.ProtoMember(169, IsRequired = false, Name=@"UpdateFavorites", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestUpdateFavorites UpdateFavorites {
      get { return _UpdateFavorites; }
      set { _UpdateFavorites = value; }
    }

    private RequestContactsByRef _GetContactsByRef = null;
    [global::ProtoBuf.ProtoMember(170, IsRequired = false, Name=@"GetContactsByRef", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestContactsByRef GetContactsByRef {
      get { return _GetContactsByRef; }
      set { _GetContactsByRef = value; }
    }

    private RequestCleanExtension _CleanExtension = null;
    [global::ProtoBuf.ProtoMember(171, IsRequired = false, Name=@"CleanExtension", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestCleanExtension CleanExtension {
      get { return _CleanExtension; }
      set { _CleanExtension = value; }
    }

    private RequestAssignExtension _AssignExtension = null;
    /// <summary>
    /// Extension assignment on tag 172, next to the extension clean-up on 171. Both can be set in
    /// one envelope, and protobuf-net writes each non-null member.
    /// </summary>
    [global::ProtoBuf.ProtoMember(172, IsRequired = false, Name=@"AssignExtension", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestAssignExtension AssignExtension {
      get { return _AssignExtension; }
      set { _AssignExtension = value; }
    }

    private RequestSetWakeupCall _SetWakeupCall = null;
    [global::ProtoBuf.ProtoMember(173, IsRequired = false, Name=@"SetWakeupCall", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestSetWakeupCall SetWakeupCall {
      get { return _SetWakeupCall; }
      set { _SetWakeupCall = value; }
    }

    private RequestDeleteWakeupCall _DeleteWakeupCall = null;
    [global::ProtoBuf.ProtoMember(174, IsRequired = false, Name=@"DeleteWakeupCall", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestDeleteWakeupCall DeleteWakeupCall {
      get { return _DeleteWakeupCall; }
      set { _DeleteWakeupCall = value; }
    }

    private RequestGetWakeupCalls _GetWakeupCalls = null;
    [global::ProtoBuf.ProtoMember(175, IsRequired = false, Name=@"GetWakeupCalls", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestGetWakeupCalls GetWakeupCalls {
      get { return _GetWakeupCalls; }
      set { _GetWakeupCalls = value; }
    }

    private RequestOneTimeLogin _GetOneTimeLogin = null;
    /// <summary>
    /// Marked Obsolete like the matching response property OneTimeLogin on 231. Both tags stay in
    /// the contract, so either payload is still parsed when it arrives.
    /// </summary>
    [global::ProtoBuf.ProtoMember(176, IsRequired = false, Name=@"GetOneTimeLogin", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    [global::System.Obsolete]
    public RequestOneTimeLogin GetOneTimeLogin {
      get { return _GetOneTimeLogin; }
      set { _GetOneTimeLogin = value; }
    }

    private RequestUpdatePushSubscriptions _UpdatePushSubscriptions = null;
    [global::ProtoBuf.ProtoMember(177, IsRequired = false, Name=@"UpdatePushSubscriptions", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestUpdatePushSubscriptions UpdatePushSubscriptions {
      get { return _UpdatePushSubscriptions; }
      set { _UpdatePushSubscriptions = value; }
    }

    private PushSubscriptionData _RefreshSubscription = null;
    /// <summary>
    /// The payload type PushSubscriptionData is not a Request type. Its meaning in this envelope
    /// comes only from tag 178, separate from the subscription update request on 177.
    /// </summary>
    [global::ProtoBuf.ProtoMember(178, IsRequired = false, Name=@"RefreshSubscription", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public PushSubscriptionData RefreshSubscription {
      get { return _RefreshSubscription; }
      set { _RefreshSubscription = value; }
    }

    private RequestSendChatFile _SendChatFile = null;
    [global::ProtoBuf.ProtoMember(179, IsRequired = false, Name=@"SendChatFile", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestSendChatFile SendChatFile {
      get { return _SendChatFile; }
      set { _SendChatFile = value; }
    }

    private ChatTyping _UserTypingChat = null;
    /// <summary>
    /// Tag 180 carries a ChatTyping object directly. The same serialization rules apply, with null
    /// omitted and non-null sent even when empty.
    /// </summary>
    [global::ProtoBuf.ProtoMember(180, IsRequired = false, Name=@"UserTypingChat", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ChatTyping UserTypingChat {
      get { return _UserTypingChat; }
      set { _UserTypingChat = value; }
    }

    private ConferenceState _UpdateWebMeetingParticipants = null;
    /// <summary>
    /// ConferenceState is used here as the payload of a participants update on tag 181. As with
    /// other reused state types, the tag decides how the receiver reads it.
    /// </summary>
    [global::ProtoBuf.ProtoMember(181, IsRequired = false, Name=@"UpdateWebMeetingParticipants", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ConferenceState UpdateWebMeetingParticipants {
      get { return _UpdateWebMeetingParticipants; }
      set { _UpdateWebMeetingParticipants = value; }
    }

    private RequestBlacklistAnonymous _BlockAnonymous = null;
    [global::ProtoBuf.ProtoMember(182, IsRequired = false, Name=@"BlockAnonymous", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestBlacklistAnonymous BlockAnonymous {
      get { return _BlockAnonymous; }
      set { _BlockAnonymous = value; }
    }

    private RequestDisconnectAnonymous _DisconnectAnonymous = null;
    [global::ProtoBuf.ProtoMember(183, IsRequired = false, Name=@"DisconnectAnonymous", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestDisconnectAnonymous DisconnectAnonymous {
      get { return _DisconnectAnonymous; }
      set { _DisconnectAnonymous = value; }
    }

    private RequestGetRecordings _GetRecordings = null;
    /// <summary>
    /// Recording list request on tag 184 and recording deletion on 185. The list's result comes
    /// back in the ResponseRecordings member on 234.
    /// </summary>
    [global::ProtoBuf.ProtoMember(184, IsRequired = false, Name=@"GetRecordings", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestGetRecordings GetRecordings {
      get { return _GetRecordings; }
      set { _GetRecordings = value; }
    }

    private RequestDeleteRecording _DeleteRecording = null;
    [global::ProtoBuf.ProtoMember(185, IsRequired = false, Name=@"DeleteRecording", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestDeleteRecording DeleteRecording {
      get { return _DeleteRecording; }
      set { _DeleteRecording = value; }
    }

    private RequestUpdateConversation _UpdateConversation = null;
    /// <summary>
    /// Tags 186 to 191 hold conversation and chat requests: update, transfer, agent take-over,
    /// creation, sending into a conversation and rating. Each is a separate nullable slot.
    /// </summary>
    [global::ProtoBuf.ProtoMember(186, IsRequired = false, Name=@"UpdateConversation", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestUpdateConversation UpdateConversation {
      get { return _UpdateConversation; }
      set { _UpdateConversation = value; }
    }

    private RequestTransferChatTo _TransferChatTo = null;
    [global::ProtoBuf.ProtoMember(187, IsRequired = false, Name=@"TransferChatTo", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestTransferChatTo TransferChatTo {
      get { return _TransferChatTo; }
      set { _TransferChatTo = value; }
    }

    private RequestAgentTakesOverChat _AgentTakesOverChat = null;
    [global::ProtoBuf.ProtoMember(188, IsRequired = false, Name=@"AgentTakesOverChat", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestAgentTakesOverChat AgentTakesOverChat {
      get { return _AgentTakesOverChat; }
      set { _AgentTakesOverChat = value; }
    }

    private RequestCreateConversation _CreateConversation = null;
    [global::ProtoBuf.ProtoMember(189, IsRequired = false, Name=@"CreateConversation", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestCreateConversation CreateConversation {
      get { return _CreateConversation; }
      set { _CreateConversation = value; }
    }

    private RequestSendChatMessageToConversation _SendMessageToConversation = null;
    /// <summary>
    /// The property name SendMessageToConversation differs from its type
    /// RequestSendChatMessageToConversation. Tag 190 is the only fixed link between them on the
    /// wire.
    /// </summary>
    [global::ProtoBuf.ProtoMember(190, IsRequired = false, Name=@"SendMessageToConversation", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestSendChatMessageToConversation SendMessageToConversation {
      get { return _SendMessageToConversation; }
      set { _SendMessageToConversation = value; }
    }

    private RequestChatRating _SendChatRating = null;
    [global::ProtoBuf.ProtoMember(191, IsRequired = false, Name=@"SendChatRating", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestChatRating SendChatRating {
      get { return _SendChatRating; }
      set { _SendChatRating = value; }
    }

    private RequestUpdateUserSettings _UpdateUserSettings = null;
    [global::ProtoBuf.ProtoMember(192, IsRequired = false, Name=@"UpdateUserSettings", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestUpdateUserSettings UpdateUserSettings {
      get { return _UpdateUserSettings; }
      set { _UpdateUserSettings = value; }
    }

    private RequestExactMatch _ExactMatchRequest = null;
    [global::ProtoBuf.ProtoMember(193, IsRequired = false, Name=@"ExactMatchRequest", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestExactMatch ExactMatchRequest {
      get { return _ExactMatchRequest; }
      set { _ExactMatchRequest = value; }
    }

    private RequestGetContactById _GetContactById = null;
    [global::ProtoBuf.ProtoMember(194, IsRequired = false, Name=@"GetContactById", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestGetContactById GetContactById {
      get { return _GetContactById; }
      set { _GetContactById = value; }
    }

    private RequestStartChatMonitoring _StartChatMonitoring = null;
    /// <summary>
    /// Chat monitoring start and stop use tags 195 and 196. Whisper messages follow on 197, all as
    /// independent optional payloads.
    /// </summary>
    [global::ProtoBuf.ProtoMember(195, IsRequired = false, Name=@"StartChatMonitoring", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestStartChatMonitoring StartChatMonitoring {
      get { return _StartChatMonitoring; }
      set { _StartChatMonitoring = value; }
    }

    private RequestStopChatMonitoring _StopChatMonitoring = null;
    [global::ProtoBuf.ProtoMember(196, IsRequired = false, Name=@"StopChatMonitoring", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestStopChatMonitoring StopChatMonitoring {
      get { return _StopChatMonitoring; }
      set { _StopChatMonitoring = value; }
    }

    private RequestWhisperMessage _WhisperMessage = null;
    [global::ProtoBuf.ProtoMember(197, IsRequired = false, Name=@"WhisperMessage", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestWhisperMessage WhisperMessage {
      get { return _WhisperMessage; }
      set { _WhisperMessage = value; }
    }

    private RequestCloseConversation _CloseConversation = null;
    [global::ProtoBuf.ProtoMember(198, IsRequired = false, Name=@"CloseConversation", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestCloseConversation CloseConversation {
      get { return _CloseConversation; }
      set { _CloseConversation = value; }
    }

    private RequestProviderMapping _ProviderMapping = null;
    /// <summary>
    /// Tag 199 is the last request tag in the first block, with the key 1594, sent as 0xBA 0x0C.
    /// Tags 200 to 265 belong to responses, so the next request block starts at 500.
    /// </summary>
    [global::ProtoBuf.ProtoMember(199, IsRequired = false, Name=@"ProviderMapping", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestProviderMapping ProviderMapping {
      get { return _ProviderMapping; }
      set { _ProviderMapping = value; }
    }

    private RequestAvailableProviders _GetMyProviders = null;
    /// <summary>
    /// Tag 500 opens the second request block. Its key is (500 &lt;&lt; 3) | 2 = 4002, sent as 0xA2
    /// 0x1F, still two bytes like every tag up to 2047.
    /// </summary>
    [global::ProtoBuf.ProtoMember(500, IsRequired = false, Name=@"GetMyProviders", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestAvailableProviders GetMyProviders {
      get { return _GetMyProviders; }
      set { _GetMyProviders = value; }
    }

    private RequestMyQueues _GetMyQueues = null;
    [global::ProtoBuf.ProtoMember(501, IsRequired = false, Name=@"GetMyQueues", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestMyQueues GetMyQueues {
      get { return _GetMyQueues; }
      set { _GetMyQueues = value; }
    }

    private RequestGetQMLastMessages _GetQmLastMessages = null;
    /// <summary>
    /// The QM message request on tag 502 is a separate type and tag from the plain last-messages
    /// request on 162, so the two never collide when both are set.
    /// </summary>
    [global::ProtoBuf.ProtoMember(502, IsRequired = false, Name=@"GetQmLastMessages", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestGetQMLastMessages GetQmLastMessages {
      get { return _GetQmLastMessages; }
      set { _GetQmLastMessages = value; }
    }

    private RequestGetConversationEvents _GetConversationEvents = null;
    [global::ProtoBuf.ProtoMember(503, IsRequired = false, Name=@"GetConversationEvents", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestGetConversationEvents GetConversationEvents {
      get { return _GetConversationEvents; }
      set { _GetConversationEvents = value; }
    }

    private RequestGetQMConversationEvents _GetQMConversationEvents = null;
    [global::ProtoBuf.ProtoMember(504, IsRequired = false, Name=@"GetQMConversationEvents", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestGetQMConversationEvents GetQMConversationEvents {
      get { return _GetQMConversationEvents; }
      set { _GetQMConversationEvents = value; }
    }

    private RequestRefreshConversation _RefreshConversation = null;
    [global::ProtoBuf.ProtoMember(505, IsRequired = false, Name=@"RefreshConversation", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestRefreshConversation RefreshConversation {
      get { return _RefreshConversation; }
      set { _RefreshConversation = value; }
    }

    private RequestUpdateMeetingDocuments _UpdateMeetingDocuments = null;
    /// <summary>
    /// Meeting document updates on tag 506. The nested object can be any size, and only its varint
    /// length prefix grows with it: 128 bytes need the two-byte prefix 0x80 0x01.
    /// </summary>
    [global::ProtoBuf.ProtoMember(506, IsRequired = false, Name=@"UpdateMeetingDocuments", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestUpdateMeetingDocuments UpdateMeetingDocuments {
      get { return _UpdateMeetingDocuments; }
      set { _UpdateMeetingDocuments = value; }
    }

    private WmPollings _WebMeetingPollings = null;
    /// <summary>
    /// WmPollings is carried directly on tag 507 without a Request wrapper type. Its role depends
    /// only on this tag.
    /// </summary>
    [global::ProtoBuf.ProtoMember(507, IsRequired = false, Name=@"WebMeetingPollings", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public WmPollings WebMeetingPollings {
      get { return _WebMeetingPollings; }
      set { _WebMeetingPollings = value; }
    }

    private RequestForwardChatMessage _ForwardMessage = null;
    [global::ProtoBuf.ProtoMember(508, IsRequired = false, Name=@"ForwardMessage", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestForwardChatMessage ForwardMessage {
      get { return _ForwardMessage; }
      set { _ForwardMessage = value; }
    }

    private RequestPutWebMeetingReports2 _PutWebMeetingReports2 = null;
    /// <summary>
    /// PutWebMeetingReports2 on tag 509 and PutWebMeetingReports on 157 are distinct members with
    /// distinct types. Setting one leaves the other null, and both can be sent at once.
    /// </summary>
    [global::ProtoBuf.ProtoMember(509, IsRequired = false, Name=@"PutWebMeetingReports2", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestPutWebMeetingReports2 PutWebMeetingReports2 {
      get { return _PutWebMeetingReports2; }
      set { _PutWebMeetingReports2 = value; }
    }

    private RequestGetConversations _GetConversations = null;
    [global::ProtoBuf.ProtoMember(510, IsRequired = false, Name=@"GetConversations", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestGetConversations GetConversations {
      get { return _GetConversations; }
      set { _GetConversations = value; }
    }

    private RequestCloseMeeting _CloseMeeting = null;
    [global::ProtoBuf.ProtoMember(511, IsRequired = false, Name=@"CloseMeeting", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestCloseMeeting CloseMeeting {
      get { return _CloseMeeting; }
      set { _CloseMeeting = value; }
    }

    private RequestSetOfficeHoursMode _SetOfficeHoursMode = null;
    [global::ProtoBuf.ProtoMember(512, IsRequired = false, Name=@"SetOfficeHoursMode", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestSetOfficeHoursMode SetOfficeHoursMode {
      get { return _SetOfficeHoursMode; }
      set { _SetOfficeHoursMode = value; }
    }

    private RequestCheckIpBlocked _RqCheckIpBlocked = null;
    /// <summary>
    /// The property name RqCheckIpBlocked uses its own short prefix, and its answer type
    /// ResponseCheckIpBlocked lives under RespCheckIpBlocked on tag 252.
    /// </summary>
    [global::ProtoBuf.ProtoMember(513, IsRequired = false, Name=@"RqCheckIpBlocked", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestCheckIpBlocked RqCheckIpBlocked {
      get { return _RqCheckIpBlocked; }
      set { _RqCheckIpBlocked = value; }
    }

    private RequestSetLanguage _SetLanguage = null;
    [global::ProtoBuf.ProtoMember(514, IsRequired = false, Name=@"SetLanguage", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestSetLanguage SetLanguage {
      get { return _SetLanguage; }
      set { _SetLanguage = value; }
    }

    private RequestPreviousInteractions _GetPreviousInteractions = null;
    [global::ProtoBuf.ProtoMember(515, IsRequired = false, Name=@"GetPreviousInteractions", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestPreviousInteractions GetPreviousInteractions {
      get { return _GetPreviousInteractions; }
      set { _GetPreviousInteractions = value; }
    }

    private RequestUpdateGroup _UpdateGroup = null;
    [global::ProtoBuf.ProtoMember(516, IsRequired = false, Name=@"UpdateGroup", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestUpdateGroup UpdateGroup {
      get { return _UpdateGroup; }
      set { _UpdateGroup = value; }
    }

    private RequestGetChatTemplateCategories _GetChatTemplateCategories = null;
    /// <summary>
    /// Tags 517 to 522 cover chat template requests: categories, languages, templates, category
    /// update, template update and bulk category update.
    /// </summary>
    [global::ProtoBuf.ProtoMember(517, IsRequired = false, Name=@"GetChatTemplateCategories", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestGetChatTemplateCategories GetChatTemplateCategories {
      get { return _GetChatTemplateCategories; }
      set { _GetChatTemplateCategories = value; }
    }

    private RequestGetChatTemplateLanguages _GetChatTemplateLanguages = null;
    [global::ProtoBuf.ProtoMember(518, IsRequired = false, Name=@"GetChatTemplateLanguages", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestGetChatTemplateLanguages GetChatTemplateLanguages {
      get { return _GetChatTemplateLanguages; }
      set { _GetChatTemplateLanguages = value; }
    }

    private RequestGetChatTemplates _GetChatTemplates = null;
    [global::ProtoBuf.ProtoMember(519, IsRequired = false, Name=@"GetChatTemplates", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestGetChatTemplates GetChatTemplates {
      get { return _GetChatTemplates; }
      set { _GetChatTemplates = value; }
    }

    private RequestUpdateCategory _UpdateCategory = null;
    [global::ProtoBuf.ProtoMember(520, IsRequired = false, Name=@"UpdateCategory", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestUpdateCategory UpdateCategory {
      get { return _UpdateCategory; }
      set { _UpdateCategory = value; }
    }

    private RequestUpdateChatTemplate _UpdateTemplate = null;
    [global::ProtoBuf.ProtoMember(521, IsRequired = false, Name=@"UpdateTemplate", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestUpdateChatTemplate UpdateTemplate {
      get { return _UpdateTemplate; }
      set { _UpdateTemplate = value; }
    }

    private RequestBulkUpdateCategory _BulkUpdateCategory = null;
    [global::ProtoBuf.ProtoMember(522, IsRequired = false, Name=@"BulkUpdateCategory", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestBulkUpdateCategory BulkUpdateCategory {
      get { return _BulkUpdateCategory; }
      set { _BulkUpdateCategory = value; }
    }

    private RequestGetMeetingDetails _GetMeetingDetails = null;
    /// <summary>
    /// Meeting details request on tag 523. Its key is 4186, sent as 0xDA 0x20.
    /// </summary>
    [global::ProtoBuf.ProtoMember(523, IsRequired = false, Name=@"GetMeetingDetails", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestGetMeetingDetails GetMeetingDetails {
      get { return _GetMeetingDetails; }
      set { _GetMeetingDetails = value; }
    }

    private RequestSetMessageEmoji _SetMessageEmoji = null;
    [global::ProtoBuf.ProtoMember(524, IsRequired = false, Name=@"SetMessageEmoji", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestSetMessageEmoji SetMessageEmoji {
      get { return _SetMessageEmoji; }
      set { _SetMessageEmoji = value; }
    }

    private RequestEditChatMessage _EditChatMessage = null;
    [global::ProtoBuf.ProtoMember(525, IsRequired = false, Name=@"EditChatMessage", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestEditChatMessage EditChatMessage {
      get { return _EditChatMessage; }
      set { _EditChatMessage = value; }
    }

    private RequestGetMessages _GetMessagesByIds = null;
    /// <summary>
    /// The property name GetMessagesByIds and the type RequestGetMessages differ. Tag 526 is what
    /// ties the payload to this slot.
    /// </summary>
    [global::ProtoBuf.ProtoMember(526, IsRequired = false, Name=@"GetMessagesByIds", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestGetMessages GetMessagesByIds {
      get { return _GetMessagesByIds; }
      set { _GetMessagesByIds = value; }
    }

    private RequestGetCrmContacts _GetCrmContacts = null;
    [global::ProtoBuf.ProtoMember(527, IsRequired = false, Name=@"GetCrmContacts", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestGetCrmContacts GetCrmContacts {
      get { return _GetCrmContacts; }
      set { _GetCrmContacts = value; }
    }

    private RequestSearchCrmContacts _SearchCrmContacts = null;
    [global::ProtoBuf.ProtoMember(528, IsRequired = false, Name=@"SearchCrmContacts", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestSearchCrmContacts SearchCrmContacts {
      get { return _SearchCrmContacts; }
      set { _SearchCrmContacts = value; }
    }

    private RequestBatchExactMatch _BatchExactMatch = null;
    /// <summary>
    /// Tag 529 is the last of the run that began at 500. No member uses 530 to 554, so fields with
    /// those numbers go to the extension object when read.
    /// </summary>
    [global::ProtoBuf.ProtoMember(529, IsRequired = false, Name=@"BatchExactMatch", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestBatchExactMatch BatchExactMatch {
      get { return _BatchExactMatch; }
      set { _BatchExactMatch = value; }
    }

    private RequestCallReport _CallReport = null;
    /// <summary>
    /// CallReport on tag 555 starts a third request run that ends at 560. New members must avoid
    /// every tag already taken here, stay at or below 536870911 and keep out of the range 19000 to
    /// 19999, which protocol buffers reserve.
    /// </summary>
    [global::ProtoBuf.ProtoMember(555, IsRequired = false, Name=@"CallReport", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestCallReport CallReport {
      get { return _CallReport; }
      set { _CallReport = value; }
    }

    private RequestMonitor _Monitor = null;
    [global::ProtoBuf.ProtoMember(556, IsRequired = false, Name=@"Monitor", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestMonitor Monitor {
      get { return _Monitor; }
      set { _Monitor = value; }
    }

    private RequestAudioTranscode _SendAudioFiles = null;
    [global::ProtoBuf.ProtoMember(557, IsRequired = false, Name=@"SendAudioFiles", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestAudioTranscode SendAudioFiles {
      get { return _SendAudioFiles; }
      set { _SendAudioFiles = value; }
    }

    private RequestCallQualityReport _GetCallQualityReport = null;
    [global::ProtoBuf.ProtoMember(558, IsRequired = false, Name=@"GetCallQualityReport", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestCallQualityReport GetCallQualityReport {
      get { return _GetCallQualityReport; }
      set { _GetCallQualityReport = value; }
    }

    private RequestRights _GetRights = null;
    [global::ProtoBuf.ProtoMember(559, IsRequired = false, Name=@"GetRights", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestRights GetRights {
      get { return _GetRights; }
      set { _GetRights = value; }
    }

    private RequestLookupContactNew _LookupContactNew = null;
    /// <summary>
    /// Tag 560 is the highest tag in the class. Its key is (560 &lt;&lt; 3) | 2 = 4482, sent as
    /// 0x82 0x23.
    /// </summary>
    [global::ProtoBuf.ProtoMember(560, IsRequired = false, Name=@"LookupContactNew", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public RequestLookupContactNew LookupContactNew {
      get { return _LookupContactNew; }
      set { _LookupContactNew = value; }
    }

    private LoginInfo _LoginResponse = null;
    /// <summary>
    /// LoginResponse is declared after the last request but carries tag 200, the first response
    /// tag. Tags, not declaration position, identify members, so moving this block within the class
    /// changes nothing on the wire. Obsolete affects only compile-time warnings.
    /// </summary>
    [global::ProtoBuf.ProtoMember(200, IsRequired = false, Name=@"LoginResponse", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    [global::System.Obsolete]
    public LoginInfo LoginResponse {
      get { return _LoginResponse; }
      set { _LoginResponse = value; }
    }

    private MyExtensionInfo _MyInfo = null;
    /// <summary>
    /// MyExtensionInfo on tag 201. Its key is 1610, sent as 0xCA 0x0C. Like every response slot, it
    /// is null unless the sender filled it.
    /// </summary>
    [global::ProtoBuf.ProtoMember(201, IsRequired = false, Name=@"MyInfo", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public MyExtensionInfo MyInfo {
      get { return _MyInfo; }
      set { _MyInfo = value; }
    }

    private ResponseLookup _LookupResult = null;
    [global::ProtoBuf.ProtoMember(202, IsRequired = false, Name=@"LookupResult", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseLookup LookupResult {
      get { return _LookupResult; }
      set { _LookupResult = value; }
    }

    private ResponseFile _FileResult = null;
    [global::ProtoBuf.ProtoMember(203, IsRequired = false, Name=@"FileResult", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseFile FileResult {
      get { return _FileResult; }
      set { _FileResult = value; }
    }

    private ResponseCallHistory _CallHistory = null;
    [global::ProtoBuf.ProtoMember(204, IsRequired = false, Name=@"CallHistory", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseCallHistory CallHistory {
      get { return _CallHistory; }
      set { _CallHistory = value; }
    }

    private ResponseCallHistoryCount _CallHistoryCount = null;
    [global::ProtoBuf.ProtoMember(205, IsRequired = false, Name=@"CallHistoryCount", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseCallHistoryCount CallHistoryCount {
      get { return _CallHistoryCount; }
      set { _CallHistoryCount = value; }
    }

    private ResponseGetExtensions _Extensions = null;
    [global::ProtoBuf.ProtoMember(206, IsRequired = false, Name=@"Extensions", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseGetExtensions Extensions {
      get { return _Extensions; }
      set { _Extensions = value; }
    }

    private ResponseAcknowledge _Acknowledge = null;
    /// <summary>
    /// Acknowledge on tag 207 has its own type, ResponseAcknowledge, distinct from every data
    /// response. An envelope can carry it alongside other payloads, because nothing in the class
    /// prevents that.
    /// </summary>
    [global::ProtoBuf.ProtoMember(207, IsRequired = false, Name=@"Acknowledge", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseAcknowledge Acknowledge {
      get { return _Acknowledge; }
      set { _Acknowledge = value; }
    }

    private Groups _GroupsInfo = null;
    [global::ProtoBuf.ProtoMember(208, IsRequired = false, Name=@"GroupsInfo", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public Groups GroupsInfo {
      get { return _GroupsInfo; }
      set { _GroupsInfo = value; }
    }

    private ResponseMyMessages _MyChatMessages = null;
    /// <summary>
    /// Chat messages come back on tag 209 as ResponseMyMessages. The obsolete request member
    /// GetMyMessages on 111 still parses, as does this response.
    /// </summary>
    [global::ProtoBuf.ProtoMember(209, IsRequired = false, Name=@"MyChatMessages", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseMyMessages MyChatMessages {
      get { return _MyChatMessages; }
      set { _MyChatMessages = value; }
    }

    private ResponseSystemParameters _SystemParameters = null;
    [global::ProtoBuf.ProtoMember(210, IsRequired = false, Name=@"SystemParameters", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseSystemParameters SystemParameters {
      get { return _SystemParameters; }
      set { _SystemParameters = value; }
    }

    private Queues _QueuesInfo = null;
    [global::ProtoBuf.ProtoMember(211, IsRequired = false, Name=@"QueuesInfo", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public Queues QueuesInfo {
      get { return _QueuesInfo; }
      set { _QueuesInfo = value; }
    }

    private Parkings _ParkingsInfo = null;
    [global::ProtoBuf.ProtoMember(212, IsRequired = false, Name=@"ParkingsInfo", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public Parkings ParkingsInfo {
      get { return _ParkingsInfo; }
      set { _ParkingsInfo = value; }
    }

    private IVRs _IVRsInfo = null;
    /// <summary>
    /// The payload type and property use the names IVRs and IVRsInfo as they stand. Tag 213 is the
    /// wire identity.
    /// </summary>
    [global::ProtoBuf.ProtoMember(213, IsRequired = false, Name=@"IVRsInfo", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public IVRs IVRsInfo {
      get { return _IVRsInfo; }
      set { _IVRsInfo = value; }
    }

    private ResponseConnectionAccessRights _ConnectionCapabilityMask = null;
    [global::ProtoBuf.ProtoMember(214, IsRequired = false, Name=@"ConnectionCapabilityMask", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseConnectionAccessRights ConnectionCapabilityMask {
      get { return _ConnectionCapabilityMask; }
      set { _ConnectionCapabilityMask = value; }
    }

    private ResponseExtensionsChanged _ExtensionsChangedEvent = null;
    [global::ProtoBuf.ProtoMember(215, IsRequired = false, Name=@"ExtensionsChangedEvent", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseExtensionsChanged ExtensionsChangedEvent {
      get { return _ExtensionsChangedEvent; }
      set { _ExtensionsChangedEvent = value; }
    }

    private ResponseGetFolder _GetFolderResponse = null;
    [global::ProtoBuf.ProtoMember(216, IsRequired = false, Name=@"GetFolderResponse", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseGetFolder GetFolderResponse {
      get { return _GetFolderResponse; }
      set { _GetFolderResponse = value; }
    }

    private ResponseContactChanged _ContactChangedEvent = null;
    [global::ProtoBuf.ProtoMember(217, IsRequired = false, Name=@"ContactChangedEvent", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseContactChanged ContactChangedEvent {
      get { return _ContactChangedEvent; }
      set { _ContactChangedEvent = value; }
    }

    private ResponseServerTime _ServerTimeResponse = null;
    [global::ProtoBuf.ProtoMember(218, IsRequired = false, Name=@"ServerTimeResponse", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseServerTime ServerTimeResponse {
      get { return _ServerTimeResponse; }
      set { _ServerTimeResponse = value; }
    }

    private Conferences _ActiveConferences = null;
    /// <summary>
    /// Active conferences arrive as a Conferences object on tag 219. Active web meetings use a
    /// separate WebMeetings object on 224.
    /// </summary>
    [global::ProtoBuf.ProtoMember(219, IsRequired = false, Name=@"ActiveConferences", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public Conferences ActiveConferences {
      get { return _ActiveConferences; }
      set { _ActiveConferences = value; }
    }

    private ResponseMyChatParties _MyChatParties = null;
    [global::ProtoBuf.ProtoMember(220, IsRequired = false, Name=@"MyChatParties", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseMyChatParties MyChatParties {
      get { return _MyChatParties; }
      set { _MyChatParties = value; }
    }

    private ResponseGetMyRights _MyRights = null;
    /// <summary>
    /// Obsolete on a response member does not stop deserialization. A stream with tag 221 still
    /// fills this property, and only code that reads it gets a compiler warning.
    /// </summary>
    [global::ProtoBuf.ProtoMember(221, IsRequired = false, Name=@"MyRights", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    [global::System.Obsolete]
    public ResponseGetMyRights MyRights {
      get { return _MyRights; }
      set { _MyRights = value; }
    }

    private ResponseGreetings _Greetings = null;
    [global::ProtoBuf.ProtoMember(222, IsRequired = false, Name=@"Greetings", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseGreetings Greetings {
      get { return _Greetings; }
      set { _Greetings = value; }
    }

    private ResponseQueueCalls _QueueCalls = null;
    [global::ProtoBuf.ProtoMember(223, IsRequired = false, Name=@"QueueCalls", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseQueueCalls QueueCalls {
      get { return _QueueCalls; }
      set { _QueueCalls = value; }
    }

    private WebMeetings _ActiveWebMeetings = null;
    /// <summary>
    /// Tag 224 carries WebMeetings. The next member uses 226, and tag 225 is not declared in this
    /// class.
    /// </summary>
    [global::ProtoBuf.ProtoMember(224, IsRequired = false, Name=@"ActiveWebMeetings", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public WebMeetings ActiveWebMeetings {
      get { return _ActiveWebMeetings; }
      set { _ActiveWebMeetings = value; }
    }

    private ResponseWebMeetingPrivateRoom _PrivateRoom = null;
    /// <summary>
    /// Tag 226 follows a gap at 225. A field with number 225 in an incoming stream is kept raw in
    /// the extension object and is not attached to any property.
    /// </summary>
    [global::ProtoBuf.ProtoMember(226, IsRequired = false, Name=@"PrivateRoom", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseWebMeetingPrivateRoom PrivateRoom {
      get { return _PrivateRoom; }
      set { _PrivateRoom = value; }
    }

    private MyWebRTCEndpoint _webRTCEndpoint = null;
    [global::ProtoBuf.ProtoMember(227, IsRequired = false, Name=@"webRTCEndpoint", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public MyWebRTCEndpoint webRTCEndpoint {
      get { return _webRTCEndpoint; }
      set { _webRTCEndpoint = value; }
    }

    private ResponseWebRTCChangeSDPState _ChangeSDPStateResponse = null;
    [global::ProtoBuf.ProtoMember(228, IsRequired = false, Name=@"ChangeSDPStateResponse", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseWebRTCChangeSDPState ChangeSDPStateResponse {
      get { return _ChangeSDPStateResponse; }
      set { _ChangeSDPStateResponse = value; }
    }

    private ResponseUnreadMessagesCount _UnreadMessagesCount = null;
    [global::ProtoBuf.ProtoMember(229, IsRequired = false, Name=@"UnreadMessagesCount", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseUnreadMessagesCount UnreadMessagesCount {
      get { return _UnreadMessagesCount; }
      set { _UnreadMessagesCount = value; }
    }

    private ResponseWakeupCalls _WakeupCalls = null;
    [global::ProtoBuf.ProtoMember(230, IsRequired = false, Name=@"WakeupCalls", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseWakeupCalls WakeupCalls {
      get { return _WakeupCalls; }
      set { _WakeupCalls = value; }
    }

    private ResponseOneTimeLogin _OneTimeLogin = null;
    /// <summary>
    /// Obsolete response matching the obsolete request on 176. The tag stays live on the wire in
    /// both directions.
    /// </summary>
    [global::ProtoBuf.ProtoMember(231, IsRequired = false, Name=@"OneTimeLogin", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    [global::System.Obsolete]
    public ResponseOneTimeLogin OneTimeLogin {
      get { return _OneTimeLogin; }
      set { _OneTimeLogin = value; }
    }

    private NotificationChatFileProgress _ChatFileProgress = null;
    /// <summary>
    /// Tags 232 and 233 carry notification types in the same response range. The class treats
    /// notifications exactly like responses, as optional nested messages.
    /// </summary>
    [global::ProtoBuf.ProtoMember(232, IsRequired = false, Name=@"ChatFileProgress", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public NotificationChatFileProgress ChatFileProgress {
      get { return _ChatFileProgress; }
      set { _ChatFileProgress = value; }
    }

    private NotificationC2CState _C2cState = null;
    [global::ProtoBuf.ProtoMember(233, IsRequired = false, Name=@"C2cState", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public NotificationC2CState C2cState {
      get { return _C2cState; }
      set { _C2cState = value; }
    }

    private ResponseRecordings _ResponseRecordings = null;
    [global::ProtoBuf.ProtoMember(234, IsRequired = false, Name=@"ResponseRecordings", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseRecordings ResponseRecordings {
      get { return _ResponseRecordings; }
      set { _ResponseRecordings = value; }
    }

    private NotificationConversationRemoved _ConversationRemoved = null;
    [global::ProtoBuf.ProtoMember(235, IsRequired = false, Name=@"ConversationRemoved", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public NotificationConversationRemoved ConversationRemoved {
      get { return _ConversationRemoved; }
      set { _ConversationRemoved = value; }
    }

    private ResponseConversationInfo _ConversationInfo = null;
    [global::ProtoBuf.ProtoMember(236, IsRequired = false, Name=@"ConversationInfo", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseConversationInfo ConversationInfo {
      get { return _ConversationInfo; }
      set { _ConversationInfo = value; }
    }

    private NotificationChatTransferred _ChatTransferred = null;
    [global::ProtoBuf.ProtoMember(237, IsRequired = false, Name=@"ChatTransferred", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public NotificationChatTransferred ChatTransferred {
      get { return _ChatTransferred; }
      set { _ChatTransferred = value; }
    }

    private NotificationChatRating _ChatRating = null;
    [global::ProtoBuf.ProtoMember(238, IsRequired = false, Name=@"ChatRating", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public NotificationChatRating ChatRating {
      get { return _ChatRating; }
      set { _ChatRating = value; }
    }

    private AnonymousSessionClosed _AnonymousClosed = null;
    /// <summary>
    /// AnonymousSessionClosed is carried directly on tag 239, with the property name
    /// AnonymousClosed.
    /// </summary>
    [global::ProtoBuf.ProtoMember(239, IsRequired = false, Name=@"AnonymousClosed", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public AnonymousSessionClosed AnonymousClosed {
      get { return _AnonymousClosed; }
      set { _AnonymousClosed = value; }
    }

    private ResponseExactMatch _ExactMatchResponse = null;
    [global::ProtoBuf.ProtoMember(240, IsRequired = false, Name=@"ExactMatchResponse", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseExactMatch ExactMatchResponse {
      get { return _ExactMatchResponse; }
      set { _ExactMatchResponse = value; }
    }

    private NotificationChatMessageStatus _DeliveryStatus = null;
    [global::ProtoBuf.ProtoMember(241, IsRequired = false, Name=@"DeliveryStatus", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public NotificationChatMessageStatus DeliveryStatus {
      get { return _DeliveryStatus; }
      set { _DeliveryStatus = value; }
    }

    private ResponseChatMonitoring _ChatMonitoringFullState = null;
    [global::ProtoBuf.ProtoMember(242, IsRequired = false, Name=@"ChatMonitoringFullState", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseChatMonitoring ChatMonitoringFullState {
      get { return _ChatMonitoringFullState; }
      set { _ChatMonitoringFullState = value; }
    }

    private ChatMonitoringEvent _ChatMonitoringNotification = null;
    [global::ProtoBuf.ProtoMember(243, IsRequired = false, Name=@"ChatMonitoringNotification", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ChatMonitoringEvent ChatMonitoringNotification {
      get { return _ChatMonitoringNotification; }
      set { _ChatMonitoringNotification = value; }
    }

    private ResponseAvailableProviders _MyProviders = null;
    /// <summary>
    /// The provider list on tag 244 and the queue list on 245 are independent slots. One envelope
    /// may carry either, both or neither.
    /// </summary>
    [global::ProtoBuf.ProtoMember(244, IsRequired = false, Name=@"MyProviders", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseAvailableProviders MyProviders {
      get { return _MyProviders; }
      set { _MyProviders = value; }
    }

    private ResponseMyQueues _MyQueues = null;
    [global::ProtoBuf.ProtoMember(245, IsRequired = false, Name=@"MyQueues", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseMyQueues MyQueues {
      get { return _MyQueues; }
      set { _MyQueues = value; }
    }

    private ResponseConversationEvents _ConversationEvents = null;
    [global::ProtoBuf.ProtoMember(246, IsRequired = false, Name=@"ConversationEvents", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseConversationEvents ConversationEvents {
      get { return _ConversationEvents; }
      set { _ConversationEvents = value; }
    }

    private WmBridgeParameters _WmParams = null;
    /// <summary>
    /// The bridge parameters type WmBridgeParameters is carried on tag 247 under the short name
    /// WmParams, which is kept as it stands.
    /// </summary>
    [global::ProtoBuf.ProtoMember(247, IsRequired = false, Name=@"WmParams", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public WmBridgeParameters WmParams {
      get { return _WmParams; }
      set { _WmParams = value; }
    }

    private MeetingRows _NotificationMeetingRows = null;
    [global::ProtoBuf.ProtoMember(248, IsRequired = false, Name=@"NotificationMeetingRows", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public MeetingRows NotificationMeetingRows {
      get { return _NotificationMeetingRows; }
      set { _NotificationMeetingRows = value; }
    }

    private ResponseGetConversations _ResponseConversations = null;
    [global::ProtoBuf.ProtoMember(249, IsRequired = false, Name=@"ResponseConversations", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseGetConversations ResponseConversations {
      get { return _ResponseConversations; }
      set { _ResponseConversations = value; }
    }

    private MeetingStateNotification _MeetingState = null;
    /// <summary>
    /// The singular MeetingStateNotification on tag 250 and the plural MeetingStateNotifications on
    /// 251 are different types. A receiver must check both slots.
    /// </summary>
    [global::ProtoBuf.ProtoMember(250, IsRequired = false, Name=@"MeetingState", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public MeetingStateNotification MeetingState {
      get { return _MeetingState; }
      set { _MeetingState = value; }
    }

    private MeetingStateNotifications _MeetingStates = null;
    [global::ProtoBuf.ProtoMember(251, IsRequired = false, Name=@"MeetingStates", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public MeetingStateNotifications MeetingStates {
      get { return _MeetingStates; }
      set { _MeetingStates = value; }
    }

    private ResponseCheckIpBlocked _RespCheckIpBlocked = null;
    [global::ProtoBuf.ProtoMember(252, IsRequired = false, Name=@"RespCheckIpBlocked", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseCheckIpBlocked RespCheckIpBlocked {
      get { return _RespCheckIpBlocked; }
      set { _RespCheckIpBlocked = value; }
    }

    private ResponsePreviousInteractions _PreviousInteractions = null;
    [global::ProtoBuf.ProtoMember(253, IsRequired = false, Name=@"PreviousInteractions", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponsePreviousInteractions PreviousInteractions {
      get { return _PreviousInteractions; }
      set { _PreviousInteractions = value; }
    }

    private ResponseGetChatTemplateCategories _ChatTemplateCategories = null;
    /// <summary>
    /// Tags 254 to 256 return the chat template categories, languages and templates as separate
    /// response types.
    /// </summary>
    [global::ProtoBuf.ProtoMember(254, IsRequired = false, Name=@"ChatTemplateCategories", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseGetChatTemplateCategories ChatTemplateCategories {
      get { return _ChatTemplateCategories; }
      set { _ChatTemplateCategories = value; }
    }

    private ResponseGetChatTemplateLanguages _ChatTemplateLanguages = null;
    [global::ProtoBuf.ProtoMember(255, IsRequired = false, Name=@"ChatTemplateLanguages", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseGetChatTemplateLanguages ChatTemplateLanguages {
      get { return _ChatTemplateLanguages; }
      set { _ChatTemplateLanguages = value; }
    }

    private ResponseGetChatTemplates _ChatTemplates = null;
    [global::ProtoBuf.ProtoMember(256, IsRequired = false, Name=@"ChatTemplates", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseGetChatTemplates ChatTemplates {
      get { return _ChatTemplates; }
      set { _ChatTemplates = value; }
    }

    private ResponseMeetingDetails _MeetingDetails = null;
    [global::ProtoBuf.ProtoMember(257, IsRequired = false, Name=@"MeetingDetails", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseMeetingDetails MeetingDetails {
      get { return _MeetingDetails; }
      set { _MeetingDetails = value; }
    }

    private NotificationChatMessageChanged _ChatMessageChanged = null;
    [global::ProtoBuf.ProtoMember(258, IsRequired = false, Name=@"ChatMessageChanged", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public NotificationChatMessageChanged ChatMessageChanged {
      get { return _ChatMessageChanged; }
      set { _ChatMessageChanged = value; }
    }

    private ResponseCrmContacts _CrmContactList = null;
    [global::ProtoBuf.ProtoMember(259, IsRequired = false, Name=@"CrmContactList", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseCrmContacts CrmContactList {
      get { return _CrmContactList; }
      set { _CrmContactList = value; }
    }

    private ResponseSearchCrmContacts _FoundCrmContacts = null;
    [global::ProtoBuf.ProtoMember(260, IsRequired = false, Name=@"FoundCrmContacts", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseSearchCrmContacts FoundCrmContacts {
      get { return _FoundCrmContacts; }
      set { _FoundCrmContacts = value; }
    }

    private ResponseCallControl _CallControlResponse = null;
    /// <summary>
    /// Call control responses use tag 261, a type of their own, separate from the generic
    /// Acknowledge on 207.
    /// </summary>
    [global::ProtoBuf.ProtoMember(261, IsRequired = false, Name=@"CallControlResponse", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseCallControl CallControlResponse {
      get { return _CallControlResponse; }
      set { _CallControlResponse = value; }
    }

    private ResponseCallQualityReport _CallQualityReport = null;
    [global::ProtoBuf.ProtoMember(262, IsRequired = false, Name=@"CallQualityReport", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseCallQualityReport CallQualityReport {
      get { return _CallQualityReport; }
      set { _CallQualityReport = value; }
    }

    private ResponseBatchExactMatch _BatchExactMatchResult = null;
    [global::ProtoBuf.ProtoMember(263, IsRequired = false, Name=@"BatchExactMatchResult", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseBatchExactMatch BatchExactMatchResult {
      get { return _BatchExactMatchResult; }
      set { _BatchExactMatchResult = value; }
    }

    private ResponseAudioTranscode _AudioTranscodeResults = null;
    [global::ProtoBuf.ProtoMember(264, IsRequired = false, Name=@"AudioTranscodeResults", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseAudioTranscode AudioTranscodeResults {
      get { return _AudioTranscodeResults; }
      set { _AudioTranscodeResults = value; }
    }

    private ResponseRights _Rights = null;
    /// <summary>
    /// Tag 265 is the highest response tag. Its key is (265 &lt;&lt; 3) | 2 = 2122, sent as 0xCA
    /// 0x10.
    /// </summary>
    [global::ProtoBuf.ProtoMember(265, IsRequired = false, Name=@"Rights", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ResponseRights Rights {
      get { return _Rights; }
      set { _Rights = value; }
    }

    /// <summary>
    /// Starts null and is filled on demand. protobuf-net keeps here the raw bytes of every field
    /// whose tag matches no member of this class, and writes them back when the envelope is
    /// serialized. Unknown payloads therefore survive a read followed by a write.
    /// </summary>
    private global::ProtoBuf.IExtension extensionObject;
    /// <summary>
    /// Explicit interface implementation, so it is reachable only through an IExtensible reference.
    /// Extensible.GetExtensionObject gets the field by ref. With createIfMissing true, it allocates
    /// the store and assigns it to extensionObject on first use. With false, it returns the current
    /// value, which is null until unknown data has been read or creation was requested.
    /// </summary>
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      { return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing); }
  }

}
