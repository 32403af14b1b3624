/*
 * Holds a reseller's Id and Name as serializable text, both checked by the ShortString attribute.
 */
using System.Runtime.Serialization;
using XAPI.Validators;

namespace XAPI.Models
{
    /// <summary>
    /// The contract name ResellerInfo, not the class name, is what serializers expose.
    /// </summary>
    [DataContract(Name = "ResellerInfo")]
    public class XResellerInfo
    {
        [DataMember, ShortString]
        public string? Id { get; set; }

        [DataMember, ShortString]
        public string? Name { get; set; }
    }
}
