using System.Text.Json.Serialization;

namespace ExtensionUtils.Passwords
{
    [JsonSerializable(typeof(ResetPasswordData))]
    internal partial class ResetPasswordDataJsonContext : JsonSerializerContext
    {
    }
}
