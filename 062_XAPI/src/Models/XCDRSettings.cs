/*
 * Data contracts for call detail record logging. XCDRSettings holds whether logging is on, the log
 * type and size, a socket address and port, and the fields to output. Each output field is an
 * XCDRSettingsField with a name and an optional non-negative length.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using ConfigurationManagementModel;
using XAPI.Validators;

namespace XAPI.Models
{
    [DataContract(Name = "CDRSettings")]
    public class XCDRSettings
    {
        [DataMember]
        public bool? Enabled { get; set; }

        [DataMember]
        public TypeOfCDRLog? LogType { get; set; }

        [DataMember]
        [Range(1, 1024)]
        public int? LogSize { get; set; }

        [DataMember]
        [IpAddress]
        public string? SocketIpAddress { get; set; }

        [DataMember]
        [Port]
        public int? SocketPort { get; set; }

        [DataMember]
        public bool? RemoveCommaDelimiters { get; set; }

        /// <summary>
        /// MaxLength on an array caps its element count, so at most 100 fields may be enabled.
        /// </summary>
        [DataMember]
        [MaxLength(100)]
        public XCDRSettingsField[]? EnabledFields { get; set; }

        /// <summary>
        /// Carries names of fields as plain strings, unlike the validated XCDRSettingsField entries
        /// above.
        /// </summary>
        [DataMember]
        public string[]? PossibleFields { get; set; }
    }

    [DataContract(Name = "CDRSettingsField")]
    public class XCDRSettingsField
    {
        [DataMember]
        public string? Name { get; set; }

        [DataMember]
        [Range(0, int.MaxValue)]
        public int? Length { get; set; }
    }
}
