/*
 * Newtonsoft converter that stores IPAddress values as JSON strings and parses them back.
 */
namespace PostInstall;

using System;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class IPAddressConverter : JsonConverter
{
    public override bool CanConvert(Type objectType)
    {
        if (objectType == typeof(IPAddress))
        {
            return true;
        }

        return false;
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        if (objectType == typeof(IPAddress))
        {
            // The TryParse result is discarded, so empty or unparsable text yields a null address
            // instead of an error.
            _ = IPAddress.TryParse(JToken.Load(reader).ToString(), out var value);
            return value;
        }
        else
        {
            throw new NotImplementedException();
        }
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        if (value == null)
        {
            // Null is written as an empty string, which reads back as null through the failed
            // parse above.
            JToken.FromObject(string.Empty).WriteTo(writer);
            return;
        }

        if (value.GetType().IsAssignableTo(typeof(IPAddress)))
        {
            // The address is written in its standard text form, such as dotted IPv4 or IPv6
            // notation.
            JToken.FromObject(value.ToString()).WriteTo(writer);
        }
        else
        {
            throw new NotImplementedException();
        }
    }
}
