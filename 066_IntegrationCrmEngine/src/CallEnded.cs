/*
 * Carries the data of one finished call (contact, agent, queue, timestamps and an optional
 * recording) and gives a one-line text form for logs.
 */
namespace Integration.Crm.Engine;

public class CallEndedEvent {
    public CallType CallType { get; set; }
    public string? PhoneNumber { get; set; }
    public string? ContactName  { get; set; }
    public string? AgentExtension  { get; set; }
    public string? AgentFirstName  { get; set; }
    public string? AgentLastName  { get; set; }
    public string? AgentEmail  { get; set; }
    public string? QueueExtension { get; set; }
    public string? ContactRawData { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    /// <summary>
    /// Unlike the start and end times this is nullable, so code reading it must handle a missing
    /// value.
    /// </summary>
    public DateTime? EstablishedTime { get; set; }
    public RecordingData? Recording { get; set; }

    /// <summary>
    /// Leaves Recording out, so its URL, transcription and summary never appear in log text.
    /// </summary>
    public override string ToString () =>
        $"CallEndedEvent: CallType={CallType}, PhoneNumber={PhoneNumber}, ContactName={ContactName}, AgentExtension={AgentExtension}, AgentFirstName={AgentFirstName}, AgentLastName={AgentLastName}, AgentEmail={AgentEmail}, QueueExtension={QueueExtension}, ContactRawData={ContactRawData}, StartTime={StartTime}, EndTime={EndTime}, EstablishedTime={EstablishedTime}";
}

public record RecordingData(int RecordingId, string RecordingUrl, string Transcription, string Summary);
