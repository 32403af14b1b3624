/*
 * The provisioning settings of one phone: codecs, logo, firmware, ports, language and time zone,
 * SBC, transfer type, LLDP and VLANs, ring tones (also per queue), display and security settings.
 * UsersReaderService reads them from the phone's stored settings and its template.
 */
using System.Runtime.Serialization;
using SOLLAVEX.Configuration.Templates;

namespace XAPI.Models;

/// <summary>
/// Serialized under the contract name PhoneSettings, and every member is nullable, so a setting
/// with no value stays null rather than taking the type's default such as false or 0.
/// </summary>
[DataContract(Name = "PhoneSettings")]
public class XPhoneSettings
{
    [DataMember]
    public string[]? Codecs { get; set; }

    [DataMember]
    public string? CustomLogo { get; set; }

    [DataMember]
    public string[]? LogoFileExtensionAllowed { get; set; }

    [DataMember]
    public string? LogoDescription { get; set; }

    [DataMember]
    public bool? IsLogoCustomizable { get; set; }

    [DataMember]
    public string? Firmware { get; set; }

    [DataMember]
    public string? FirmwareLang { get; set; }

    /// <summary>
    /// The RTP range is two independent values, end listed before start, and the class holds them
    /// as given without relating one to the other.
    /// </summary>
    [DataMember]
    public int? LocalRTPPortEnd { get; set; }

    [DataMember]
    public int? LocalRTPPortStart { get; set; }

    [DataMember]
    public int? LocalSipPort { get; set; }

    [DataMember]
    public bool? OwnBlfs { get; set; }

    [DataMember]
    public string? PhoneLanguage { get; set; }

    [DataMember]
    public string? TimeZone { get; set; }

    [DataMember]
    public string? SbcName { get; set; }

    [DataMember]
    public string? ProvisionExtendedData { get; set; }

    [DataMember]
    public ProvType? ProvisionType { get; set; }

    [DataMember]
    public string? RemoteSpmHost { get; set; }

    [DataMember]
    public int? RemoteSpmPort { get; set; }

    [DataMember]
    public XferTypeEnum? XferType { get; set; }

    [DataMember]
    public XPhoneLldpInfo? LlDpInfo { get; set; }

    /// <summary>
    /// A phone can carry several VLAN entries, hence an array; null and an empty array are
    /// different values.
    /// </summary>
    [DataMember]
    public XPhoneDeviceVlanInfo[]? VlanInfos { get; set; }

    /// <summary>
    /// RingTone and QueueRingTone are separate strings, so the phone's tone for queue calls can
    /// differ from its normal tone.
    /// </summary>
    [DataMember]
    public string? RingTone { get; set; }

    [DataMember]
    public string? QueueRingTone { get; set; }

    [DataMember]
    public string? DateFormat { get; set; }

    [DataMember]
    public string? TimeFormat { get; set; }

    [DataMember]
    public string? PowerLed { get; set; }

    [DataMember]
    public string? Backlight { get; set; }

    [DataMember]
    public string? ScreenSaver { get; set; }

    [DataMember]
    public string? Srtp { get; set; }

    [DataMember]
    public string? Secret { get; set; }

    [DataMember]
    public bool? IsSBC { get; set; }

    /// <summary>
    /// AllowCustomQueueRingtones and CustomQueueRingtones are separate members; the array can hold
    /// entries whatever the flag says, as the class does not tie them together.
    /// </summary>
    [DataMember]
    public bool? AllowCustomQueueRingtones { get; set; }

    [DataMember]
    public XCustomQueueRingtone[]? CustomQueueRingtones { get; set; }
}
