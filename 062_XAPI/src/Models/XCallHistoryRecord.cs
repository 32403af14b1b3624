/*
 * Data contract for one call history entry: when the call happened, who called, where it went, how
 * long it lasted and whether it was answered.
 */
using System;
using System.Runtime.Serialization;

namespace XAPI.Models
{
    [DataContract(Name = "CallHistoryRecord")]
    public class XCallHistoryRecord
    {
        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public DateTime CallTime { get; set; }

        [DataMember]
        public string? CallerId { get; set; }

        [DataMember]
        public string? Destination { get; set; }

        [DataMember]
        public TimeSpan Duration { get; set; }

        [DataMember]
        public bool Answered { get; set; }
    }
}
