/*
 * Turns a CallControlResult into JSON-ready text, writing each enum value by its ToString name.
 * The parameterless constructor gives the not-started, no-failure default with a fixed explanatory
 * text and no participant.
 */
using SOLLAVEX.PBXAPI;
using System.Text.Json.Serialization;

namespace ManagementConsoleJS.Models.CallControl
{
    public class DNCallControlResultResponse
    {
        [JsonPropertyName("finalstatus")]
        public string FinalStatus {  get; set; }
        [JsonPropertyName("reason")]
        public string Reason { get; set; }
        [JsonPropertyName("result")]
        public DNCallParticipant Result { get; set; }
        [JsonPropertyName("reasontext")]
        public string ReasonText { get; set; }

        public DNCallControlResultResponse()
        {
            FinalStatus = CallControlResult.CallRequestStatus.NotStarted.ToString();
            Reason = CallControlResult.ReasonOfFailure.None.ToString();
            ReasonText = "Cannot be executed";
        }

        public DNCallControlResultResponse(CallControlResult result)
        {
            FinalStatus = result.FinalStatus.ToString();
            Reason = result.Reason.ToString();
            // ToCallParticipant returns null for a null input, so Result stays null when the call
            // result carries no connection.
            Result = DNCallParticipant.ToCallParticipant(result.Result);
            ReasonText = result.ReasonText;
        }
    }
}
