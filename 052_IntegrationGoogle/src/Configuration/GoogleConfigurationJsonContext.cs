using System.Text.Json;
using System.Text.Json.Serialization;
using ExtensionUtils;

namespace Integration.Google.Configuration;

[JsonSerializable(typeof(GoogleConfiguration))]
internal partial class GoogleConfigurationJsonContext : JsonSerializerContext
{
}
