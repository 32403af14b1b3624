/*
 * Data contracts for CRM integration templates and their test runs. A template is keyed by its
 * name and holds an array of parameter descriptions and an authentication object. A test result
 * returns a log, an optional error flag, a message and an array of contacts. Smaller contracts
 * carry selectable values keyed by a required integer Id, and OAuth state strings. Attributes from
 * the validators namespace bound the strings and list sizes, and each DataContract name drops the
 * leading X, which is the name clients see.
 */
using Integration.Crm.Engine;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using XAPI.Validators;

namespace XAPI.Models.CrmIntegration
{
    /// <summary>
    /// Every member is either nullable or a reference, so a parameter can be sent with only some of
    /// its fields filled.
    /// </summary>
    [DataContract(Name = "CrmParameter")]
    public class XCrmParameter
    {
        [DataMember]
        [ShortString]
        public string Name { get; set; }
        [DataMember]
        public ParameterType? Type { get; set; }
        [DataMember]
        [ShortString]
        public string Parent { get; set; }
        [DataMember]
        public EditorType? Editor { get; set; }
        [DataMember]
        [ShortString]
        public string Title { get; set; }
        [DataMember]
        [ShortString]
        public string Validation { get; set; }
        [DataMember]
        [ShortString]
        public string Default { get; set; }
        [DataMember]
        [ShortString]
        public string ListValuesText { get; set; }
        [DataMember]
        [StringList(100, 255)]
        public string[] ListValues { get; set; }
        [DataMember]
        [ShortString]
        public string RequestUrl { get; set; }
        [DataMember]
        [ShortString]
        public string RequestUrlParameters { get; set; }
        [DataMember]
        [ShortString]
        public string ResponseScenario { get; set; }
    }

    [DataContract(Name = "CrmSelectableValue")]
    public class XCrmSelectableValue
    {
        [DataMember]
        [Key]
        [Required]
        public int Id { get; set; }
        [DataMember]
        public string Name { get; set; }
    }

    [DataContract(Name = "CrmTemplate")]
    public class XCrmTemplate
    {
        /// <summary>
        /// The name serves as the entity key, so it alone identifies a template.
        /// </summary>
        [DataMember]
        [Key]
        [Required]
        public string Name { get; set; }
        [DataMember]
        public XCrmParameter[] Parameters { get; set; }
        [DataMember]
        public XCrmAuthentication Authentication { get; set; }
    }

    [DataContract(Name = "CrmTemplateSource")]
    public class XCrmTemplateSource
    {
        [DataMember]
        [XmlString]
        public string Value { get; set; }
    }

    [DataContract(Name = "CrmTestResult")]
    public class XCrmTestResult
    {
        [DataMember]
        public string Log { get; set; }
        [DataMember]
        public bool? IsError { get; set; }
        [DataMember]
        public string Message { get; set; }
        [DataMember]
        public XCrmContact[] SearchResult { get; set; }
    }

    [DataContract(Name = "OauthState")]
    public class XOauthState
    {
        [DataMember]
        [ShortString]
        public string State { get; set; }
    }

    [DataContract(Name = "OauthStateParam")]
    public class XOauthStateParam
    {
        /// <summary>
        /// The required modifier makes object initializers set both members at compile time, and
        /// [Required] also rejects missing values during model validation.
        /// </summary>
        [DataMember]
        [Required]
        public required string Variable { get; set; }

        [DataMember]
        [Required]
        public required string RedirectUri { get; set; }
    }
}
