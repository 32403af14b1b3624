/*
 * Formats a scenario response may come back in.
 */
using System.Runtime.Serialization;

namespace Integration.Crm.Engine
{
    public enum ResponseType
    {
        [EnumMember(Value = "Json")]
        Json,
        [EnumMember(Value = "Xml")]
        Xml,
        [EnumMember(Value = "PlainText")]
        PlainText
    }
}
