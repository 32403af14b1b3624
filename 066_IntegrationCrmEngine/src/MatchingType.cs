/*
 * Ways a value can be matched. The EnumMember values are the serialized names.
 */
using System.Runtime.Serialization;

namespace Integration.Crm.Engine
{
    public enum MatchingType
    {
        [EnumMember(Value = "Any")]
        Any,
        [EnumMember(Value = "Number")]
        Number,
        [EnumMember(Value = "Equals")]
        Equals
    }
}
