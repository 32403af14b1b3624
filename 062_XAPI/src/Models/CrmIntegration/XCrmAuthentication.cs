/*
 * Pairs a CRM authentication type with a list of values. StringList allows at most 100 entries,
 * each of at most 255 characters.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Integration.Crm.Engine;
using XAPI.Validators;

namespace XAPI.Models.CrmIntegration
{
    [DataContract(Name = "CrmAuthentication")]
    public class XCrmAuthentication
    {
        [DataMember]
        [ShortString]
        public AuthenticationType? Type { get; set; }

        [DataMember]
        [StringList(100, 255)]
        public string[] Values { get; set; }
    }
}
