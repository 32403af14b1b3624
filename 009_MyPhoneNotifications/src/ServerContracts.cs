/*
 * Protocol contracts that GenericMessage and the server (049) name and no file declared yet. Their
 * members are the ones the server reads and writes; tags follow the order of first use. Optional
 * members stay off the wire while null; list members are repeated fields.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace MyPhone.Notifications
{
  [ProtoContract(Name = @"RequestServerTime")]
  public partial class RequestServerTime : IExtensible
  {
    /// <summary>
    /// Holds any fields a peer sends that this contract does not declare.
    /// Extensible.GetExtensionObject creates it only when asked with createIfMissing set, so a
    /// RequestServerTime that is decoded and encoded again keeps those unknown fields.
    /// RequestServerTime declares no members, so everything it carries lands here.
    /// </summary>
    private IExtension extensionObject;
    /// <summary>
    /// The interface is implemented explicitly, so protobuf-net reaches the store through
    /// IExtensible while ordinary callers of the class do not see it. The field is passed by ref so
    /// the helper can assign the instance it creates back into this object.
    /// </summary>
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"ResponseServerTime")]
  public partial class ResponseServerTime : IExtensible
  {
    /// <summary>
    /// A plain DateTime, not DateTime?, so a message without tag 1 leaves the property at
    /// default(DateTime) instead of null. That differs from ArrivedAtMSecs at tag 2, where an
    /// absent field reads back as null.
    /// </summary>
    [ProtoMember(1, IsRequired = false, Name = @"ArrivedAtServerLocalUTCtime")]
    public DateTime ArrivedAtServerLocalUTCtime { get; set; }
    /// <summary>
    /// Milliseconds are carried as their own int? beside the DateTime at tag 1. When null, tag 2 is
    /// not written, so a reader cannot tell an unset value from a message that never had it.
    /// </summary>
    [ProtoMember(2, IsRequired = false, Name = @"ArrivedAtMSecs")]
    public int? ArrivedAtMSecs { get; set; }
    /// <summary>
    /// Same shape as ArrivedAtServerLocalUTCtime at tag 1: non-nullable, so an absent tag 3 reads
    /// as default(DateTime).
    /// </summary>
    [ProtoMember(3, IsRequired = false, Name = @"SentAtServerLocalUTCtime")]
    public DateTime SentAtServerLocalUTCtime { get; set; }
    /// <summary>
    /// Pairs with tag 3 the way ArrivedAtMSecs pairs with tag 1. It is nullable, so a reader can
    /// tell an absent value from 0.
    /// </summary>
    [ProtoMember(4, IsRequired = false, Name = @"SentAtMSecs")]
    public int? SentAtMSecs { get; set; }
    /// <summary>
    /// Unknown fields of a ResponseServerTime are kept here. A member added later under tag 5 by a
    /// peer survives a read and re-write by this code.
    /// </summary>
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"RequestGetGreetings")]
  public partial class RequestGetGreetings : IExtensible
  {
    /// <summary>
    /// RequestGetGreetings declares no fields. The request is the message itself, and
    /// ResponseGreetings carries the answer.
    /// </summary>
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"ResponseGreetings")]
  public partial class ResponseGreetings : IExtensible
  {
    /// <summary>
    /// ResponseGreetings uses the same six tags, names and string types as RequestSetGreetings (1
    /// Default through 6 Custom2). A value read from one can therefore be copied member by member
    /// into the other without renumbering.
    /// </summary>
    [ProtoMember(1, IsRequired = false, Name = @"Default")]
    public string Default { get; set; }
    [ProtoMember(2, IsRequired = false, Name = @"Available")]
    public string Available { get; set; }
    [ProtoMember(3, IsRequired = false, Name = @"Away")]
    public string Away { get; set; }
    [ProtoMember(4, IsRequired = false, Name = @"OutOfOffice")]
    public string OutOfOffice { get; set; }
    /// <summary>
    /// Tags 5 and 6 are the two Custom slots. Each is written only when its string is not null.
    /// </summary>
    [ProtoMember(5, IsRequired = false, Name = @"Custom1")]
    public string Custom1 { get; set; }
    [ProtoMember(6, IsRequired = false, Name = @"Custom2")]
    public string Custom2 { get; set; }
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"RequestSetGreetings")]
  public partial class RequestSetGreetings : IExtensible
  {
    /// <summary>
    /// Same tag layout as ResponseGreetings. Changing a tag here without changing it there would
    /// break the one-to-one match between the two contracts.
    /// </summary>
    [ProtoMember(1, IsRequired = false, Name = @"Default")]
    public string Default { get; set; }
    [ProtoMember(2, IsRequired = false, Name = @"Available")]
    public string Available { get; set; }
    [ProtoMember(3, IsRequired = false, Name = @"Away")]
    public string Away { get; set; }
    [ProtoMember(4, IsRequired = false, Name = @"OutOfOffice")]
    public string OutOfOffice { get; set; }
    [ProtoMember(5, IsRequired = false, Name = @"Custom1")]
    public string Custom1 { get; set; }
    [ProtoMember(6, IsRequired = false, Name = @"Custom2")]
    public string Custom2 { get; set; }
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"RequestPlayVMGreetingOnPhone")]
  public partial class RequestPlayVMGreetingOnPhone : IExtensible
  {
    /// <summary>
    /// The only member of RequestPlayVMGreetingOnPhone. RequestRecordVMGreetingFromPhone uses the
    /// same tag 1 and name for its own FileName.
    /// </summary>
    [ProtoMember(1, IsRequired = false, Name = @"FileName")]
    public string FileName { get; set; }
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"RequestRecordVMGreetingFromPhone")]
  public partial class RequestRecordVMGreetingFromPhone : IExtensible
  {
    /// <summary>
    /// Same tag, name and type as FileName in RequestPlayVMGreetingOnPhone.
    /// </summary>
    [ProtoMember(1, IsRequired = false, Name = @"FileName")]
    public string FileName { get; set; }
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"RequestGetFolder")]
  public partial class RequestGetFolder : IExtensible
  {
    /// <summary>
    /// UsersFolder? is nullable, so leaving Folder null omits tag 1 instead of sending the enum's
    /// zero value.
    /// </summary>
    [ProtoMember(1, IsRequired = false, Name = @"Folder")]
    public UsersFolder? Folder { get; set; }
    /// <summary>
    /// An optional group id sent with the folder. A null IdGroup keeps tag 2 out of the request.
    /// </summary>
    [ProtoMember(2, IsRequired = false, Name = @"IdGroup")]
    public int? IdGroup { get; set; }
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"ResponseGetFolder")]
  public partial class ResponseGetFolder : IExtensible
  {
    /// <summary>
    /// Folder keeps tag 1 and the UsersFolder? type used by RequestGetFolder and RequestDeleteFile.
    /// </summary>
    [ProtoMember(1, IsRequired = false, Name = @"Folder")]
    public UsersFolder? Folder { get; set; }
    /// <summary>
    /// Initialised to an empty list, so Files is never null on a new object. protobuf-net adds each
    /// decoded entry to this list: a response with three names yields Count 3, and one with none
    /// leaves it empty.
    /// </summary>
    [ProtoMember(2, Name = @"Files")]
    public List<string> Files { get; set; } = new List<string>();
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"RequestDeleteFile")]
  public partial class RequestDeleteFile : IExtensible
  {
    /// <summary>
    /// Shares tag 1 and the UsersFolder? type with RequestGetFolder. File at tag 2 is a single
    /// name, not the list that ResponseGetFolder returns.
    /// </summary>
    [ProtoMember(1, IsRequired = false, Name = @"Folder")]
    public UsersFolder? Folder { get; set; }
    [ProtoMember(2, IsRequired = false, Name = @"File")]
    public string File { get; set; }
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"RequestGetMyRights")]
  public partial class RequestGetMyRights : IExtensible
  {
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"ResponseGetMyRights")]
  public partial class ResponseGetMyRights : IExtensible
  {
    /// <summary>
    /// Being bool?, this has three readable states. null means tag 1 was absent, false means it was
    /// sent as false, and true means it was sent as true.
    /// </summary>
    [ProtoMember(1, IsRequired = false, Name = @"CanModifyCompanyBook")]
    public bool? CanModifyCompanyBook { get; set; }
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"RequestSetLanguage")]
  public partial class RequestSetLanguage : IExtensible
  {
    [ProtoMember(1, IsRequired = false, Name = @"Language")]
    public string Language { get; set; }
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"RequestSetQueueStatus")]
  public partial class RequestSetQueueStatus : IExtensible
  {
    /// <summary>
    /// QueueId and AgentId are both int?. Each is written only when it holds a value, so one can be
    /// sent without the other.
    /// </summary>
    [ProtoMember(1, IsRequired = false, Name = @"QueueId")]
    public int? QueueId { get; set; }
    [ProtoMember(2, IsRequired = false, Name = @"AgentId")]
    public int? AgentId { get; set; }
    /// <summary>
    /// Sending false writes tag 3 with value false, while null omits it. A reader tells the two
    /// apart through HasValue.
    /// </summary>
    [ProtoMember(3, IsRequired = false, Name = @"NewQueueStatus")]
    public bool? NewQueueStatus { get; set; }
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"RequestResetMyMissedCalls")]
  public partial class RequestResetMyMissedCalls : IExtensible
  {
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"RequestUpdateFavorites")]
  public partial class RequestUpdateFavorites : IExtensible
  {
    /// <summary>
    /// Action is flagged IsRequired = true at tag 1, unlike the optional members in most of these
    /// contracts. Several list wrappers below (MyWebRTCEndpoint, Queues, WebMeetingParticipants,
    /// WebMeetings) use the same tag 1 Action pattern.
    /// </summary>
    [ProtoMember(1, IsRequired = true, Name = @"Action")]
    public ActionType? Action { get; set; }
    /// <summary>
    /// Starts empty and is never null on a new object. Each extension number is one repeated entry
    /// at tag 2.
    /// </summary>
    [ProtoMember(2, Name = @"ExtensionNumbers")]
    public List<string> ExtensionNumbers { get; set; } = new List<string>();
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"RequestSetSharedBlfs")]
  public partial class RequestSetSharedBlfs : IExtensible
  {
    /// <summary>
    /// SharedBlfs is a single string, not a list, so any structure inside it is opaque to this
    /// contract.
    /// </summary>
    [ProtoMember(1, IsRequired = false, Name = @"SharedBlfs")]
    public string SharedBlfs { get; set; }
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"RequestUpdateFwdProfile")]
  public partial class RequestUpdateFwdProfile : IExtensible
  {
    /// <summary>
    /// Update is a nested ForwardingProfiles message. When it is null, tag 1 is not written and a
    /// reader gets null back.
    /// </summary>
    [ProtoMember(1, IsRequired = false, Name = @"Update")]
    public ForwardingProfiles Update { get; set; }
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"RequestUpdateUserSettings")]
  public partial class RequestUpdateUserSettings : IExtensible
  {
    /// <summary>
    /// Settings is a nested UserSettings message. It follows the same null-omits rule as Update in
    /// RequestUpdateFwdProfile.
    /// </summary>
    [ProtoMember(1, IsRequired = false, Name = @"Settings")]
    public UserSettings Settings { get; set; }
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"RequestUpdateWebRtcInboundRules")]
  public partial class RequestUpdateWebRtcInboundRules : IExtensible
  {
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"RequestRecordCall")]
  public partial class RequestRecordCall : IExtensible
  {
    /// <summary>
    /// A non-nullable int marked IsRequired = true. protobuf-net therefore writes it even when it
    /// is 0, so a LocalConnectionId of 0 still reaches the reader as tag 1 with value 0.
    /// </summary>
    [ProtoMember(1, IsRequired = true, Name = @"LocalConnectionId")]
    public int LocalConnectionId { get; set; }
    /// <summary>
    /// IsLocal and Folder (tags 2 and 3) are optional. Tags 1 to 3 match
    /// RequestControlCallRecording exactly.
    /// </summary>
    [ProtoMember(2, IsRequired = false, Name = @"IsLocal")]
    public bool? IsLocal { get; set; }
    [ProtoMember(3, IsRequired = false, Name = @"Folder")]
    public string Folder { get; set; }
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"RequestControlCallRecording")]
  public partial class RequestControlCallRecording : IExtensible
  {
    /// <summary>
    /// Tags 1 to 3 repeat RequestRecordCall's LocalConnectionId, IsLocal and Folder with the same
    /// names and types, including the required non-nullable tag 1.
    /// </summary>
    [ProtoMember(1, IsRequired = true, Name = @"LocalConnectionId")]
    public int LocalConnectionId { get; set; }
    [ProtoMember(2, IsRequired = false, Name = @"IsLocal")]
    public bool? IsLocal { get; set; }
    [ProtoMember(3, IsRequired = false, Name = @"Folder")]
    public string Folder { get; set; }
    /// <summary>
    /// RecAction is the one member RequestControlCallRecording adds over RequestRecordCall. It is
    /// nullable, so an unset action writes no tag 4.
    /// </summary>
    [ProtoMember(4, IsRequired = false, Name = @"RecAction")]
    public RecordingAction? RecAction { get; set; }
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"RequestPlayRecording")]
  public partial class RequestPlayRecording : IExtensible
  {
    /// <summary>
    /// Id is int?, so a request without an id sends an empty message body instead of an Id of 0.
    /// </summary>
    [ProtoMember(1, IsRequired = false, Name = @"Id")]
    public int? Id { get; set; }
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"RequestConnectionAccessRights")]
  public partial class RequestConnectionAccessRights : IExtensible
  {
    /// <summary>
    /// Unlike the required int LocalConnectionId in the recording requests, this one is int? and
    /// optional, so it may be absent.
    /// </summary>
    [ProtoMember(1, IsRequired = false, Name = @"LocalConnectionId")]
    public int? LocalConnectionId { get; set; }
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"ResponseConnectionAccessRights")]
  public partial class ResponseConnectionAccessRights : IExtensible
  {
    /// <summary>
    /// ConnectionCapabilities comes back as a bare int?. This contract does not split it into named
    /// parts.
    /// </summary>
    [ProtoMember(1, IsRequired = false, Name = @"ConnectionCapabilities")]
    public int? ConnectionCapabilities { get; set; }
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"RequestWelcomeEmail")]
  public partial class RequestWelcomeEmail : IExtensible
  {
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"RequestWebRTCChangeSDPState")]
  public partial class RequestWebRTCChangeSDPState : IExtensible
  {
    /// <summary>
    /// Several wire names here (sdpType, transactionId, sdp, destination_number,
    /// replace_connection_id) keep their lower-case or underscore form. On the wire only the tag
    /// number identifies a field, so renaming a property leaves the encoding unchanged, while
    /// changing a tag does not.
    /// </summary>
    [ProtoMember(1, IsRequired = false, Name = @"Id")]
    public int? Id { get; set; }
    /// <summary>
    /// sdpType is a nullable enum. When null, tag 2 is skipped instead of sending the enum's zero
    /// member.
    /// </summary>
    [ProtoMember(2, IsRequired = false, Name = @"sdpType")]
    public WebRTCEndpointSDPState? sdpType { get; set; }
    [ProtoMember(3, IsRequired = false, Name = @"transactionId")]
    public int? transactionId { get; set; }
    [ProtoMember(4, IsRequired = false, Name = @"sdp")]
    public string sdp { get; set; }
    /// <summary>
    /// destination_number, CallerDisplayName and CallerID (tags 5 to 7) are independent optional
    /// strings. Any of them can be sent alone.
    /// </summary>
    [ProtoMember(5, IsRequired = false, Name = @"destination_number")]
    public string destination_number { get; set; }
    [ProtoMember(6, IsRequired = false, Name = @"CallerDisplayName")]
    public string CallerDisplayName { get; set; }
    [ProtoMember(7, IsRequired = false, Name = @"CallerID")]
    public string CallerID { get; set; }
    /// <summary>
    /// replace_connection_id is int?. Null leaves tag 8 out, and 0 is sent as an explicit value.
    /// </summary>
    [ProtoMember(8, IsRequired = false, Name = @"replace_connection_id")]
    public int? replace_connection_id { get; set; }
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"MyWebRTCEndpoint")]
  public partial class MyWebRTCEndpoint : IExtensible
  {
    /// <summary>
    /// Required Action at tag 1, then optional state, then the repeated Items at tag 4. This is the
    /// same wrapper shape as Queues and WebMeetings.
    /// </summary>
    [ProtoMember(1, IsRequired = true, Name = @"Action")]
    public ActionType? Action { get; set; }
    [ProtoMember(2, IsRequired = false, Name = @"isWebRTCEnpointRegistered")]
    public bool? isWebRTCEnpointRegistered { get; set; }
    [ProtoMember(3, IsRequired = false, Name = @"DeviceContact")]
    public string DeviceContact { get; set; }
    /// <summary>
    /// Initialised empty. Each WebRTCCall entry is a nested message repeated under tag 4, so two
    /// calls produce two tag-4 entries.
    /// </summary>
    [ProtoMember(4, Name = @"Items")]
    public List<WebRTCCall> Items { get; set; } = new List<WebRTCCall>();
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"Queues")]
  public partial class Queues : IExtensible
  {
    /// <summary>
    /// Queues wraps QueueStat entries in the same way MyWebRTCEndpoint wraps WebRTCCall: a required
    /// Action at tag 1 and a list at tag 2.
    /// </summary>
    [ProtoMember(1, IsRequired = true, Name = @"Action")]
    public ActionType? Action { get; set; }
    [ProtoMember(2, Name = @"Items")]
    public List<QueueStat> Items { get; set; } = new List<QueueStat>();
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"ResponseContactChanged")]
  public partial class ResponseContactChanged : IExtensible
  {
    /// <summary>
    /// Carries one nested Contact under tag 1. A null Update writes an empty
    /// ResponseContactChanged.
    /// </summary>
    [ProtoMember(1, IsRequired = false, Name = @"Update")]
    public Contact Update { get; set; }
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"ResponseExtensionsChanged")]
  public partial class ResponseExtensionsChanged : IExtensible
  {
    /// <summary>
    /// ResponseExtensionsChanged has no declared fields. Any content a peer puts in it is kept
    /// here.
    /// </summary>
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"RequestConversationChange")]
  public partial class RequestConversationChange : IExtensible
  {
    /// <summary>
    /// All members before Participants are optional. A change request can carry only IdConversation
    /// and, for example, IsArchived, with the name fields left null and unsent.
    /// </summary>
    [ProtoMember(1, IsRequired = false, Name = @"IdConversation")]
    public int? IdConversation { get; set; }
    [ProtoMember(2, IsRequired = false, Name = @"PublicName")]
    public string PublicName { get; set; }
    [ProtoMember(3, IsRequired = false, Name = @"PrivateName")]
    public string PrivateName { get; set; }
    [ProtoMember(4, IsRequired = false, Name = @"IsArchived")]
    public bool? IsArchived { get; set; }
    /// <summary>
    /// Participants is a repeated ChatRecipientEx at tag 5. It starts as an empty list, so adding
    /// recipients needs no null check.
    /// </summary>
    [ProtoMember(5, Name = @"Participants")]
    public List<ChatRecipientEx> Participants { get; set; } = new List<ChatRecipientEx>();
    /// <summary>Held by the server only; not on the wire.</summary>
    public MyPhoneServer.Common.IClient Client { get; set; }
    /// <summary>Held by the server only; not on the wire.</summary>
    public Integration.Crm.Storing.ICrmProcessorFactory CrmProcessorFactory { get; set; }
    /// <summary>
    /// Only the ProtoMember-tagged properties above are encoded. Client and CrmProcessorFactory
    /// have no tag, so they are neither written nor restored, and fields a peer sends that are not
    /// declared here land in this store.
    /// </summary>
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"WebMeetingParticipant")]
  public partial class WebMeetingParticipant : IExtensible
  {
    /// <summary>
    /// WebMeetingParticipant is used both on its own, as WebMeetingState.Organizer at tag 13, and
    /// inside WebMeetingParticipants.Items.
    /// </summary>
    [ProtoMember(1, IsRequired = true, Name = @"Action")]
    public ActionType? Action { get; set; }
    [ProtoMember(2, IsRequired = false, Name = @"Name")]
    public string Name { get; set; }
    [ProtoMember(3, IsRequired = false, Name = @"Email")]
    public string Email { get; set; }
    [ProtoMember(4, IsRequired = false, Name = @"ExtensionNumber")]
    public string ExtensionNumber { get; set; }
    /// <summary>
    /// Key is an optional string. Like the other strings here, null keeps tag 5 out of the message.
    /// </summary>
    [ProtoMember(5, IsRequired = false, Name = @"Key")]
    public string Key { get; set; }
    /// <summary>
    /// Moderator is bool?. Null means not stated, which a reader can tell apart from an explicit
    /// false.
    /// </summary>
    [ProtoMember(6, IsRequired = false, Name = @"Moderator")]
    public bool? Moderator { get; set; }
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"WebMeetingParticipants")]
  public partial class WebMeetingParticipants : IExtensible
  {
    /// <summary>
    /// A wrapper message with its own required Action. WebMeetingState refers to it at tag 14, so a
    /// meeting's participant list arrives as one nested message holding repeated
    /// WebMeetingParticipant entries.
    /// </summary>
    [ProtoMember(1, IsRequired = true, Name = @"Action")]
    public ActionType? Action { get; set; }
    /// <summary>
    /// Starts empty. Each participant is one nested entry at tag 2 of this wrapper.
    /// </summary>
    [ProtoMember(2, Name = @"Items")]
    public List<WebMeetingParticipant> Items { get; set; } = new List<WebMeetingParticipant>();
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"WebMeetingState")]
  public partial class WebMeetingState : IExtensible
  {
    /// <summary>
    /// WebMeetingState is the largest contract here and is reused in three places.
    /// WebMeetings.Items holds a list of it, RequestUpsertScheduledConference embeds one at tag 16,
    /// and Organizer and Participants nest the participant types inside it.
    /// </summary>
    [ProtoMember(1, IsRequired = true, Name = @"Action")]
    public ActionType? Action { get; set; }
    [ProtoMember(2, IsRequired = false, Name = @"Id")]
    public int? Id { get; set; }
    [ProtoMember(3, IsRequired = false, Name = @"Name")]
    public string Name { get; set; }
    [ProtoMember(4, IsRequired = false, Name = @"Description")]
    public string Description { get; set; }
    /// <summary>
    /// StartAtUTC is a string, not a DateTime. Its format is whatever the sender writes, and this
    /// contract does not parse it.
    /// </summary>
    [ProtoMember(5, IsRequired = false, Name = @"StartAtUTC")]
    public string StartAtUTC { get; set; }
    /// <summary>
    /// Duration is a bare int? with no unit stated in the contract.
    /// </summary>
    [ProtoMember(6, IsRequired = false, Name = @"Duration")]
    public int? Duration { get; set; }
    [ProtoMember(7, IsRequired = false, Name = @"Type")]
    public MeetingType? Type { get; set; }
    [ProtoMember(8, IsRequired = false, Name = @"MeetingProfile")]
    public WebMeetingProfile? MeetingProfile { get; set; }
    [ProtoMember(9, IsRequired = false, Name = @"Pin")]
    public string Pin { get; set; }
    [ProtoMember(10, IsRequired = false, Name = @"NumberToCall")]
    public string NumberToCall { get; set; }
    [ProtoMember(11, IsRequired = false, Name = @"JoinLink")]
    public string JoinLink { get; set; }
    [ProtoMember(12, IsRequired = false, Name = @"EmailBody")]
    public string EmailBody { get; set; }
    /// <summary>
    /// Organizer is a single nested WebMeetingParticipant. Participants at tag 14 holds the rest
    /// through the WebMeetingParticipants wrapper.
    /// </summary>
    [ProtoMember(13, IsRequired = false, Name = @"Organizer")]
    public WebMeetingParticipant Organizer { get; set; }
    [ProtoMember(14, IsRequired = false, Name = @"Participants")]
    public WebMeetingParticipants Participants { get; set; }
    [ProtoMember(15, IsRequired = false, Name = @"UserRole")]
    public WebMeetingRole? UserRole { get; set; }
    [ProtoMember(16, IsRequired = false, Name = @"CalendarType")]
    public CalendarServiceType? CalendarType { get; set; }
    [ProtoMember(17, IsRequired = false, Name = @"DisableUserInteractions")]
    public bool? DisableUserInteractions { get; set; }
    [ProtoMember(18, IsRequired = false, Name = @"NeedOrganizer")]
    public bool? NeedOrganizer { get; set; }
    [ProtoMember(19, IsRequired = false, Name = @"ForceModerator")]
    public bool? ForceModerator { get; set; }
    [ProtoMember(20, IsRequired = false, Name = @"HideParticipants")]
    public bool? HideParticipants { get; set; }
    [ProtoMember(21, IsRequired = false, Name = @"CanChangeMedia")]
    public bool? CanChangeMedia { get; set; }
    [ProtoMember(22, IsRequired = false, Name = @"IsPrivateRoom")]
    public bool? IsPrivateRoom { get; set; }
    /// <summary>
    /// From tag 16 on, a field key takes two bytes instead of one. For example, tag 16 as a
    /// length-delimited string gives key (16 &lt;&lt; 3) | 2 = 130, which is encoded as the varint
    /// bytes 0x82 0x01.
    /// </summary>
    [ProtoMember(23, IsRequired = false, Name = @"PreferredMCU")]
    public string PreferredMCU { get; set; }
    /// <summary>
    /// BitrateVideo and BitrateData are separate int? values. Each is written only when set.
    /// </summary>
    [ProtoMember(24, IsRequired = false, Name = @"BitrateVideo")]
    public int? BitrateVideo { get; set; }
    [ProtoMember(25, IsRequired = false, Name = @"BitrateData")]
    public int? BitrateData { get; set; }
    [ProtoMember(26, IsRequired = false, Name = @"VideoFormat")]
    public string VideoFormat { get; set; }
    /// <summary>
    /// ParticipantsProperties is a plain string. RequestWebMeetingPrivateRoom carries a string of
    /// the same name at its tag 7.
    /// </summary>
    [ProtoMember(27, IsRequired = false, Name = @"ParticipantsProperties")]
    public string ParticipantsProperties { get; set; }
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"WebMeetings")]
  public partial class WebMeetings : IExtensible
  {
    /// <summary>
    /// WebMeetings uses the required tag-1 Action plus a list of WebMeetingState at tag 2. A reply
    /// with two meetings holds two nested tag-2 entries.
    /// </summary>
    [ProtoMember(1, IsRequired = true, Name = @"Action")]
    public ActionType? Action { get; set; }
    /// <summary>
    /// Never null on a new object. Decoded meetings are added to this list in the order they
    /// appear.
    /// </summary>
    [ProtoMember(2, Name = @"Items")]
    public List<WebMeetingState> Items { get; set; } = new List<WebMeetingState>();
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"RequestGetWebMeetings")]
  public partial class RequestGetWebMeetings : IExtensible
  {
    /// <summary>
    /// RequestGetWebMeetings carries no declared fields. The request is the message itself.
    /// </summary>
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"RequestPutWebMeetingReports")]
  public partial class RequestPutWebMeetingReports : IExtensible
  {
    /// <summary>
    /// RequestPutWebMeetingReports declares no members, while RequestPutWebMeetingReports2 below
    /// carries the report fields.
    /// </summary>
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"RequestPutWebMeetingReports2")]
  public partial class RequestPutWebMeetingReports2 : IExtensible
  {
    /// <summary>
    /// MeetingRowId is int? and MeetingId is a string. The two are separate fields, and either can
    /// be sent without the other.
    /// </summary>
    [ProtoMember(1, IsRequired = false, Name = @"MeetingRowId")]
    public int? MeetingRowId { get; set; }
    [ProtoMember(2, IsRequired = false, Name = @"MeetingId")]
    public string MeetingId { get; set; }
    [ProtoMember(3, IsRequired = false, Name = @"SessionId")]
    public string SessionId { get; set; }
    [ProtoMember(4, IsRequired = false, Name = @"MeetingTitle")]
    public string MeetingTitle { get; set; }
    [ProtoMember(5, IsRequired = false, Name = @"OrganizerExtension")]
    public string OrganizerExtension { get; set; }
    [ProtoMember(6, IsRequired = false, Name = @"OrganizerName")]
    public string OrganizerName { get; set; }
    [ProtoMember(7, IsRequired = false, Name = @"OrganizerEmail")]
    public string OrganizerEmail { get; set; }
    /// <summary>
    /// MeetingBegin is a non-nullable DateTime, so an absent tag 8 reads as default(DateTime).
    /// ResponseMeetingDetail uses DateTime? for Begin and End instead.
    /// </summary>
    [ProtoMember(8, IsRequired = false, Name = @"MeetingBegin")]
    public DateTime MeetingBegin { get; set; }
    [ProtoMember(9, IsRequired = false, Name = @"Duration")]
    public int? Duration { get; set; }
    /// <summary>
    /// Participants here is a count (int?), unlike the Participants members of other contracts,
    /// which are lists or nested messages.
    /// </summary>
    [ProtoMember(10, IsRequired = false, Name = @"Participants")]
    public int? Participants { get; set; }
    [ProtoMember(11, IsRequired = false, Name = @"MaxParticipants")]
    public int? MaxParticipants { get; set; }
    [ProtoMember(12, IsRequired = false, Name = @"Invites")]
    public int? Invites { get; set; }
    [ProtoMember(13, IsRequired = false, Name = @"OpenLinks")]
    public int? OpenLinks { get; set; }
    /// <summary>
    /// BandwidthUp and BandwidthDown are independent int? values with no unit given in the
    /// contract.
    /// </summary>
    [ProtoMember(14, IsRequired = false, Name = @"BandwidthUp")]
    public int? BandwidthUp { get; set; }
    [ProtoMember(15, IsRequired = false, Name = @"BandwidthDown")]
    public int? BandwidthDown { get; set; }
    [ProtoMember(16, IsRequired = false, Name = @"Recorded")]
    public bool? Recorded { get; set; }
    [ProtoMember(17, IsRequired = false, Name = @"Mcu")]
    public string Mcu { get; set; }
    /// <summary>
    /// Report is a single string at tag 18. Its content is not structured by this contract.
    /// </summary>
    [ProtoMember(18, IsRequired = false, Name = @"Report")]
    public string Report { get; set; }
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"ResponseMeetingDetail")]
  public partial class ResponseMeetingDetail : IExtensible
  {
    /// <summary>
    /// ResponseMeetingDetail adds ScheduleConfDetail as an untagged property, so only tags 1 to 10
    /// travel.
    /// </summary>
    [ProtoMember(1, IsRequired = false, Name = @"StatisticsRowId")]
    public int? StatisticsRowId { get; set; }
    [ProtoMember(2, IsRequired = false, Name = @"Queue")]
    public string Queue { get; set; }
    /// <summary>
    /// Begin and End are nullable. An absent timestamp reads back as null, not as
    /// default(DateTime).
    /// </summary>
    [ProtoMember(3, IsRequired = false, Name = @"Begin")]
    public System.DateTime? Begin { get; set; }
    [ProtoMember(4, IsRequired = false, Name = @"End")]
    public System.DateTime? End { get; set; }
    /// <summary>
    /// Agents is an array with no initialiser. Unlike the List members elsewhere, it stays null
    /// when no entries are sent, so readers must check for null.
    /// </summary>
    [ProtoMember(5, IsRequired = false, Name = @"Agents")]
    public string[] Agents { get; set; }
    [ProtoMember(6, IsRequired = false, Name = @"ReplyMode")]
    public string ReplyMode { get; set; }
    /// <summary>
    /// ReplyToId and ReminderId are Guid? values. Null omits the tag, and Guid.Empty is a value
    /// that is sent.
    /// </summary>
    [ProtoMember(7, IsRequired = false, Name = @"ReplyToId")]
    public System.Guid? ReplyToId { get; set; }
    [ProtoMember(8, IsRequired = false, Name = @"ReminderId")]
    public System.Guid? ReminderId { get; set; }
    [ProtoMember(9, IsRequired = false, Name = @"EngType")]
    public string EngType { get; set; }
    [ProtoMember(10, IsRequired = false, Name = @"StatusName")]
    public string StatusName { get; set; }
    /// <summary>Held by the server only; not on the wire.</summary>
    public Wm.Statistics.ScheduleConfDetail ScheduleConfDetail { get; set; }
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"RequestWebMeetingPrivateRoom")]
  public partial class RequestWebMeetingPrivateRoom : IExtensible
  {
    /// <summary>
    /// All twelve members are optional, so a request can carry only the fields it sets, such as
    /// MeetingRowId and ParticipantName.
    /// </summary>
    [ProtoMember(1, IsRequired = false, Name = @"MeetingRowId")]
    public int? MeetingRowId { get; set; }
    [ProtoMember(2, IsRequired = false, Name = @"MeetingTitle")]
    public string MeetingTitle { get; set; }
    [ProtoMember(3, IsRequired = false, Name = @"OrganizerKey")]
    public string OrganizerKey { get; set; }
    [ProtoMember(4, IsRequired = false, Name = @"ParticipantName")]
    public string ParticipantName { get; set; }
    /// <summary>
    /// OpenLink at tag 5 is also the sole member of ResponseWebMeetingPrivateRoom, at that type's
    /// tag 1.
    /// </summary>
    [ProtoMember(5, IsRequired = false, Name = @"OpenLink")]
    public string OpenLink { get; set; }
    /// <summary>
    /// OrganizerProperties and ParticipantsProperties are opaque strings to this contract.
    /// </summary>
    [ProtoMember(6, IsRequired = false, Name = @"OrganizerProperties")]
    public string OrganizerProperties { get; set; }
    [ProtoMember(7, IsRequired = false, Name = @"ParticipantsProperties")]
    public string ParticipantsProperties { get; set; }
    [ProtoMember(8, IsRequired = false, Name = @"BitrateVideo")]
    public int? BitrateVideo { get; set; }
    [ProtoMember(9, IsRequired = false, Name = @"CanChangeMedia")]
    public bool? CanChangeMedia { get; set; }
    /// <summary>
    /// CanChangeMedia, ClickToCall, ForceModerator and HideParticipants (tags 9 to 12) are each
    /// bool?, so each can be left unstated.
    /// </summary>
    [ProtoMember(10, IsRequired = false, Name = @"ClickToCall")]
    public bool? ClickToCall { get; set; }
    [ProtoMember(11, IsRequired = false, Name = @"ForceModerator")]
    public bool? ForceModerator { get; set; }
    [ProtoMember(12, IsRequired = false, Name = @"HideParticipants")]
    public bool? HideParticipants { get; set; }
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"ResponseWebMeetingPrivateRoom")]
  public partial class ResponseWebMeetingPrivateRoom : IExtensible
  {
    /// <summary>
    /// OpenLink is the only declared member of ResponseWebMeetingPrivateRoom.
    /// </summary>
    [ProtoMember(1, IsRequired = false, Name = @"OpenLink")]
    public string OpenLink { get; set; }
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"RequestWebMeetingError")]
  public partial class RequestWebMeetingError : IExtensible
  {
    /// <summary>
    /// ErrorCode is an int? with no code list declared in this contract.
    /// </summary>
    [ProtoMember(1, IsRequired = false, Name = @"ErrorCode")]
    public int? ErrorCode { get; set; }
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"RequestWmReinviteOrganizer")]
  public partial class RequestWmReinviteOrganizer : IExtensible
  {
    /// <summary>
    /// RequestWmReinviteOrganizer declares no members. The request is the message itself.
    /// </summary>
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"RequestGetConferenceSchedule")]
  public partial class RequestGetConferenceSchedule : IExtensible
  {
    /// <summary>
    /// Id and PinCode are both optional. A request can identify a schedule by either one, or by
    /// both.
    /// </summary>
    [ProtoMember(1, IsRequired = false, Name = @"Id")]
    public int? Id { get; set; }
    [ProtoMember(2, IsRequired = false, Name = @"PinCode")]
    public string PinCode { get; set; }
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

  [ProtoContract(Name = @"RequestUpsertScheduledConference")]
  public partial class RequestUpsertScheduledConference : IExtensible
  {
    /// <summary>
    /// Id is int?. A null Id leaves tag 1 unsent, and this contract does not interpret that
    /// absence.
    /// </summary>
    [ProtoMember(1, IsRequired = false, Name = @"Id")]
    public int? Id { get; set; }
    [ProtoMember(2, IsRequired = false, Name = @"ConferencePIN")]
    public string ConferencePIN { get; set; }
    [ProtoMember(3, IsRequired = false, Name = @"Name")]
    public string Name { get; set; }
    [ProtoMember(4, IsRequired = false, Name = @"Description")]
    public string Description { get; set; }
    /// <summary>
    /// StartAtUTC and EndAtUTC are strings, like WebMeetingState.StartAtUTC. Nothing in the
    /// contract checks their format or order.
    /// </summary>
    [ProtoMember(5, IsRequired = false, Name = @"StartAtUTC")]
    public string StartAtUTC { get; set; }
    [ProtoMember(6, IsRequired = false, Name = @"EndAtUTC")]
    public string EndAtUTC { get; set; }
    [ProtoMember(7, IsRequired = false, Name = @"EmailBody")]
    public string EmailBody { get; set; }
    /// <summary>
    /// Emails, InternalParticipants, Moderators and CallToExternalNumbers are each a single string,
    /// not a repeated field.
    /// </summary>
    [ProtoMember(8, IsRequired = false, Name = @"Emails")]
    public string Emails { get; set; }
    [ProtoMember(9, IsRequired = false, Name = @"InternalParticipants")]
    public string InternalParticipants { get; set; }
    [ProtoMember(10, IsRequired = false, Name = @"Moderators")]
    public string Moderators { get; set; }
    [ProtoMember(11, IsRequired = false, Name = @"CallToExternalNumbers")]
    public string CallToExternalNumbers { get; set; }
    [ProtoMember(12, IsRequired = false, Name = @"ExternalNumberOfConference")]
    public string ExternalNumberOfConference { get; set; }
    [ProtoMember(13, IsRequired = false, Name = @"DisableUserInteractions")]
    public bool? DisableUserInteractions { get; set; }
    /// <summary>
    /// DeleteSchedule is bool?. Sending true, sending false, or leaving it null give three distinct
    /// messages.
    /// </summary>
    [ProtoMember(14, IsRequired = false, Name = @"DeleteSchedule")]
    public bool? DeleteSchedule { get; set; }
    [ProtoMember(15, IsRequired = false, Name = @"CalendarType")]
    public CalendarServiceType? CalendarType { get; set; }
    /// <summary>
    /// Embeds a full WebMeetingState as a nested message. Tag 16 takes a two-byte key, (16 &lt;&lt;
    /// 3) | 2 = 130, which is 0x82 0x01.
    /// </summary>
    [ProtoMember(16, IsRequired = false, Name = @"webMeetingScheduleState")]
    public WebMeetingState webMeetingScheduleState { get; set; }
    /// <summary>
    /// RequestUpsertScheduledConference keeps any extra fields a peer sends here. A decode and
    /// re-encode does not drop them.
    /// </summary>
    private IExtension extensionObject;
    IExtension IExtensible.GetExtensionObject(bool createIfMissing) =>
        Extensible.GetExtensionObject(ref this.extensionObject, createIfMissing);
  }

}
