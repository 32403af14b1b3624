/*
 * Prefix rules applied by NormalizePhoneNumber. AsIs keeps the number, Off strips the prefix, Plus
 * uses "+", and Zeros uses "00".
 */
using System.Runtime.Serialization;

namespace Integration.Crm.Engine
{
    public enum InternationalPrefix
    {
        [EnumMember(Value = "AsIs")]
        AsIs,
        [EnumMember(Value = "Off")]
        Off,
        [EnumMember(Value = "Plus")]
        Plus,
        [EnumMember(Value = "Zeros")]
        Zeros
    }
}
