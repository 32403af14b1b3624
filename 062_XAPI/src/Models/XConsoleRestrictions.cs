/*
 * Console access restriction settings: a flag that turns the restriction on, an allowed list of IP
 * masks checked by IpMaskList, and an init-only MyIpAddress.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using XAPI.Validators;

namespace XAPI.Models
{
    [DataContract(Name = "ConsoleRestrictions")]
    public class XConsoleRestrictions
    {
        [DataMember]
        public string? Id { get; set; }

        [DataMember]
        public bool? AccessRestricted { get; set; }

        /// <summary>
        /// MaxLength on the array caps the list at 1000 entries.
        /// </summary>
        [DataMember]
        [IpMaskList]
        [MaxLength(1000)]
        public string[]? IpWhitelist { get; set; }

        [DataMember]
        public string? MyIpAddress { get; init; }
    }
}
