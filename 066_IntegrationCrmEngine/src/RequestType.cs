/*
 * HTTP methods a REST scenario can send.
 */
using System.Runtime.Serialization;

namespace Integration.Crm.Engine
{
    public enum RequestType
    {
        [EnumMember(Value="Get")]
        Get,
        [EnumMember(Value = "Post")]
        Post,
        [EnumMember(Value = "Put")]
        Put
    }
}
