using _BRIVOLIA.AuditLog;
using System.Runtime.Serialization;
using SOLLAVEX.Configuration.Templates;
using XAPI.Filters;
using XAPI.Serialization;
using XAPI.Validators;

namespace XAPI.Models;

/// <summary>
/// Represents the provisioning configuration for an FXS device.
/// </summary>
[DataContract(Name = "FxsProvisioning")]
public class XFxsProvisioning
{
    /// <summary>
    /// Gets or sets the local interface for the FXS device.
    /// </summary>
    [DataMember]
    [LongString]
    [LocalInterface]
    public string LocalInterface { get; set; }

    /// <summary>
    /// Gets or sets the provisioning method for the FXS device.
    /// </summary>
    [DataMember]
    public ProvType? Method { get; set; }

    /// <summary>
    /// Gets or sets the local SIP port for the FXS device.
    /// </summary>
    [DataMember]
    public int? LocalSipPort { get; set; }

    /// <summary>
    /// Gets or sets the start of the local audio port range for the FXS device.
    /// </summary>
    [DataMember]
    public int? LocalAudioPortStart { get; set; }

    /// <summary>
    /// Gets or sets the end of the local audio port range for the FXS device.
    /// </summary>
    [DataMember]
    public int? LocalAudioPortEnd { get; set; }

    /// <summary>
    /// Gets or sets the remote FQDN (Fully Qualified Domain Name) for the FXS device.
    /// </summary>
    [DataMember]
    [LongString]
    public string RemoteFQDN { get; set; }

    /// <summary>
    /// Gets or sets the name of the SBC (Session Border Controller) for the FXS device.
    /// </summary>
    [DataMember]
    [LongString]
    public string SbcName { get; set; }

    /// <summary>
    /// Gets or sets the remote port for the FXS device.
    /// </summary>
    [DataMember]
    public int? RemotePort { get; set; }

    /// <summary>
    /// Gets or sets the provisioning link for the FXS device.
    /// </summary>
    [DataMember]
    [LongString]
    [ConverterIgnore]
    public string ProvLink { get; set; }
}
