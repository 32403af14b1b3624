/*
 * Holds the automatic status scheduling settings: a nullable on/off flag and three profile names,
 * one per status. Each profile name is checked by the ShortString validator.
 */
using System.Runtime.Serialization;
using XAPI.Validators;

namespace XAPI.Models
{
    [DataContract(Name="AutoSchedulerSettings")]
    public class XAutoSchedulerSettings
    {
        [DataMember]
        public bool? Enabled { get; set; }

        [ShortString]
        [DataMember]
        public string ProfileAvailable { get; set; }

        [ShortString]
        [DataMember]
        public string ProfileAway { get; set; }

        [ShortString]
        [DataMember]
        public string ProfileDND { get; set; }
    }
}
