using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace _BRIVOLIA.Firmwares
{
    [JsonSerializable(typeof(List<Firmware>))]
    internal partial class MyJsonContext : JsonSerializerContext
    {
    }
}
