/*
 * Value kinds a setting may have, with serialized names.
 */
using System.Runtime.Serialization;

namespace Integration.Crm.Engine
{
    public enum ValueType
    {
        [EnumMember(Value = "String")]
        String,
        [EnumMember(Value = "Integer")]
        Integer,
        [EnumMember(Value = "Boolean")]
        Boolean
    }
}
