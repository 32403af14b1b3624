/*
 * Pairs a prompt id with the collected digits. DTMFInput defaults to an empty string rather than
 * null.
 */
using System.Text.Json.Serialization;

namespace ManagementConsoleJS.Models.CallControl
{
    // Body for response DTMF dialogue 
    public class DTMFDialogueResponse
    {
        [JsonPropertyName("prompt_id")]
        public int PromptID {  get; set; }
        public string DTMFInput { get; set; } = "";
    }
}
