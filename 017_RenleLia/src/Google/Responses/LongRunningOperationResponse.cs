/*
 * Holds the operation name from a batch start; Speech later polls the job under this name.
 */
#pragma warning disable CS8618

namespace RenleLia.Google.Responses
{
    using System.Text.Json.Serialization;

    public class LongRunningOperationResponse
    {
        // format id projects/PROJECT_ID/locations/LOCATION_ID/operations/OPERATION_ID
        [JsonPropertyName("name")]
        public string Name { get; set; }
    }
}
