/*
 * Describes where calls go when the user is available. It covers three cases (no answer, busy and
 * not registered), each with separate internal and external destinations. Because this is a
 * record, two instances compare equal member by member.
 */
using System.Runtime.Serialization;

namespace XAPI.Models
{
    [DataContract(Name="AvailableRouting")]
    public record XAvailableRouting
    {
        /// <summary>
        /// Nullable, so null stays a separate state from false.
        /// </summary>
        [DataMember]
        public bool? NoAnswerAllCalls { get; set; }

        [DataMember]
        public bool? BusyAllCalls { get; set; }

        [DataMember]
        public bool? NotRegisteredAllCalls { get; set; }

        [DataMember()]
        public XDestination NoAnswerInternal { get; set; }

        [DataMember()]
        public XDestination NoAnswerExternal { get; set; }

        [DataMember()]
        public XDestination BusyInternal { get; set; }

        [DataMember()]
        public XDestination BusyExternal { get; set; }

        [DataMember()]
        public XDestination NotRegisteredInternal { get; set; }

        [DataMember()]
        public XDestination NotRegisteredExternal { get; set; }
    }
}
