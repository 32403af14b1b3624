/*
 * Holds one call cost entry: a country name and dialing prefix with a rate, plus ReadOnly and
 * Invalid flags.
 */
using System.Runtime.Serialization;
using XAPI.Validators;

namespace XAPI.Models.Reports
{
    [DataContract(Name = "CallCostSettings")]
    public class XCallCostSettings
    {
        [DataMember]
        public int? Id { get; set; }

        [DataMember]
        [ShortString]
        public string? CountryName { get; set; }

        [DataMember]
        [ShortString]
        public string? Prefix { get; set; }

        /// <summary>
        /// A float, so fractional rates such as 0.05 can be stored.
        /// </summary>
        [DataMember]
        public float? Rate { get; set; }

        [DataMember]
        public bool? ReadOnly { get; set; }

        [DataMember]
        public bool? Invalid { get; set; }
    }
}
