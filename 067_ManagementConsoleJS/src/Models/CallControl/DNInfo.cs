/*
 * Gathers a DN's number, type name, registered devices and active participants at construction.
 * Type, Devices and Participants are init-only, so after construction only DN can be reassigned.
 */
using System.Text.Json.Serialization;
using SOLLAVEX.Configuration;
using XAPI.Models;

namespace ManagementConsoleJS.Models.CallControl
{
    // Short info about DN or external line
    // including list of call participants
    public class DNInfo
    {
        internal DNInfo(DN dn)
        {
            DN = dn.Number;
            // The runtime class name of the DN object, so each DN subclass reports its own name.
            Type = dn.GetType().Name;
            Devices = DNDevice.GetDNDevices(dn);
            Participants = CallParticipant.GetDNParticipants(dn);
        }
        [JsonPropertyName("dn")]
        public string DN { get; set; }
        [JsonPropertyName("type")]
        public string Type { get; init; }
        [JsonPropertyName("devices")]
        public DNDevice[] Devices { get; init; }

        [JsonPropertyName("participants")]
        public CallParticipant[] Participants { get; init; }
    }
}
