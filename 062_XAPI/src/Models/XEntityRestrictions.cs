/*
 * Reports licence usage for one kind of entity as a count used and a count allowed, plus a flag
 * for no limit.
 */
using System.Runtime.Serialization;

namespace XAPI.Models;

[DataContract(Name = "EntityRestrictions")]
public class XEntityRestrictions
{
    [DataMember]
    public bool Unlimited { get; set; }
    [DataMember]
    public int Used { get; set; }
    [DataMember]
    public int Allowed { get; set; }
}
