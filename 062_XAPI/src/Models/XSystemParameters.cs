/*
 * Gathers system-wide parameters for clients: the version and host names, the SIP, tunnel, SIPS,
 * HTTP, HTTPS and external port settings, deployment mode flags, addresses, license, language and
 * feature switches.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;
using XAPI.Validators;

namespace XAPI.Models;

/// <summary>
/// Only Version carries the ShortString attribute, and every other member is accepted as sent.
/// </summary>
[DataContract(Name = "SystemParameters")]
public class XSystemParameters
{
    /// <summary>
    /// The system version.
    /// </summary>
    [DataMember, ShortString]
    public string Version { get; set; }

    /// <summary>
    /// The external host.
    /// </summary>
    [DataMember]
    public string PbxExternalHost { get; set; }

    /// <summary>
    /// The system FQDN.
    /// </summary>
    [DataMember]
    public string FQDN { get; set; }

    /// <summary>
    /// The system SIP port.
    /// </summary>
    [DataMember]
    public int? SipPort { get; set; }

    /// <summary>
    /// The system tunnel port.
    /// </summary>
    [DataMember]
    public int TunnnelPort { get; set; }

    /// <summary>
    /// The system SIPS port.
    /// </summary>
    [DataMember]
    public int SipsPort { get; set; }

    /// <summary>
    /// The system HTTP port.
    /// </summary>
    [DataMember]
    public int HttpPort { get; set; }

    /// <summary>
    /// The system HTTPS port.
    /// </summary>
    [DataMember]
    public int HttpsPort { get; set; }

    /// <summary>
    /// The first external port.
    /// </summary>
    [DataMember]
    public int FirstExternalPort { get; set; }

    /// <summary>
    /// The last webrtc port.
    /// </summary>
    [DataMember]
    public int WebrtcLastPort { get; set; }

    /// <summary>
    /// ENL is nullable, so it can be left out. The port numbers above are plain ints and serialize
    /// as 0 when unset.
    /// </summary>
    [DataMember]
    public int? ENL { get; set; }

    /// <summary>
    /// These mode flags are nullable, so an unset flag can be told apart from false.
    /// </summary>
    [DataMember]
    public bool? IsMulticompanyMode { get; set; }

    [DataMember]
    public bool? IsHosted { get; set; }

    [DataMember]
    public bool? IsHosted3CX { get; set; }

    [DataMember]
    public bool? RpsEnabled { get; set; }

    /// <summary>
    /// Custom1Name and Custom2Name are free strings with no length limit.
    /// </summary>
    [DataMember]
    public string Custom1Name { get; set; }

    [DataMember]
    public string Custom2Name { get; set; }

    /// <summary>
    /// IsStaticIp is separate from the StaticIp text below, and nothing here ties the two together.
    /// </summary>
    [DataMember]
    public bool? IsStaticIp { get; set; }

    [DataMember]
    public bool? IsChatLogEnabled { get; set; }

    [DataMember]
    public string StaticIp { get; set; }

    /// <summary>
    /// StunIp and IpV6 are plain strings, and no address format is checked here.
    /// </summary>
    [DataMember]
    public string StunIp { get; set; }

    [DataMember]
    public string IpV6 { get; set; }

    /// <summary>
    /// Gets or sets license.
    /// </summary>
    [DataMember]
    public XLicense License { get; set; }

    [DataMember]
    public string GlobalLanguage { get; set; }

    [DataMember]
    public string GlobalACPRMSET { get; set; }

    /// <summary>
    /// Nullable, unlike the three feature flags below, which are plain bools and serialize as false
    /// when unset.
    /// </summary>
    [DataMember]
    public bool? EmRuleCreationAllowed { get; set; }

    /// <summary>
    /// Is current FQDN from BRIVOLIA DNS. 
    /// </summary>
    [DataMember]
    public bool Is3CXFQDN { get; set; }

    /// <summary>
    /// Call transcription feature enabled or not.
    /// </summary>
    [DataMember]
    public bool IsTranscriptionEnabled { get; set; }

    /// <summary>
    /// Gets whether remote backup is enabled.
    /// </summary>
    [DataMember]
    public bool IsRemoteBackup { get; set; }
}
