/*
 * Holds one side's measurements for a call quality report: direction, number, duration, codec,
 * user agent, round-trip time, MOS in each direction, and received and transmitted packet, loss,
 * jitter and burst figures. Every value type is nullable, so a metric absent from the data stays
 * null instead of reading as zero.
 */
using System;
using System.Runtime.Serialization;

namespace XAPI.Models;

[DataContract(Name = "QualityParty")]
public class XQualityParty
{
    [DataMember(Name = "Inbound")]
    public bool? Inbound { get; set; }

    [DataMember(Name = "Number")]
    public String Number { get; set; }

    [DataMember(Name = "Duration")]
    public int? Duration { get; set; }

    [DataMember(Name = "Codec")]
    public String Codec { get; set; }

    [DataMember(Name = "UserAgent")]
    public String UserAgent { get; set; }

    [DataMember(Name = "RTT")]
    public float? RTT { get; set; }

    /// <summary>
    /// The wire names differ from the property names here (AddressStr for LocalAddress,
    /// TunAddressStr for GlobalAddress). Renaming a property leaves the serialized field unchanged,
    /// while changing Name alters the contract.
    /// </summary>
    [DataMember(Name = "AddressStr")]
    public String LocalAddress { get; set; }

    [DataMember(Name = "TunAddressStr")]
    public String GlobalAddress { get; set; }

    [DataMember(Name = "MOSFromPBX")]
    public float? MOSFromPBX { get; set; }

    [DataMember(Name = "MOSToPBX")]
    public float? MOSToPBX { get; set; }

    [DataMember(Name = "RxPackets")]
    public int? RxPackets { get; set; }

    [DataMember(Name = "RxLost")]
    public float? RxLost { get; set; }

    [DataMember(Name = "RxJitter")]
    public float? RxJitter { get; set; }

    [DataMember(Name = "TxPackets")]
    public int? TxPackets { get; set; }

    [DataMember(Name = "TxLost")]
    public float? TxLost { get; set; }

    [DataMember(Name = "TxJitter")]
    public float? TxJitter { get; set; }

    [DataMember(Name = "TxBursts")]
    public int? TxBursts { get; set; }

    [DataMember(Name = "Burst")]
    public int? Burst { get; set; }
}
