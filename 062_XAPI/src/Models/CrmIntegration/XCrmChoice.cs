/*
 * One key/value choice for a CRM integration. Key is enforced by validation and, through the
 * required modifier, at object initialization, while Value is optional.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using _BRIVOLIA.AuditLog;
using _BRIVOLIA.ExtensionUtils.Validators;
using XAPI.Validators;

namespace XAPI.Models.CrmIntegration
{
    [DataContract(Name = "CrmChoice"), AuditKeyValue]
    public class XCrmChoice
    {
        [Required]
        [DataMember]
        [ShortString]
        public required string Key { get; set; }

        /// <summary>
        /// Printable is given a limit of 2048.
        /// </summary>
        [DataMember]
        [Printable(2048)]
        public string Value { get; set; }
    }
}
