/*
 * JSON view of one active connection on a DN, together with the other party's display name, number
 * and DN type. GetDNParticipants maps all active connections of a DN through ToCallParticipant.
 * The private constructor reads every field while the party connection is open.
 */
using System.Text.Json.Serialization;
using SOLLAVEX.Configuration;

namespace XAPI.Models;

public class CallParticipant
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; }

    [JsonPropertyName("party_caller_name")]
    public string PartyCallerName { get; set; }

    [JsonPropertyName("party_dn")]
    public string PartyDn { get; set; }

    [JsonPropertyName("party_caller_id")]
    public string PartyCallerId { get; set; }

    [JsonPropertyName("device_id")]
    public string? DeviceId { get; set; }

    [JsonPropertyName("party_dn_type")]
    public string PartyDnType { get; set; }

    [JsonPropertyName("direct_control")]
    public bool DirectControl { get; set; }
    
    [JsonPropertyName("callid")]
    public int CallId { get; set; }
    
    [JsonPropertyName("legid")]
    public int LegId { get; set; }

    [JsonPropertyName("dn")]
    public string DN { get; set; }

    public static CallParticipant[] GetDNParticipants(DN dn)
    {
        // Null results are filtered out, and Cast then narrows the nullable elements to
        // CallParticipant.
        return dn.GetActiveConnections()
            .Select(ToCallParticipant)
            .Where(x => x is not null)
            .Cast<CallParticipant>()
            .ToArray();
    }

    private CallParticipant (ActiveConnection ac)
    {
        // The party connection is disposed when the constructor ends, after its values are copied.
        // It may be null, so each field read from it has a fallback.
        using var participant = ac.GetPartyConnection();
        Id = ac.ID;
        Status = ac.Status.ToString();
        // With no party or no display name the value becomes an empty string, not null.
        PartyCallerName = participant?["sip_displayname"] ?? "";
        PartyDn = participant?.DN?.Number ?? "";
        PartyCallerId = ac.ExternalParty ?? "";
        // DeviceId is copied as is and may be null, unlike the string fields around it.
        DeviceId = ac["devcontact"];
        // This is the runtime class name of the party's DN, or "None" when there is no party or
        // DN.
        PartyDnType = participant?.DN?.GetType().Name ?? "None";
        // True only when the attribute equals the string "1"; any other value or null gives false.
        DirectControl = ac["directcallctrl"] is "1";
        CallId = ac.CallID;
        LegId = ac.CallConnectionID;
        DN = ac.DN.Number;
    }

    public static CallParticipant? ToCallParticipant(ActiveConnection ac)
    {
        if (ac is null)
            return null;
        
        return new CallParticipant(ac);
    }
}
