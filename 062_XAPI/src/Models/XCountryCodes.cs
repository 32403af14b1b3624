/*
 * Wraps a list of country code strings, capped at 1000 entries of up to 255 characters.
 */
using System.Runtime.Serialization;

using XAPI.Serialization;
using XAPI.Validators;

namespace XAPI.Models
{
    [DataContract(Name = "CountryCodes")]
    public class XCountryCodes
    {

        [DataMember, StringList(maxItems: 1000, maxValueLength: 255)]
        public string[]? CountryCodes { get; set; }
    }
}
