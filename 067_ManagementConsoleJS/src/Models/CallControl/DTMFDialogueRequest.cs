using System.Text.Json.Serialization;
using XAPI.Validators;

namespace ManagementConsoleJS.Models.CallControl
{
    // Body for request DTMF dialogue 
    public class DTMFDialogueRequest
    {
        /// <summary> Command ID </summary>
        [JsonPropertyName("prompt_id")]
        public int PromptID { get; set; }
        /// <summary> system audio recordings uploaded via Toolkit/Portal </summary>
        [JsonPropertyName("promptset")]
        [ShortString]
        public string PromptSet { get; set; }
        /// <summary> system and/or user defined audio recordings </summary>
        [JsonPropertyName("files")]
        public string[] Files { get; set; } = Array.Empty<string>();
        /// <summary> DTMF timeout in ms </summary>
        [JsonPropertyName("interdigit_timeout")]
        public int InterdigitTimeout { get; set; } = 2000;
        /// <summary> no input timeout </summary>
        [JsonPropertyName("no_input_timeout")]
        public int NoInputTimeout { get; set; } = 10000;
    }

}
