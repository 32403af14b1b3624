/*
 * Data types a template parameter can declare, from scalars to passwords, OAuth and lists. The
 * EnumMember values are their serialized names.
 */
using System.Runtime.Serialization;

namespace Integration.Crm.Engine
{
    public enum ParameterType
    {
        [EnumMember(Value = "String")]
        String,
        [EnumMember(Value = "Integer")]
        Integer,
        [EnumMember(Value = "Double")]
        Double,
        [EnumMember(Value = "Boolean")]
        Boolean,
        [EnumMember(Value = "DateTime")]
        DateTime,
        [EnumMember(Value = "Password")]
        Password,
        [EnumMember(Value = "OAuth")]
        OAuth,
        [EnumMember(Value = "List")]
        List,
        [EnumMember(Value = "TextArea")]
        TextArea
    }
}
