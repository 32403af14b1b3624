/*
 * Lists the colour themes an account can pick, serialized by name under ThemesColors; values
 * follow declaration order, so Bluelight is zero and is the default.
 */
using System.Runtime.Serialization;

namespace XAPI.Models
{
    [DataContract(Name = "ThemesColors")]
    public enum XThemesColors
    {
        [EnumMember] Bluelight,
        [EnumMember] Bluedark,
        [EnumMember] Saltywater,
        [EnumMember] Summervibes,
        [EnumMember] Rainbow,
        [EnumMember] Midnight,
        [EnumMember] Purple,
        [EnumMember] Peach
    }
}
