/*
 * Away-status routing: an internal and an external destination, each with a nullable all-hours
 * flag, compared member by member as a record.
 */
using System.Runtime.Serialization;

namespace XAPI.Models
{
    [DataContract(Name="AwayRouting")]
    public record XAwayRouting
    {
        [DataMember]
        public bool? AllHoursInternal { get; set; }

        [DataMember]
        public bool? AllHoursExternal { get; set; }

        [DataMember]
        public XDestination External { get; set; }

        [DataMember]
        public XDestination Internal { get; set; }
    }
}
