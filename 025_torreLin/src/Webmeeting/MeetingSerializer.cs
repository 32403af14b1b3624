/*
 * Converts MeetingObj values to and from UTF-8 JSON text, and declares the JSON field names and
 * required keys of a meeting report. Serialize and Deserialize share no state, and each builds a
 * fresh serializer per call, so the same encoding on both sides lets the text round-trip.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

using Wm.PortalServer;

namespace _torreLin.Webmeeting
{
    internal static class MeetingSerializer
    {
        public static MeetingObj Deserialize(string content)
        {
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(MeetingObj));
            using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(content)))
            {
                // A null content throws in GetBytes; malformed JSON or a missing required member
                // makes ReadObject throw, and the "as" cast yields null rather than throwing.
                return ser.ReadObject(ms) as MeetingObj;
            }
        }

        public static string Serialize(MeetingObj meeting)
        {
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(MeetingObj));
            using (MemoryStream ms = new MemoryStream())
            {
                ser.WriteObject(ms, meeting);
                // ToArray copies every written byte whatever the stream position, so no rewind is
                // needed before decoding.
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
    }

    [DataContract]
    internal class ParticipantEntry
    {
        /// <summary>
        /// IsRequired makes reading fail when the key is absent, but an explicit JSON null still
        /// satisfies it.
        /// </summary>
        [DataMember(Name = "name", IsRequired = true)]
        public string Name { get; set; }

        [DataMember(Name = "email", IsRequired = true)]
        public string Email { get; set; }

    }

    [DataContract]
    internal class ReportObj
    {
        [DataMember(Name = "organizer_name", IsRequired = true)]
        public string OrganizerName { get; set; }

        [DataMember(Name = "organizer_email", IsRequired = true)]
        public string OrganizerEmail { get; set; }

        [DataMember(Name = "meeting_start", IsRequired = true)]
        public string MeetingStart { get; set; }

        [DataMember(Name = "meeting_end", IsRequired = true)]
        public string MeetingEnd { get; set; }

        [DataMember(Name = "meetingtitle", IsRequired = true)]
        public string MeetingTitle { get; set; }

        /// <summary>
        /// A fractional or out-of-range number fails to read into this Int32.
        /// </summary>
        [DataMember(Name = "duration", IsRequired = true)]
        public Int32 Duration { get; set; }

        /// <summary>
        /// The only optional member: when the key is absent the property stays null.
        /// </summary>
        [DataMember(Name = "recording_url", IsRequired = false)]
        public string RecordingUrl { get; set; }

        [DataMember(Name = "participants", IsRequired = true)]
        public ParticipantEntry[] Participants { get; set; }

        /// <summary>
        /// Summary is a separate array from Participants, and nothing here requires the two to
        /// match in length or order.
        /// </summary>
        [DataMember(Name = "summary", IsRequired = true)]
        public SummaryEntry[] Summary { get; set; }
    }

    [DataContract]
    internal class SummaryEntry
    {
        [DataMember(Name = "name", IsRequired = true)]
        public string Name { get; set; }

        [DataMember(Name = "email", IsRequired = true)]
        public string Email { get; set; }

        [DataMember(Name = "joins", IsRequired = true)]
        public Int32 Joins { get; set; }

        [DataMember(Name = "duration", IsRequired = true)]
        public Int32 Duration { get; set; }
    }
}
