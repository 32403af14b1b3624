/*
 * License tier enum serialized under the contract name StartupLicense, where Free is the default
 * zero.
 */
using System.Runtime.Serialization;

namespace ExtensionUtils.Models
{
    [DataContract(Name = "StartupLicense")]
    public enum XStartupLicense
    {
        [EnumMember]
        Free = 0,

        [EnumMember]
        Pro = 1
    }
}
