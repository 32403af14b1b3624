/*
 * Carries the server's system-wide settings to a client as one protobuf-net message: dial codes,
 * queue codes, phonebook and chat limits, WebRTC options, host names, CRM and licence flags, and
 * branding. Each member is a plain field behind a get/set property. Members are tagged 1 to 43,
 * with 14 unused, so the tag number and not the property name fixes each value's place on the
 * wire. Scalars are nullable and strings default to null, so a null value means the sender left
 * the field out. Fields this class has no member for are kept in an extension object, so they
 * survive a read followed by a write.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;
using System.ComponentModel;

namespace MyPhone.Notifications
{
  /// <summary>
  /// The contract name is given explicitly, so renaming the C# class leaves the schema name
  /// unchanged.
  /// </summary>
  [global::ProtoBuf.ProtoContract(Name=@"ResponseSystemParameters")]
  public class ResponseSystemParameters : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// Tag 1. Like every string field here, it stays null unless the sender includes it, and with
    /// DefaultValue(null) a null value is left out of the output.
    /// </summary>
    private string _VmailDialCode;
    [global::ProtoBuf.ProtoMember(1, IsRequired = false, Name=@"VmailDialCode", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string VmailDialCode
    {
      get { return _VmailDialCode; }
      set { _VmailDialCode = value; }
    }

    /// <summary>
    /// Dial codes are kept as text rather than numbers, so leading zeros or symbols in a code pass
    /// through exactly as sent.
    /// </summary>
    private string _IntercomDialCode;
    [global::ProtoBuf.ProtoMember(2, IsRequired = false, Name=@"IntercomDialCode", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string IntercomDialCode
    {
      get { return _IntercomDialCode; }
      set { _IntercomDialCode = value; }
    }

    /// <summary>
    /// Custom1Name and Custom2Name (tags 3 and 4) are free text; nothing here checks their length
    /// or content.
    /// </summary>
    private string _Custom1Name;
    [global::ProtoBuf.ProtoMember(3, IsRequired = false, Name=@"Custom1Name", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string Custom1Name
    {
      get { return _Custom1Name; }
      set { _Custom1Name = value; }
    }

    private string _Custom2Name;
    [global::ProtoBuf.ProtoMember(4, IsRequired = false, Name=@"Custom2Name", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string Custom2Name
    {
      get { return _Custom2Name; }
      set { _Custom2Name = value; }
    }

    /// <summary>
    /// Marked obsolete but still mapped to tag 5, so a value a peer sends is still read and a value
    /// set here is still written. Without this member, a tag-5 field would land in the extension
    /// object instead.
    /// </summary>
    private string _WebMeetingURI;
    [global::System.ObsoleteAttribute]
    [global::ProtoBuf.ProtoMember(5, IsRequired = false, Name=@"WebMeetingURI", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string WebMeetingURI
    {
      get { return _WebMeetingURI; }
      set { _WebMeetingURI = value; }
    }

    private string _WebRtcGatewayDn;
    [global::ProtoBuf.ProtoMember(6, IsRequired = false, Name=@"WebRtcGatewayDn", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string WebRtcGatewayDn
    {
      get { return _WebRtcGatewayDn; }
      set { _WebRtcGatewayDn = value; }
    }

    /// <summary>
    /// Obsolete like WebMeetingURI; tags 7 and 8 stay taken by these members for as long as they
    /// exist.
    /// </summary>
    private string _WebMeetingParameters;
    [global::System.ObsoleteAttribute]
    [global::ProtoBuf.ProtoMember(7, IsRequired = false, Name=@"WebMeetingParameters", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string WebMeetingParameters
    {
      get { return _WebMeetingParameters; }
      set { _WebMeetingParameters = value; }
    }

    private string _WebMeetingBestMCU;
    [global::System.ObsoleteAttribute]
    [global::ProtoBuf.ProtoMember(8, IsRequired = false, Name=@"WebMeetingBestMCU", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string WebMeetingBestMCU
    {
      get { return _WebMeetingBestMCU; }
      set { _WebMeetingBestMCU = value; }
    }

    private string _DialCodeProfile;
    [global::ProtoBuf.ProtoMember(9, IsRequired = false, Name=@"DialCodeProfile", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string DialCodeProfile
    {
      get { return _DialCodeProfile; }
      set { _DialCodeProfile = value; }
    }

    /// <summary>
    /// LoggedInQueue and LoggedOutQueue (tags 10 and 11) are separate strings, and the message does
    /// not tie them together, so either may arrive without the other.
    /// </summary>
    private string _LoggedInQueue;
    [global::ProtoBuf.ProtoMember(10, IsRequired = false, Name=@"LoggedInQueue", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string LoggedInQueue
    {
      get { return _LoggedInQueue; }
      set { _LoggedInQueue = value; }
    }

    private string _LoggedOutQueue;
    [global::ProtoBuf.ProtoMember(11, IsRequired = false, Name=@"LoggedOutQueue", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string LoggedOutQueue
    {
      get { return _LoggedOutQueue; }
      set { _LoggedOutQueue = value; }
    }

    /// <summary>
    /// Boolean settings are bool? rather than bool so they have three states: true, false, and null
    /// for not sent. A plain bool could not tell a sender's false from an absent field.
    /// </summary>
    private bool? _IsLastFirst;
    [global::ProtoBuf.ProtoMember(12, IsRequired = false, Name = @"IsLastFirst", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public bool? IsLastFirst
    {
      get { return _IsLastFirst; }
      set { _IsLastFirst = value; }
    }

    /// <summary>
    /// TwosComplement writes the int as a plain varint. A value of 3 takes one byte after the tag,
    /// while any negative value is sign-extended and takes ten bytes.
    /// </summary>
    private int? _PhonebookMinMatch;
    [global::ProtoBuf.ProtoMember(13, IsRequired = false, Name=@"PhonebookMinMatch", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public int? PhonebookMinMatch
    {
      get { return _PhonebookMinMatch; }
      set { _PhonebookMinMatch = value; }
    }

    /// <summary>
    /// Tag 15 follows tag 13 because no member of this class uses tag 14, so a tag-14 field from a
    /// peer ends up in the extension object.
    /// </summary>
    private string _CstaUserAgents;
    [global::ProtoBuf.ProtoMember(15, IsRequired = false, Name=@"CstaUserAgents", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string CstaUserAgents
    {
      get { return _CstaUserAgents; }
      set { _CstaUserAgents = value; }
    }

    private string _HotelIvr;
    [global::ProtoBuf.ProtoMember(16, IsRequired = false, Name=@"HotelIvr", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string HotelIvr
    {
      get { return _HotelIvr; }
      set { _HotelIvr = value; }
    }

    private bool? _ConfCallParticipants;
    [global::ProtoBuf.ProtoMember(17, IsRequired = false, Name = @"ConfCallParticipants", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public bool? ConfCallParticipants
    {
      get { return _ConfCallParticipants; }
      set { _ConfCallParticipants = value; }
    }

    private bool? _ChatIsEnabled;
    [global::ProtoBuf.ProtoMember(18, IsRequired = false, Name = @"ChatIsEnabled", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public bool? ChatIsEnabled
    {
      get { return _ChatIsEnabled; }
      set { _ChatIsEnabled = value; }
    }

    private bool? _AllowWebrtcEndpoint;
    [global::ProtoBuf.ProtoMember(19, IsRequired = false, Name = @"AllowWebrtcEndpoint", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public bool? AllowWebrtcEndpoint
    {
      get { return _AllowWebrtcEndpoint; }
      set { _AllowWebrtcEndpoint = value; }
    }

    /// <summary>
    /// For a ulong, TwosComplement is an unsigned varint with no sign handling. 1000000 encodes in
    /// three bytes, and the largest ulong in ten.
    /// </summary>
    private ulong? _MaxChatAttachmentFileSize;
    [global::ProtoBuf.ProtoMember(20, IsRequired = false, Name=@"MaxChatAttachmentFileSize", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ulong? MaxChatAttachmentFileSize
    {
      get { return _MaxChatAttachmentFileSize; }
      set { _MaxChatAttachmentFileSize = value; }
    }

    /// <summary>
    /// PbxExternalHost and PbxInternalHost (tags 21 and 22) are independent strings; nothing here
    /// checks that either is set or holds a valid host name.
    /// </summary>
    private string _PbxExternalHost;
    [global::ProtoBuf.ProtoMember(21, IsRequired = false, Name=@"PbxExternalHost", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string PbxExternalHost
    {
      get { return _PbxExternalHost; }
      set { _PbxExternalHost = value; }
    }

    private string _PbxInternalHost;
    [global::ProtoBuf.ProtoMember(22, IsRequired = false, Name=@"PbxInternalHost", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string PbxInternalHost
    {
      get { return _PbxInternalHost; }
      set { _PbxInternalHost = value; }
    }

    /// <summary>
    /// Repeated field: each codec is written as its own tag-23 entry in list order, and an empty
    /// list writes nothing. The list is created once and has no setter, so protobuf-net fills it
    /// with Add and callers change it in place. Reading a message into an existing instance appends
    /// to what is already in the list.
    /// </summary>
    private readonly global::System.Collections.Generic.List<string> _WebRtcCodecs = new global::System.Collections.Generic.List<string>();
    [global::ProtoBuf.ProtoMember(23, Name=@"WebRtcCodecs", DataFormat = global::ProtoBuf.DataFormat.Default)]
    public global::System.Collections.Generic.List<string> WebRtcCodecs
    {
      get { return _WebRtcCodecs; }
    }
  
    /// <summary>
    /// Obsolete but still on tag 24, so it is still read and written.
    /// </summary>
    private bool? _IsElectronEnabled;
    [global::System.ObsoleteAttribute]
    [global::ProtoBuf.ProtoMember(24, IsRequired = false, Name = @"IsElectronEnabled", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public bool? IsElectronEnabled
    {
      get { return _IsElectronEnabled;}
      set { _IsElectronEnabled = value; }
    }

    private bool? _HideCrmContacts;
    [global::ProtoBuf.ProtoMember(25, IsRequired = false, Name=@"HideCrmContacts", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public bool? HideCrmContacts
    {
      get { return _HideCrmContacts; }
      set { _HideCrmContacts = value; }
    }

    /// <summary>
    /// A property of the same name and type sits at tag 1 in RequestSetOfficeHoursMode, so the tag
    /// differs between the two contracts even though the value type matches.
    /// </summary>
    private int? _CurrentInOutOfficeMode;
    [global::ProtoBuf.ProtoMember(26, IsRequired = false, Name=@"CurrentInOutOfficeMode", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public int? CurrentInOutOfficeMode
    {
      get { return _CurrentInOutOfficeMode; }
      set { _CurrentInOutOfficeMode = value; }
    }

    /// <summary>
    /// Encoded the same way as MaxChatAttachmentFileSize; the two limits are separate fields, and
    /// neither is derived from the other here.
    /// </summary>
    private ulong? _DefaultMaxImageSizeForProviders;
    [global::ProtoBuf.ProtoMember(27, IsRequired = false, Name=@"DefaultMaxImageSizeForProviders", DataFormat = global::ProtoBuf.DataFormat.TwosComplement)]
    [global::System.ComponentModel.DefaultValue(null)]
    public ulong? DefaultMaxImageSizeForProviders
    {
      get { return _DefaultMaxImageSizeForProviders; }
      set { _DefaultMaxImageSizeForProviders = value; }
    }

    /// <summary>
    /// Carried as an opaque string; this class neither parses nor checks the key.
    /// </summary>
    private string _VapidPublicKey;
    [global::ProtoBuf.ProtoMember(28, IsRequired = false, Name=@"VapidPublicKey", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string VapidPublicKey
    {
      get { return _VapidPublicKey; }
      set { _VapidPublicKey = value; }
    }

    private string _SystemLanguage;
    [global::ProtoBuf.ProtoMember(29, IsRequired = false, Name = @"SystemLanguage", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string SystemLanguage
    {
      get { return _SystemLanguage; }
      set { _SystemLanguage = value; }
    }

    private bool? _MultiCompanyMode;
    [global::ProtoBuf.ProtoMember(30, IsRequired = false, Name=@"MultiCompanyMode", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public bool? MultiCompanyMode
    {
      get { return _MultiCompanyMode; }
      set { _MultiCompanyMode = value; }
    }

    private bool? _AllowChangePasswords;
    [global::ProtoBuf.ProtoMember(31, IsRequired = false, Name=@"AllowChangePasswords", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public bool? AllowChangePasswords
    {
      get { return _AllowChangePasswords; }
      set { _AllowChangePasswords = value; }
    }

    /// <summary>
    /// CrmConfigured and CrmAddContactAllowed are independent flags. Nothing here forces
    /// CrmAddContactAllowed to null or false when CrmConfigured is false.
    /// </summary>
    private bool? _CrmConfigured;
    [global::ProtoBuf.ProtoMember(32, IsRequired = false, Name=@"CrmConfigured", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public bool? CrmConfigured
    {
      get { return _CrmConfigured; }
      set { _CrmConfigured = value; }
    }

    private bool? _CrmAddContactAllowed;
    [global::ProtoBuf.ProtoMember(33, IsRequired = false, Name=@"CrmAddContactAllowed", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public bool? CrmAddContactAllowed
    {
      get { return _CrmAddContactAllowed; }
      set { _CrmAddContactAllowed = value; }
    }

    private bool? _HasSystemOwner;
    [global::ProtoBuf.ProtoMember(34, IsRequired = false, Name=@"HasSystemOwner", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public bool? HasSystemOwner
    {
      get { return _HasSystemOwner; }
      set { _HasSystemOwner = value; }
    }

    private string _LicenseProduct;
    [global::ProtoBuf.ProtoMember(35, IsRequired = false, Name = @"LicenseProduct", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string LicenseProduct
    {
      get { return _LicenseProduct; }
      set { _LicenseProduct = value; }
    }

    /// <summary>
    /// Unlike the other scalars, this DateTime is not nullable. When the sender omits tag 36, the
    /// property keeps default(DateTime), which is DateTime.MinValue, so an absent expiry cannot be
    /// told apart from that value.
    /// </summary>
    private DateTime _LicenseExpiredAt;
    [global::ProtoBuf.ProtoMember(36, IsRequired = false, Name = @"LicenseExpiredAt", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public DateTime LicenseExpiredAt
    {
      get { return _LicenseExpiredAt; }
      set { _LicenseExpiredAt = value; }
    }

    private bool? _PrependNameToCID;
    [global::ProtoBuf.ProtoMember(37, IsRequired = false, Name=@"PrependNameToCID", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public bool? PrependNameToCID
    {
      get { return _PrependNameToCID; }
      set { _PrependNameToCID = value; }
    }

    private bool? _HideInteractionHistory;
    [global::ProtoBuf.ProtoMember(38, IsRequired = false, Name=@"HideInteractionHistory", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public bool? HideInteractionHistory
    {
      get { return _HideInteractionHistory; }
      set { _HideInteractionHistory = value; }
    }

    private string _AvatarStyle;
    [global::ProtoBuf.ProtoMember(39, IsRequired = false, Name=@"AvatarStyle", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string AvatarStyle
    {
      get { return _AvatarStyle; }
      set { _AvatarStyle = value; }
    }

    /// <summary>
    /// Branding values (tags 40 to 42) are passed on as strings exactly as received; this class
    /// does not decide whether they hold image data, paths or addresses.
    /// </summary>
    private string _BrandLogoImage;
    [global::ProtoBuf.ProtoMember(40, IsRequired = false, Name=@"BrandLogoImage", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string BrandLogoImage
    {
      get { return _BrandLogoImage; }
      set { _BrandLogoImage = value; }
    }

    private string _BrandMainImage;
    [global::ProtoBuf.ProtoMember(41, IsRequired = false, Name=@"BrandMainImage", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string BrandMainImage
    {
      get { return _BrandMainImage; }
      set { _BrandMainImage = value; }
    }

    private string _BrandUrl;
    [global::ProtoBuf.ProtoMember(42, IsRequired = false, Name=@"BrandUrl", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string BrandUrl
    {
      get { return _BrandUrl; }
      set { _BrandUrl = value; }
    }

    /// <summary>
    /// Highest tag in the class. A new member needs a tag number that no member here already uses.
    /// </summary>
    private string _PickupDialCode;
    [global::ProtoBuf.ProtoMember(43, IsRequired = false, Name = @"PickupDialCode", DataFormat = global::ProtoBuf.DataFormat.Default)]
    [global::System.ComponentModel.DefaultValue(null)]
    public string PickupDialCode
    {
      get { return _PickupDialCode; }
      set { _PickupDialCode = value; }
    }

    /// <summary>
    /// Hands protobuf-net the store for fields this class has no member for. If createIfMissing is
    /// false and nothing unknown has been read, it returns null; otherwise it creates the store in
    /// extensionObject on first use.
    /// </summary>
    global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
    {
      return global::ProtoBuf.Extensible.GetExtensionObject(ref extensionObject, createIfMissing);
    }
    /// <summary>
    /// Starts null and is only ever set through GetExtensionObject. It holds the bytes of unknown
    /// fields so they are written back on the next serialisation.
    /// </summary>
    private global::ProtoBuf.IExtension extensionObject;
  }

}
