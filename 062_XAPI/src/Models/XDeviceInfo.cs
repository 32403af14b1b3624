/*
 * Describes one detected phone device as a serializable snapshot record, holding hardware
 * identity, network location, provisioning template and assignment state. It has no validation
 * attributes, so every member is optional and nullable.
 */
using System.Runtime.Serialization;
using XAPI.Serialization;

namespace XAPI.Models;

/// <summary>
/// The contract name drops the X prefix, so serialized payloads use DeviceInfo as the type name.
/// </summary>
[DataContract(Name = "DeviceInfo")]
public record XDeviceInfo : XSnapshot
{
    [DataMember]
    public DateTimeOffset? DetectedAt { get; set; }

    [DataMember]
    public string? MAC { get; set; }

    [DataMember]
    public string? Vendor { get; set; }

    [DataMember]
    public bool? ViaSBC { get; set; }

    [DataMember]
    public string? SbcName { get; set; }

    [DataMember]
    public string? TemplateName { get; set; }

    [DataMember]
    public string? Model { get; set; }

    [DataMember]
    public string? FirmwareVersion { get; set; }

    [DataMember]
    public string? NetworkAddress { get; set; }

    [DataMember]
    public string? NetworkPath { get; set; }

    [DataMember]
    public bool? Assigned { get; set; }

    [DataMember]
    public string? AssignedUser { get; set; }

    [DataMember]
    public string? InterfaceLink { get; set; }

    [DataMember]
    public string? Parameters { get; set; }

    [DataMember]
    public string? UserAgent { get; set; }
}
