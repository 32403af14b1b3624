/*
 * Returns the finalize URL for a provisioned trunk, serialized under the contract name
 * ProvisionedTrunk.
 */
using System;
using System.Runtime.Serialization;

namespace XAPI.Models;

[DataContract(Name = "ProvisionedTrunk")]
public class XProvisionTrunkResponse
{
    [DataMember(Name = "FinalizeURL")]
    public String FinalizeURL { get; set; }

}
