/*
 * Maps just error.message from an error body, which ParseError appends to the status line.
 */
#pragma warning disable CS8618

namespace RenleLia.Google.Responses
{
    using System.Text.Json.Serialization;

    public class ErrorResponse
    {
        [JsonPropertyName("error")]
        public Error Error { get; set; }
    }

    public class Error
    {
        [JsonPropertyName("message")]
        public string Message { get; set; }
    }
}
