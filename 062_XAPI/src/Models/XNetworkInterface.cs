using System.Runtime.Serialization;

namespace XAPI.Models;

/// <summary>
/// This class represents the JSON for XNetworkInterface.
/// </summary>
[DataContract(Name = "NetworkInterface")]
public class XNetworkInterface
{
    /// <remarks>
    /// JSON schema type is "String".
    /// </remarks>
    [DataMember]
    public string Id { get; set; }
}
