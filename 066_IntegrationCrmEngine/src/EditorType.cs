/*
 * Kinds of editor, plain string or SQL, that a value can use.
 */
using System.Runtime.Serialization;

namespace Integration.Crm.Engine
{
    public enum EditorType
    {
        [EnumMember(Value = "String")]
        String,
        [EnumMember(Value = "Sql")]
        Sql
    }
}
