/*
 * Holds the intrusion-protection and request-throttling settings, exchanged under the contract
 * name AntiHackingSettings. Every member is nullable, so a payload can leave any of them out. Each
 * numeric member carries a DataAnnotations Range that accepts 0 through 1000000000 inclusive.
 */
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;

namespace XAPI.Models
{
    [DataContract(Name = "AntiHackingSettings")]
    public class XAntiHackingSettings
    {
        [DataMember]
        public bool? SecurityDefenseProgram { get; set; }

        /// <summary>
        /// Range skips null values, so an omitted count passes validation, while -1 or 1000000001
        /// fails.
        /// </summary>
        [DataMember]
        [Range(0, 1000000000)]
        public int? HackAuthRequests { get; set; }

        [DataMember]
        [Range(0, 1000000000)]
        public int? HackChallengeRequests { get; set; }

        [DataMember]
        [Range(0, 1000000000)]
        public int? HackBlacklistDuration { get; set; }

        [DataMember]
        [Range(0, 1000000000)]
        public int? HackBarrierGreen { get; set; }

        [DataMember]
        [Range(0, 1000000000)]
        public int? HackBarrierAmber { get; set; }

        [DataMember]
        [Range(0, 1000000000)]
        public int? HackBarrierRed { get; set; }

        [DataMember]
        [Range(0, 1000000000)]
        public int? MaxRequestPerPeriod { get; set; }

        [DataMember]
        [Range(0, 1000000000)]
        public int? ThrottlePeriodLength { get; set; }
    }
}
