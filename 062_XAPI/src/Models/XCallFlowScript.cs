/*
 * Serializable record describing a call flow script by its identifier, help and description text,
 * and the list of versions it offers.
 */
using System.Runtime.Serialization;


namespace XAPI.Models
{
    [DataContract(Name = "CallFlowScript")]
    public record XCallFlowScript
    {
        [DataMember]
        public string? Id { get; set; }

        [DataMember]
        public string? Help { get; set; }

        [DataMember]
        public string[]? Versions { get; set; }

        [DataMember]
        public string? Description { get; set; }
    }
}
