/*
 * Reports maintenance flags for firewall, trunks and phones, plus counts of custom templates and
 * unsupported firmwares.
 */
using System.Runtime.Serialization;

namespace XAPI.Models;

/// <summary>
/// Groups all of the ongoing maintenance flags
/// </summary>
[DataContract(Name = "SystemHealthStatus")]
public class XSystemHealthStatus
{
    [DataMember]
    public int? Id { get; set; }

    [DataMember]
    public bool Firewall { get; set; }

    [DataMember]
    public bool Trunks { get; set; }

    [DataMember]
    public bool Phones { get; set; }

    /// <summary>
    /// Both counts are non-nullable, so an unset count serializes as 0.
    /// </summary>
    [DataMember]
    public int CustomTemplatesCount { get; set; }

    [DataMember]
    public int UnsupportedFirmwaresCount { get; set; }
}
