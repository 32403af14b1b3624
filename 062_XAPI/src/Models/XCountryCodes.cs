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

        [DataMember, StringList(1000, 255)]
        public string[]? CountryCodes { get; set; }
    }
}
