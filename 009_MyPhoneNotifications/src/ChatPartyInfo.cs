/*
 * Describes one conversation: its ids, flags, names, queue, who took it, why an external chat
 * closed, and the full recipient list as ChatRecipientEx entries. Every member is an optional
 * protobuf field under a fixed tag, with Party and NumberOfMessages marked Obsolete but still
 * serialized. ToString produces a multi-line dump: one header line of the main fields, then one
 * line per recipient.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using ProtoBuf;

namespace MyPhone.Notifications;

[ProtoContract(Name = @"ChatPartyInfo")]
public class ChatPartyInfo : IExtensible
{
    /// <summary>
    /// Readonly and exposed without a setter, so Recipients is never null; protobuf-net appends
    /// decoded entries to this instance.
    /// </summary>
    private readonly List<ChatRecipientEx> _Recipients = new List<ChatRecipientEx>();

    /// <summary>
    /// Header line first, then a Recipients: line, then each recipient's own ToString; AppendLine
    /// uses Environment.NewLine, so the result ends with a line break even with no recipients.
    /// PublicName, NumberOfMessages, CloseReason and CnvGid are not shown, and TakenBy prints
    /// through ChatRecipient.ToString.
    /// </summary>
    public override string ToString()
    {
        var builder = new StringBuilder();
        // Unset nullable values print as nothing, so an unset IsExternal appears as IsExternal=
        // with no value after it.
        builder.AppendLine(
            $"ChatPartyInfo: IdConversation={IdConversation}, IsExternal={IsExternal}, IsArchived={IsArchived}, Party={Party}, TakenBy={TakenBy}, PrivateName={PrivateName}, QueueNo={QueueNo}, QueueName={QueueName}");
        builder.AppendLine("Recipients:");
        foreach (var recipient in Recipients)
        {
            builder.AppendLine(recipient.ToString());
        }
        return builder.ToString();
    }
    private string _Party;

    /// <summary>
    /// Obsolete but still written and read under tag 1, so that tag stays reserved.
    /// </summary>
    [global::System.Obsolete]
    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name = @"Party",
        DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string Party
    {
        get { return _Party; }
        set { _Party = value; }
    }

    [global::ProtoBuf.ProtoMember(2, Name = @"Recipients", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public List<ChatRecipientEx> Recipients
    {
        get { return _Recipients; }
    }

    private bool? _IsExternal;

    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name = @"IsExternal",
        DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public bool? IsExternal
    {
        get { return _IsExternal; }
        set { _IsExternal = value; }
    }

    /// <summary>
    /// Tag numbers are per contract: IdConversation is tag 4 here and 13 in ChatMessage, and CnvGid
    /// is 13 here and 17 there.
    /// </summary>
    private int? _IdConversation;

    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name = @"IdConversation",
        DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public int? IdConversation
    {
        get { return _IdConversation; }
        set { _IdConversation = value; }
    }

    private bool? _IsArchived;

    [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name = @"IsArchived",
        DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public bool? IsArchived
    {
        get { return _IsArchived; }
        set { _IsArchived = value; }
    }

    private string _PrivateName;

    [global::ProtoBuf.ProtoMember(6, IsRequired = false, Name = @"PrivateName",
        DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string PrivateName
    {
        get { return _PrivateName; }
        set { _PrivateName = value; }
    }

    /// <summary>
    /// QueueNo is a string, not a number, so any leading zeros are kept as given.
    /// </summary>
    private string _QueueNo;

    [global::ProtoBuf.ProtoMember(7, IsRequired = false, Name = @"QueueNo",
        DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string QueueNo
    {
        get { return _QueueNo; }
        set { _QueueNo = value; }
    }

    private string _QueueName;

    [global::ProtoBuf.ProtoMember(8, IsRequired = false, Name = @"QueueName",
        DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string QueueName
    {
        get { return _QueueName; }
        set { _QueueName = value; }
    }

    private string _PublicName;

    [global::ProtoBuf.ProtoMember(9, IsRequired = false, Name = @"PublicName",
        DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string PublicName
    {
        get { return _PublicName; }
        set { _PublicName = value; }
    }

    /// <summary>
    /// TakenBy is a full ChatRecipient, not just an id, so its name and numbers travel with every
    /// ChatPartyInfo.
    /// </summary>
    private ChatRecipient _TakenBy;

    [global::ProtoBuf.ProtoMember(10, IsRequired = false, Name = @"TakenBy",
        DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public ChatRecipient TakenBy
    {
        get { return _TakenBy; }
        set { _TakenBy = value; }
    }

    private int? _NumberOfMessages;

    /// <summary>
    /// Obsolete yet still serialized under tag 11.
    /// </summary>
    [global::System.Obsolete]
    [global::ProtoBuf.ProtoMember(11, IsRequired = false, Name = @"NumberOfMessages",
        DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public int? NumberOfMessages
    {
        get { return _NumberOfMessages; }
        set { _NumberOfMessages = value; }
    }

    /// <summary>
    /// Nullable enum written as a varint with TwosComplement; null means the field is absent from
    /// the wire.
    /// </summary>
    private ExternalChatCloseReason? _CloseReason;

    [global::ProtoBuf.ProtoMember(12, IsRequired = false, Name = @"CloseReason",
        DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public ExternalChatCloseReason? CloseReason
    {
        get { return _CloseReason; }
        set { _CloseReason = value; }
    }

    private string _CnvGid;

    [global::ProtoBuf.ProtoMember(13, IsRequired = false, Name = @"CnvGid",
        DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string CnvGid
    {
        get { return _CnvGid; }
        set { _CnvGid = value; }
    }

    /// <summary>
    /// Stores fields with tags not declared here so they survive a read and write.
    /// </summary>
    private IExtension extensionObject;

    IExtension IExtensible.GetExtensionObject(bool createIfMissing)
    {
        return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
    }
}
