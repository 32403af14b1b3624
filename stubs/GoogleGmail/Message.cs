/*
 * Stand-in for the Gmail API client's message resource (Google.Apis.Gmail.v1.Data.Message).
 */
using Google.Apis.Requests;
using Newtonsoft.Json;

namespace Google.Apis.Gmail.v1.Data;

public class Message : IDirectResponseSchema
{
    [JsonProperty("id")]
    public virtual string Id { get; set; }

    public virtual string ETag { get; set; }
}
