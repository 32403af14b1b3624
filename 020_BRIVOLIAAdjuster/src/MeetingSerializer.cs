/*
 * Converts Wm.PortalServer.MeetingObj values to and from UTF-8 JSON text, building a fresh
 * serializer and memory stream on every call so that calls share no state.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace _BRIVOLIA.Adjuster
{
    internal static class MeetingSerializer
    {
        public static Wm.PortalServer.MeetingObj Deserialize(string content)
        {
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(Wm.PortalServer.MeetingObj));
            // A null content throws here, from Encoding.UTF8.GetBytes.
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(content)))
            {
                return ser.ReadObject(ms) as Wm.PortalServer.MeetingObj;
            }
        }

        public static string Serialize(Wm.PortalServer.MeetingObj obj)
        {
            DataContractJsonSerializer ser = new(typeof(Wm.PortalServer.MeetingObj));
            using (MemoryStream ms = new MemoryStream())
            {
                ser.WriteObject(ms, obj);
                // ToArray returns every written byte whatever the stream position, so no rewind is
                // needed before decoding.
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
    }
}
