/*
 * A blocked IP address or mask, derived from the XSnapshot record. It adds a block type, a
 * description, a nullable expiry time with offset and an XAddedBy value.
 */
using System.Runtime.Serialization;
using XAPI.Validators;

namespace XAPI.Models
{
    [DataContract(Name="BlocklistAddr")]
    public record XBlocklistAddr : Models.XSnapshot
    {
        [DataMember]
        public XBlockType? BlockType { get; set; }

        [DataMember]
        [NRLongString]
        public string Description { get; set; }

        [DataMember]
        public System.DateTimeOffset? ExpiresAt { get; set; }

        [DataMember]
        [ShortString]
        public string IPAddrMask { get; set; }

        [DataMember]
        public XAddedBy? AddedBy { get; set; }
    }
}
