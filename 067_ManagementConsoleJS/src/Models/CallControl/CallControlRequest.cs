/*
 * Body of a call-control request: a reason and a destination, both checked by the ShortString
 * validator, plus an optional timeout and free-form string pairs sent as attached data.
 */
using System.Text.Json.Serialization;
using XAPI.Validators;

namespace ManagementConsoleJS.Models.CallControl
{
    public class CallControlRequest
    {
        [JsonPropertyName("reason")]
        [ShortString]
        public string Reason { get; set; }

        [JsonPropertyName("destination")]
        [ShortString]
        public string Destination {  get; set; }

        /// <summary>
        /// Nullable, so a request that omits the timeout leaves it null rather than zero.
        /// </summary>
        [JsonPropertyName("timeout")]
        public int? Timeout { get; set; }

        [JsonPropertyName("attacheddata")] 
        public Dictionary<string, string> AttachedData { get; set; }
    }
}
