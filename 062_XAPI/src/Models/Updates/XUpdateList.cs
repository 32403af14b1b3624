/*
 * Returns the update entries with a key, a maintenance expiry flag and a last successful update
 * time that may be null. Entries defaults to an empty array.
 */
using System.Runtime.Serialization;

namespace XAPI.Models.Updates
{
    [DataContract(Name = "UpdateList")]
    public class XUpdateList
    {
        [DataMember]
        public bool IsMaintananceExpired { get; set; }

        [DataMember]
        public Guid Key { get; set; }

        [DataMember]
        public DateTimeOffset? LastSuccessfulUpdate { get; set; }

        [DataMember]
        public XUpdateItem[] Entries { get; set; } = [];
    }
}
