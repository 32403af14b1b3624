/*
 * Protobuf message carrying the signalling state of one browser call. It holds the action and Id
 * that key the call, the SDP state and body, the other party, a transaction number, the SIP dialog
 * and the hold state. Action, Id and sdpType are marked required; the rest are optional. ToString
 * renders every field over several lines between dash rules.
 */
namespace MyPhone.Notifications
{
  [global::ProtoBuf.ProtoContract(Name=@"WebRTCCall")]
  public class WebRTCCall : global::ProtoBuf.IExtensible
  {
    public override string ToString()
    {
      // Null fields print as empty text. sdp is printed in full, so the output can run to many
      // lines.
      return $"-------WebRTCCall.{Action}.{Id}.{sdpType}[{transactionId}]\n{SIPDialogID}\n'{other_party_displayname}'.{other_party_number}\n{holdState}\nsdp={sdp}\n------------";

    }

    public WebRTCCall() {}

    private ActionType? _Action;
    /// <summary>
    /// IsRequired makes protobuf-net write this member even when it holds the default value, so a
    /// set default still reaches the receiver.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, IsRequired = true, Name=@"Action", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public ActionType? Action
    {
      get { return _Action; }
      set { _Action = value; }
    }

    private int? _Id;
    [global::ProtoBuf.ProtoMember(2, IsRequired = true, Name=@"Id", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public int? Id
    {
      get { return _Id; }
      set { _Id = value; }
    }

    private WebRTCEndpointSDPState? _sdpType;
    /// <summary>
    /// The enum goes out as its integer value through TwosComplement, so its numbering must match
    /// on both ends.
    /// </summary>
    [global::ProtoBuf.ProtoMember(3, IsRequired = true, Name=@"sdpType", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    public WebRTCEndpointSDPState? sdpType
    {
      get { return _sdpType; }
      set { _sdpType = value; }
    }

    private string _other_party_displayname;
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"other_party_displayname", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string other_party_displayname
    {
      get { return _other_party_displayname; }
      set { _other_party_displayname = value; }
    }

    private string _other_party_number;
    [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name=@"other_party_number", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string other_party_number
    {
      get { return _other_party_number; }
      set { _other_party_number = value; }
    }

    private int? _transactionId;
    /// <summary>
    /// Nullable, so a message without this tag leaves it null rather than 0.
    /// </summary>
    [global::ProtoBuf.ProtoMember(6, IsRequired = false, Name=@"transactionId", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public int? transactionId
    {
      get { return _transactionId; }
      set { _transactionId = value; }
    }

    private string _sdp;
    [global::ProtoBuf.ProtoMember(7, IsRequired = false, Name=@"sdp", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string sdp
    {
      get { return _sdp; }
      set { _sdp = value; }
    }

    private string _SIPDialogID;
    [global::ProtoBuf.ProtoMember(8, IsRequired = false, Name=@"SIPDialogID", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string SIPDialogID
    {
      get { return _SIPDialogID; }
      set { _SIPDialogID = value; }
    }

    private WebRTCHoldState? _holdState;
    [global::ProtoBuf.ProtoMember(9, IsRequired = false, Name=@"holdState", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public WebRTCHoldState? holdState
    {
      get { return _holdState; }
      set { _holdState = value; }
    }

    /// <summary>
    /// protobuf-net keeps fields with unknown tags here, so they survive a read followed by a
    /// re-write.
    /// </summary>
    private global::ProtoBuf.IExtension extensionObject;
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
      => global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
  }
}
