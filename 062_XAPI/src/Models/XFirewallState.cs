/*
 * Reports whether a firewall check is running or stopping, with its result as HTML. Log has no
 * DataMember, so it is left out of the data contract.
 */
using System.Runtime.Serialization;

using XAPI.Serialization;

namespace XAPI.Models;

[DataContract(Name = "FirewallState")]
public class XFirewallState
{
    [DataMember]
    public string Id { get; set; }
    [DataMember]
    public bool Running { get; set; }
    [DataMember]
    public bool Stopping { get; set; }
    [ConverterIgnore]
    public object? Log { get; set; }
    [DataMember]
    public string? Html { get; set; }
}
