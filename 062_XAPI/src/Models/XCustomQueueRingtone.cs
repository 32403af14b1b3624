/*
 * Pairs a queue with a ringtone name, both optional short strings, serialized as
 * CustomQueueRingtone.
 */
using System.Runtime.Serialization;

using XAPI.Serialization;
using XAPI.Validators;

namespace XAPI.Models
{
    [DataContract(Name = "CustomQueueRingtone")]
    public class XCustomQueueRingtone
    {

        [DataMember, ShortString()]
        public string? Queue { get; set; }

        [DataMember, ShortString()]
        public string? Ringtone { get; set; }
    }
}
