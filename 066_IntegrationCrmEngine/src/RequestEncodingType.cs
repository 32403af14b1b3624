/*
 * Body encodings for requests. The trailing comments name the matching content types.
 */
using System.Runtime.Serialization;

namespace Integration.Crm.Engine
{
    public enum RequestEncodingType
    {
        [EnumMember(Value = "UrlEncoded")]
        UrlEncoded,//"application/x-www-form-urlencoded"
        [EnumMember(Value = "Json")]
        Json//"application/json"
    }
}
