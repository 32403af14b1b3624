/*
 * Bundles a meeting with its polling data, PIN and main conference number, and serializes them as
 * one compact JSON string. Serialize starts from MeetingObj's own serialization, embeds the
 * polling object as a nested JSON string, blanks organizer and participant emails, and adds the
 * PIN and number.
 */
using Newtonsoft.Json.Linq;
using Wm.PortalServer;

namespace McuRouter
{
    public class MeetingRouter
    {
        public MeetingObj MeetingObject { get; private set; }
        public JObject? PollingObject { get; private set; }
        public string? Pin { get; private set; }
        public string? ConferenceMainNumber { get; private set; }

        public MeetingRouter()
        {
        }
        
        public MeetingRouter(MeetingObj meetingObj, JObject? pollingObject, string? pin, string? conferenceMainNumber)
        {
            MeetingObject = meetingObj;
            Pin = pin;
            ConferenceMainNumber = conferenceMainNumber;
            PollingObject = pollingObject;
        }
        
        public string Serialize()
        {
            var m = JObject.Parse(MeetingObj.Serialize(MeetingObject));
            // Stored as text rather than a child object, so readers must parse this field a second
            // time.
            m["pollingobj"] = PollingObject?.ToString(Newtonsoft.Json.Formatting.None);
        
            var name = ((string)m["organizer"]["name"]).Trim();
            if (string.IsNullOrEmpty(name)) name = "Organizer"; // This is for outlook, it doesn't like empty names

            m["organizer"]["name"] = name;
            m["organizer"]["email"] = null;
            foreach (var p in (JArray)m["participants"])
                ((JObject)p)["email"] = null;

            m["conferencepin"] = Pin;
            m["conferencenumber"] = ConferenceMainNumber;
            
            return m.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
