/*
 * Sends every response parse in this namespace through one shared parser.
 */
namespace RenleLia.Google.Responses
{
    using System.Text.Json;

    internal static class ResponseParser
    {
        internal static T FromJson<T>(string json) where T : class
        {
            return Utils.Parser.FromJson<T>(json); 
        }
    }
}
