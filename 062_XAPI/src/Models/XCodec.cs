/*
 * Record extending XSnapshot that names a codec and gives its RFC name.
 */
using System.Runtime.Serialization;

namespace XAPI.Models
{
    [DataContract(Name = "Codec")]
    public record XCodec : XSnapshot
    {
        [DataMember]
        public string? Name { get; set; }

        [DataMember]
        public string? RfcName { get; set; }
    }
}
