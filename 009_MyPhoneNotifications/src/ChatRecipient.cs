/*
 * Describes one chat participant: extension and bridge numbers, name, email, linked Contact,
 * numeric id and type, phone number, IP address, moderator flag, global member id and free-form
 * user data. All members are optional protobuf fields with fixed tags, and undeclared fields are
 * kept in the extension object. ToString gives a one-line summary, which ChatPartyInfo.ToString
 * also uses for TakenBy.
 */
using System.ComponentModel;
using ProtoBuf;

namespace MyPhone.Notifications;

[ProtoContract(Name = @"ChatRecipient")]
public class ChatRecipient : IExtensible
{
    /// <summary>
    /// Always writes the @ even when BridgeNumber is null, unlike ChatMessage.ToString: ExtNumber
    /// 101, no bridge, Name Bob, IdRecipient 7 and no Contact give 101@(Bob, Id=7, Contact=).
    /// Contact?.ToString() avoids a null dereference when no contact is attached.
    /// </summary>
    public override string ToString()
    {
        return $"{ExtNumber}@{BridgeNumber}({Name}, Id={IdRecipient}, Contact={this.Contact?.ToString()})";
    }

    private string _ExtNumber;

    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name = @"ExtNumber",
        DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string ExtNumber
    {
        get { return _ExtNumber; }
        set { _ExtNumber = value; }
    }

    private string _Name;

    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name = @"Name", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string Name
    {
        get { return _Name; }
        set { _Name = value; }
    }

    private string _BridgeNumber;

    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name = @"BridgeNumber",
        DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string BridgeNumber
    {
        get { return _BridgeNumber; }
        set { _BridgeNumber = value; }
    }

    private string _Email;

    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name = @"Email", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string Email
    {
        get { return _Email; }
        set { _Email = value; }
    }

    /// <summary>
    /// Nested Contact message; null is not written, and ToString prints it as empty.
    /// </summary>
    private Contact _Contact;

    [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name = @"Contact", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public Contact Contact
    {
        get { return _Contact; }
        set { _Contact = value; }
    }

    private int? _IdRecipient;

    /// <summary>
    /// TwosComplement varint, so a negative id costs ten bytes; null means no id was sent.
    /// </summary>
    [global::ProtoBuf.ProtoMember(6, IsRequired = false, Name = @"IdRecipient",
        DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public int? IdRecipient
    {
        get { return _IdRecipient; }
        set { _IdRecipient = value; }
    }

    private ChatRecipientType? _RecipientType;

    /// <summary>
    /// Nullable enum: null means no type was sent, which is distinct from the enum's zero value.
    /// </summary>
    [global::ProtoBuf.ProtoMember(7, IsRequired = false, Name = @"RecipientType",
        DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public ChatRecipientType? RecipientType
    {
        get { return _RecipientType; }
        set { _RecipientType = value; }
    }

    private string _PhoneNumber;

    [global::ProtoBuf.ProtoMember(8, IsRequired = false, Name = @"PhoneNumber",
        DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string PhoneNumber
    {
        get { return _PhoneNumber; }
        set { _PhoneNumber = value; }
    }

    private string _IpAddress;

    /// <summary>
    /// Plain string; nothing here checks its format, nor that of Email or PhoneNumber.
    /// </summary>
    [global::ProtoBuf.ProtoMember(9, IsRequired = false, Name = @"IpAddress",
        DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string IpAddress
    {
        get { return _IpAddress; }
        set { _IpAddress = value; }
    }

    private bool? _IsModerator;

    /// <summary>
    /// Nullable, so an unset flag reads back as null rather than false, and callers must choose how
    /// to treat null.
    /// </summary>
    [global::ProtoBuf.ProtoMember(10, IsRequired = false, Name = @"IsModerator",
        DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public bool? IsModerator
    {
        get { return _IsModerator; }
        set { _IsModerator = value; }
    }

    private string _MemberGid;

    [global::ProtoBuf.ProtoMember(11, IsRequired = false, Name = @"MemberGid",
        DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string MemberGid
    {
        get { return _MemberGid; }
        set { _MemberGid = value; }
    }

    private string _UserData;

    /// <summary>
    /// Opaque text carried as is; this contract puts no structure on it.
    /// </summary>
    [global::ProtoBuf.ProtoMember(12, IsRequired = false, Name = @"UserData",
        DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(default(string))]
    public string UserData
    {
        get { return _UserData; }
        set { _UserData = value; }
    }

    /// <summary>
    /// Holds unknown fields read from the wire so they are written back; GetExtensionObject creates
    /// it only when createIfMissing is true.
    /// </summary>
    private IExtension extensionObject;

    IExtension IExtensible.GetExtensionObject(bool createIfMissing)
    {
        return Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
    }
}
