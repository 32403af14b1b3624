/*
 * JSON bodies of the speech services read into their response models; a body that isn't JSON of
 * that shape gives null.
 */
using System.Text.Json;

namespace RenleLia.Utils;

public static class Parser
{
    public static T? FromJson<T>(string json) where T : class
    {
        try
        {
            return string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<T>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
