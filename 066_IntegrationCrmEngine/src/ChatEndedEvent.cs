/*
 * Carries the data of one finished chat (contact, agent, queue, transcript and start and end
 * times) and gives a one-line text form for logs.
 */
namespace Integration.Crm.Engine;

public class ChatEndedEvent
{
    public String? PhoneNumber { get; set; }
    public string? Email { get; set; }
    public string? ContactName { get; set; }
    public string? ChatMessages { get; set; }
    public string? QueueExtension { get; set; }
    public string? AgentExtension { get; set; }
    public string? AgentFirstName { get; set; }
    public string? AgentLastName { get; set; }
    public string? AgentEmail { get; set; }
    public string? ContactRawData { get; set; }
    public DateTime ChatStartDateTime { get; set; }
    public DateTime ChatEndDateTime { get; set; }

    /// <summary>
    /// ChatMessages and ContactRawData are included in full, so the text can be long;
    /// QueueExtension is the one property left out.
    /// </summary>
    public override string ToString()
    {
        return
            $"ChatEdnedEvent: ChatStartDateTime={ChatStartDateTime}, ChatEndDateTime={ChatEndDateTime}, PhoneNumber ={PhoneNumber}, Email={Email}, ContactName={ContactName}, AgentExtension={AgentExtension}, AgentFirstName={AgentFirstName}, AgentLastName={AgentLastName}, AgentEmail={AgentEmail}, ContactRawData={ContactRawData}, ChatMessages={ChatMessages}";
    }
}
