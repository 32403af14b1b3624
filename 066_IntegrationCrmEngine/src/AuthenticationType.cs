/*
 * Ways a template may authenticate its requests. The EnumMember values are the serialized names.
 */
using System.Runtime.Serialization;

namespace Integration.Crm.Engine
{
    public enum AuthenticationType
    {
		[EnumMember(Value="No")]
		No,
        [EnumMember(Value = "Basic")]
        Basic,
        [EnumMember(Value = "Scenario")]
        Scenario
    }
}
