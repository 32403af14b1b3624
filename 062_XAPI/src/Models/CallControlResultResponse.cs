/*
 * JSON shape of a call-control outcome, with status and reason enum values written as their names.
 * The default constructor reads as a failure for an unknown error with fixed text. The other
 * constructor copies a CallControlResult and converts its participant connection.
 */
using System.Text.Json.Serialization;
using SOLLAVEX.PBXAPI;

namespace XAPI.Models;

public class CallControlResultResponse
{
    [JsonPropertyName("finalstatus")]
    public string FinalStatus { get; set; }

    [JsonPropertyName("reason")]
    public string Reason { get; set; }

    [JsonPropertyName("result")]
    public CallParticipant? Result { get; set; }

    [JsonPropertyName("reasontext")]
    public string ReasonText { get; set; }

    public CallControlResultResponse()
    {
        // The defaults make a response that was never filled in read as a failure rather than as
        // empty fields.
        FinalStatus = CallControlResult.CallRequestStatus.Failed.ToString();
        Reason = CallControlResult.ReasonOfFailure.UnknownError.ToString();
        ReasonText = "Cannot be executed";
    }

    public CallControlResultResponse(CallControlResult result)
    {
        FinalStatus = result.FinalStatus.ToString();
        Reason = result.Reason.ToString();
        // Result stays null when the result carries no connection, because ToCallParticipant
        // returns null for null.
        Result = CallParticipant.ToCallParticipant(result.Result);
        ReasonText = result.ReasonText;
    }
}
