using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using XAPI.Validators;

namespace XAPI.Models
{
    /// <summary>
    /// Request assistance DTO
    /// </summary>
    [DataContract(Name = "RequestHelp")]
    public class XRequestHelp
    {
        /// <summary>
        /// PBX issue description
        /// </summary>
        [DataMember, Required, MaxLength(2048)]
        public string? IssueDescription { get; set; }

        /// <summary>
        /// Email for communication with a technician
        /// </summary>
        [DataMember, Required, Email]
        public string? ReplyEmail { get; set; }

        /// <summary>
        /// First name, last name
        /// </summary>
        [DataMember, Required, LongString]
        public string? Name { get; set; }

        /// <summary>
        /// Grant period in days
        /// </summary>
        [DataMember, Required, Range(1, 10)]
        public int? GrantPeriodDays { get; set; }

        /// <summary>
        /// Phone number for calling
        /// </summary>
        [DataMember, ShortString]
        public string? PhoneNumber { get; set; }
    }
}
