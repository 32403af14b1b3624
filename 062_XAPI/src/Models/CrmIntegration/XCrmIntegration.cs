/*
 * Configuration of one CRM integration: a required name, an id, selectable values and variable
 * choices, switches for DID and external calls, phonebook priority and synchronization, and a
 * country. Name is marked both Required and required, so it must be set at creation and be
 * non-empty when validated.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using _BRIVOLIA.AuditLog;
using Integration.Crm.Storing;
using XAPI.Serialization;
using XAPI.Validators;

namespace XAPI.Models.CrmIntegration
{
    [DataContract(Name = "CrmIntegration")]
    public class XCrmIntegration
    {
        [DataMember]
        [Required]
        [LongString]
        public required string Name { get; set; }

        [DataMember]
        [LongString]
        public string Id { get; set; }

        /// <summary>
        /// MaxLength on an array caps the number of elements, here at 100, and a null array passes.
        /// </summary>
        [DataMember]
        [MaxLength(100)]
        public XCrmSelectableValue[] PossibleValues { get; set; }

        [DataMember]
        public bool? EnabledForDidCalls { get; set; }

        [DataMember]
        public bool? EnabledForExternalCalls { get; set; }

        [DataMember]
        public PhonebookPriorityOptions? PhonebookPriorityOptions { get; set; }

        [DataMember]
        public bool? PhonebookSynchronization { get; set; }

        [DataMember]
        [ShortString]
        public string Country { get; set; }

        /// <summary>
        /// VariableChoices has the same cap of 100 elements.
        /// </summary>
        [DataMember]
        [MaxLength(100)]
        [ConverterIgnore]
        public XCrmChoice[] VariableChoices { get; set; }
    }
}
