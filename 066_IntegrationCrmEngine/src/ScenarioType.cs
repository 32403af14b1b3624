/*
 * Back-end kinds a scenario can target: relational database, document database or REST service.
 */
using System.Runtime.Serialization;

namespace Integration.Crm.Engine
{
    public enum ScenarioType
    {
        [EnumMember(Value = "SQLDatabase")]
        SQLDatabase,
        [EnumMember(Value = "NoSQLDatabase")]
        NoSQLDatabase,
        [EnumMember(Value = "REST")]
        REST
    }
}
