/*
 * Defines the JSON contracts for meetings, their reports, live meetings and media server status,
 * under two serializers. MeetingObj and its nested MeetingParams go through
 * DataContractJsonSerializer, which writes the DataMember names, enforces IsRequired when reading
 * and reaches private members. MeetingParams fills its start-time string in serialization
 * callbacks before writing and reads it back after loading. Every other class goes through static
 * System.Text.Json helpers that share one case-insensitive options object per class. That
 * serializer ignores DataMember attributes, so keys come from the C# property names, and three
 * timestamps opt into JsonMySqlDateTimeConverter. The collection classes hold no data and only
 * convert whole string-keyed dictionaries of rows.
 */
using System;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Globalization;
using System.ComponentModel.DataAnnotations;

#nullable disable
#pragma warning disable 649

namespace Wm.PortalServer
{
    /// <summary>
    /// Read and written only through the DataContractJsonSerializer helpers below. JSON keys are
    /// therefore the DataMember names, and an absent key on an IsRequired member makes reading
    /// fail.
    /// </summary>
    /// <summary>How the meeting's invitations are handled.</summary>
    [DataContract]
    public class InviteOptions
    {
        /// <summary>Public participants wait in the lobby (and are sent an invitation).</summary>
        [DataMember( Name = "allowwaiting", IsRequired = false )]
        public bool? AllowWaiting { get; set; }
    }

    [DataContract] // Used in Webmeeting.js
    public class MeetingObj
    {
        [DataMember( Name = "organizer", IsRequired = true )]
        public ParticipantDetails Organizer { get; set; }

        [DataMember( Name = "participants", IsRequired = true )]
        public ParticipantDetails[] Participants { get; set; }

        [DataMember( Name = "meetingid", IsRequired = true )]
        public string MeetingId { get; set; }

        [DataMember( Name = "openlink", IsRequired = true )]
        public string OpenLink { get; set; }

        /// <summary>
        /// Not required, so a missing key leaves null; EmitDefaultValue keeps its default, so null
        /// is still written as an explicit null.
        /// </summary>
        [DataMember( Name = "friendlyname", IsRequired = false )]
        public string FriendlyName { get; set; }

        [DataMember( Name = "logo", IsRequired = true )]
        public string Logo { get; set; }

        [DataMember( Name = "theme", IsRequired = true )]
        public string Theme { get; set; }

        [DataMember( Name = "meetingprofile", IsRequired = false )]
        public string MeetingProfile { get; set; }

        /// <summary>
        /// Nested object under the key "params", whose start time needs the callbacks in
        /// MeetingParams to round-trip.
        /// </summary>
        [DataMember( Name = "params", IsRequired = true )]
        public MeetingParams MeetingParams { get; set; }

        [DataMember( Name = "documentlist", IsRequired = false )]
        public string DocumentList { get; set; }

        /// <summary>Participants who join by the public link (invited only when waiting is allowed).</summary>
        [DataMember( Name = "publicparticipants", IsRequired = false )]
        public ParticipantDetails[] PublicParticipants { get; set; } = [];

        [DataMember( Name = "inviteoptions", IsRequired = false )]
        public InviteOptions InviteOptions { get; set; } = new();

        // Useful to have to avoid using datetimeformats to serialize objects
        public static MeetingObj Deserialize( string content )
        {
            DataContractJsonSerializer ser = new DataContractJsonSerializer( typeof( MeetingObj ) );

            // The text is encoded as UTF-8 bytes, so a null content throws ArgumentNullException
            // here before any parsing happens.
            using ( MemoryStream stream = new MemoryStream( Encoding.UTF8.GetBytes( content ) ) )
            {
                // ReadObject throws SerializationException when a required key such as meetingid
                // is missing or the JSON is malformed. A JSON literal null gives back null, and
                // the cast also yields null rather than throwing if another type came back.
                return ser.ReadObject( stream ) as MeetingObj;
            }
        }

        // Useful to have to avoid using datetimeformats to serialize objects
        public static string Serialize( MeetingObj obj )
        {
            DataContractJsonSerializer ser = new DataContractJsonSerializer( typeof( MeetingObj ) );

            using ( MemoryStream stream = new MemoryStream() )
            {
                // WriteObject triggers MeetingParams.OnSerializing on the nested params object
                // first, so meetingstart is filled before it is written.
                ser.WriteObject( stream, obj );
                // ToArray copies the whole buffer regardless of the stream position, and the bytes
                // are decoded back as UTF-8.
                return Encoding.UTF8.GetString( stream.ToArray() );
            }
        }
    }

    /// <summary>
    /// Meeting settings nested in MeetingObj, where MeetingStart crosses the wire only as the
    /// formatted meetingstart string.
    /// </summary>
    [DataContract] // Used in Webmeeting.js
    public class MeetingParams
    {
        /// <summary>
        /// The escaped colons are literal characters, so the output never picks up a culture time
        /// separator. There is no offset and no fraction, so 09:05:07.250 is written as 09:05:07
        /// and comes back without the milliseconds.
        /// </summary>
        private const string meetingDateFormat = "yyyy-MM-dd HH\\:mm\\:ss";

        [DataMember( Name = "video_format", IsRequired = true )]
        public string VideoFormat = default;

        [DataMember( Name = "quickmeeting", IsRequired = true )]
        public int QuickMeeting { get; set; }

        // Used to serialize/deserialize the meeting start in the date format required
        [DataMember( Name = "meetingstart", IsRequired = true )]
        private string meetingStartSerialized { get; set; }

        /// <summary>
        /// Has no DataMember, so the serializer never touches it directly. After deserialization
        /// its Kind is Utc, and it is DateTime.MinValue when the input was null or badly formatted.
        /// </summary>
        public DateTime MeetingStart { get; set; }

        [OnSerializing]
        private void OnSerializing( StreamingContext context )
        {
            DateTime convertedDateTime = MeetingStart;
            // Meeting datetime is expected in UTC
            convertedDateTime = convertedDateTime.ToUniversalTime();
            meetingStartSerialized = convertedDateTime.ToString( meetingDateFormat, CultureInfo.InvariantCulture );
        }

        [OnDeserialized]
        private void OnDeserializing( StreamingContext context )
        {
            // Because the key is IsRequired, a missing meetingstart fails earlier, and null here
            // comes only from an explicit JSON null.
            if ( meetingStartSerialized == null )
            {
                MeetingStart = default;
            }
            else
            {
                try
                {
                    // AssumeUniversal without AdjustToUniversal returns the instant as a
                    // Local-kind value, which the next line turns back into Utc. So "09:00:00"
                    // ends as 09:00 with Kind Utc on any machine.
                    DateTime convertedDateTime = DateTime.ParseExact( meetingStartSerialized, meetingDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal );
                    // Meeting datetime is expected in UTC
                    MeetingStart = convertedDateTime.ToUniversalTime();
                }
                catch ( FormatException )
                {
                    // Any text not matching the exact format, such as one with a T separator or
                    // fractional seconds, gives the same MinValue result as null.
                    MeetingStart = default;
                }
            }
        }

        [DataMember( Name = "meetingduration", IsRequired = true )]
        public int MeetingDuration { get; set; }

        [DataMember( Name = "meetingtitle", IsRequired = true )]
        public string MeetingTitle { get; set; }

        [DataMember( Name = "note", IsRequired = true )]
        public string Note { get; set; }

        /// <summary>
        /// With EmitDefaultValue false, a null string is left out of the JSON, and because the
        /// member is not required an absent key reads back as null.
        /// </summary>
        [DataMember( Name = "org_properties", EmitDefaultValue = false )]
        public string OrganizerProperties { get; set; }

        [DataMember( Name = "part_properties", EmitDefaultValue = false )]
        public string ParticipantsProperties { get; set; }

        /// <summary>
        /// The optional int? flags follow the same rule: null is omitted on write and absent keys
        /// read back as null.
        /// </summary>
        [DataMember( Name = "needorganizer", EmitDefaultValue = false )]
        public int? NeedOrganizer { get; set; }

        [DataMember( Name = "forcemoderator", EmitDefaultValue = false )]
        public int? ForceModerator { get; set; }

        [DataMember( Name = "hideparticipants", EmitDefaultValue = false )]
        public int? HideParticipants { get; set; }

        [DataMember( Name = "canchangemedia", EmitDefaultValue = false )]
        public int? CanChangeMedia { get; set; }

        [DataMember( Name = "mcu", IsRequired = true )]
        public string Mcu { get; set; }

        /// <summary>
        /// Nullable but required: the key must be present when reading, although its value may be
        /// null, and a null is written out explicitly.
        /// </summary>
        [DataMember( Name = "bitrate_video", IsRequired = true )]
        public int? BitrateVideo { get; set; }

        [DataMember( Name = "bitrate_data", IsRequired = true )]
        public int BitrateData { get; set; }

        [DataMember( Name = "privaterooms", EmitDefaultValue = false )]
        public int? PrivateRooms { get; set; }

        [DataMember( Name = "moderateparticipants", EmitDefaultValue = false )]
        public int? ModerateParticipants { get; set; }

        [DataMember( Name = "clicktocall", EmitDefaultValue = false )]
        public int? ClickToCall { get; set; }

        /// <summary>Until when the meeting's link opens the meeting: unless set, the meeting's end.</summary>
        public DateTime? MeetingLinkExpire { get => meetingLinkExpire ?? MeetingStart.AddMinutes( MeetingDuration ); set => meetingLinkExpire = value; }

        [DataMember( Name = "meetinglinkexpire", IsRequired = false )]
        private DateTime? meetingLinkExpire;
    }

    // Used in MyCalendar
    /// <summary>
    /// Meeting report. Collection of report summary and details
    /// </summary>
    [DataContract( Name = "MeetingReport" )] // Used in Webmeeting.js
    public class MeetingReport
    {
        /// <summary>
        /// Cached once and shared by both helpers. Because System.Text.Json ignores DataMember,
        /// keys are written as the C# names, such as Organizer_Name, and case-insensitive reading
        /// still matches organizer_name. IsRequired is not enforced, so missing keys keep their
        /// defaults.
        /// </summary>
        private static readonly JsonSerializerOptions jsonSerializerOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        [DataMember( Name = "organizer_name", IsRequired = true )]
        public string Organizer_Name { get; set; }

        [DataMember( Name = "organizer_email", IsRequired = true )]
        public string Organizer_Email { get; set; }

        /// <summary>
        /// Both meeting times use the default ISO 8601 DateTime format, not the MySQL converter.
        /// </summary>
        [DataMember( Name = "meeting_start", IsRequired = true )]
        public DateTime Meeting_Start { get; set; }

        [DataMember( Name = "meeting_end", IsRequired = true )]
        public DateTime Meeting_End { get; set; }

        [DataMember( Name = "meetingtitle", IsRequired = true )]
        public string MeetingTitle { get; set; }

        [DataMember( Name = "duration", IsRequired = true )]
        public int Duration { get; set; }

        [DataMember( Name = "recording_url", IsRequired = true )]
        public string Recording_Url { get; set; }

        /// <summary>
        /// These three lists deserialize to null when their keys are absent, since nothing here
        /// enforces presence or initializes them.
        /// </summary>
        [DataMember( Name = "participants", IsRequired = true )]
        public List<ReportParticipants> Participants { get; set; }

        [DataMember( Name = "summary", IsRequired = true )]
        public List<ReportSummary> Summary { get; set; }

        [DataMember( Name = "details", IsRequired = true )]
        public List<ReportDetails> Details { get; set; }

        // Used in processStatisticEvents from BackEnd which holds information constructed in HandleMeetingEvent (manually in WM)
        public static MeetingReport Deserialize( string content )
        {
            // A JSON literal null returns null, malformed text throws JsonException, and a null
            // content throws ArgumentNullException.
            return JsonSerializer.Deserialize<MeetingReport>( content, jsonSerializerOptions );
        }

        // Used in processStatisticEvents from BackEnd with information constructed in HandleMeetingEvent (manually in WM)
        public static string Serialize( MeetingReport obj )
        {
            // Nested lists are written with the same options, so participant, summary and detail
            // entries also use C# property names as keys.
            return JsonSerializer.Serialize( obj, jsonSerializerOptions );
        }
    }

    /// <summary>
    /// Meeting report details from meeting attendants join/leaving
    /// </summary>
    [DataContract( Name = "ReportDetails" )] // Used in Webmeeting.js
    public class ReportDetails
    {
        /// <summary>
        /// Same serializer rules as MeetingReport: C# names as keys, case-insensitive reading and
        /// no required-member check.
        /// </summary>
        private static readonly JsonSerializerOptions jsonSerializerOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// Uses the default ISO 8601 DateTime format, as the report start and end do.
        /// </summary>
        [DataMember( Name = "join", IsRequired = true )]
        public DateTime Join { get; set; }

        [DataMember( Name = "duration", IsRequired = true )]
        public int Duration { get; set; }

        [DataMember( Name = "name", IsRequired = true )]
        public string Name { get; set; }

        [DataMember( Name = "email", IsRequired = true )]
        public string Email { get; set; }

        [DataMember( Name = "organizer", IsRequired = true )]
        public bool Organizer { get; set; }

        [DataMember( Name = "key", IsRequired = true )]
        public string Key { get; set; }

        [DataMember( Name = "useragent", IsRequired = true )]
        public string UserAgent { get; set; }

        [DataMember( Name = "ip", IsRequired = true )]
        public string Ip { get; set; }

        [DataMember( Name = "anonymous", IsRequired = true )]
        public bool Anonymous { get; set; }

        // Used in MyCalendar
        public static ReportDetails Deserialize( string content )
        {
            // Reads a single detail entry; entries nested in MeetingReport are read by
            // MeetingReport.Deserialize instead.
            return JsonSerializer.Deserialize<ReportDetails>( content, jsonSerializerOptions );
        }

        // Used in processStatisticEvents from BackEnd with information constructed in HandleMeetingEvent (manually in WM)
        public static string Serialize( ReportDetails obj )
        {
            return JsonSerializer.Serialize( obj, jsonSerializerOptions );
        }
    }

    /// <summary>
    /// Meeting report summary for each attendant in a meeting
    /// </summary>
    [DataContract( Name = "ReportSummary" )] // Used in Webmeeting.js
    public class ReportSummary
    {
        /// <summary>
        /// Same serializer rules as MeetingReport; each instance is one attendant's aggregated row
        /// within MeetingReport.Summary.
        /// </summary>
        private static readonly JsonSerializerOptions jsonSerializerOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        [DataMember( Name = "joins", IsRequired = true )]
        public int Joins { get; set; }

        [DataMember( Name = "duration", IsRequired = true )]
        public int Duration { get; set; }

        [DataMember( Name = "name", IsRequired = true )]
        public string Name { get; set; }

        [DataMember( Name = "email", IsRequired = true )]
        public string Email { get; set; }

        [DataMember( Name = "anonymous", IsRequired = true )]
        public bool Anonymous { get; set; }

        // Used in MyCalendar
        public static ReportSummary Deserialize( string content )
        {
            // A JSON literal null returns null, and malformed text throws JsonException.
            return JsonSerializer.Deserialize<ReportSummary>( content, jsonSerializerOptions );
        }

        // Used in processStatisticEvents from BackEnd with information constructed in HandleMeetingEvent (manually in WM)
        public static string Serialize( ReportSummary obj )
        {
            return JsonSerializer.Serialize( obj, jsonSerializerOptions );
        }
    }

    /// <summary>
    /// Meeting report attendant list for each meeting
    /// </summary>
    [DataContract( Name = "ReportParticipants" )] // Used in Webmeeting.js
    public class ReportParticipants
    {
        /// <summary>
        /// Same serializer rules as MeetingReport; instances form MeetingReport.Participants.
        /// </summary>
        private static readonly JsonSerializerOptions jsonSerializerOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        [DataMember( Name = "name", IsRequired = true )]
        public string Name { get; set; }

        [DataMember( Name = "email", IsRequired = true )]
        public string Email { get; set; }

        // Used in MyCalendar
        public static ReportParticipants Deserialize( string content )
        {
            return JsonSerializer.Deserialize<ReportParticipants>( content, jsonSerializerOptions );
        }

        // Used in processStatisticEvents from BackEnd with information constructed in HandleMeetingEvent (manually in WM)
        public static string Serialize( ReportParticipants obj )
        {
            return JsonSerializer.Serialize( obj, jsonSerializerOptions );
        }
    }

    /// <summary>
    /// Serialized only through System.Text.Json, so the DataMember names matter only because they
    /// match the property names exactly.
    /// </summary>
    [DataContract( Name = "OnBoardConnectedParticipant" )] // Used in Admin/WebHandler.cs
    public class OnBoardConnectedParticipant
    {
        private static readonly JsonSerializerOptions jsonSerializerOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        [DataMember( Name = "Email", IsRequired = true )]
        public string Email { get; set; }

        [DataMember( Name = "Name", IsRequired = true )]
        public string Name { get; set; }

        [DataMember( Name = "Key", IsRequired = true )]
        [Key]
        public string Key { get; set; }

        [DataMember( Name = "UserAgent", IsRequired = true )]
        public string UserAgent { get; set; }

        [DataMember( Name = "Organizer", IsRequired = true )]
        public bool Organizer { get; set; }

        [DataMember( Name = "Moderator", IsRequired = true )]
        public bool Moderator { get; set; }

        [DataMember( Name = "JoinDateTime", IsRequired = true )]
        [JsonConverter( typeof( JsonMySqlDateTimeConverter ) )]
        public DateTime JoinDateTime { get; set; }

        public static OnBoardConnectedParticipant Deserialize( string content )
        {
            // The same converter handles JoinDateTime when a participant is read inside
            // OnBoardMeeting.Parts, because the attribute travels with the property.
            return JsonSerializer.Deserialize<OnBoardConnectedParticipant>( content, jsonSerializerOptions );
        }

        public static string Serialize( OnBoardConnectedParticipant obj )
        {
            return JsonSerializer.Serialize( obj, jsonSerializerOptions );
        }
    }

    /// <summary>
    /// Has no instance members; it only converts a whole string-keyed dictionary of OnBoardMcuData,
    /// one JSON object property per server.
    /// </summary>
    [DataContract( Name = "OnBoardMcuDataCollection" )] // Used in Admin/wmmanageservers.js and manageserver2.js
    public class OnBoardMcuDataCollection
    {
        private static readonly JsonSerializerOptions jsonSerializerOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        public static Dictionary<string, OnBoardMcuData> Deserialize( string content )
        {
            // Each property name of the JSON object becomes a dictionary key, and each value is
            // read with OnBoardMcuData's rules, including the timestamp converter on Ts.
            return JsonSerializer.Deserialize<Dictionary<string, OnBoardMcuData>>( content, jsonSerializerOptions );
        }

        public static string Serialize( Dictionary<string, OnBoardMcuData> obj )
        {
            return JsonSerializer.Serialize( obj, jsonSerializerOptions );
        }
    }

    /// <summary>
    /// Nested in OnBoardMcuData.Mcu and read with that object's options when it arrives inside it.
    /// </summary>
    [DataContract] // Used in Webmeeting.js
    public class OnBoardMcuDataDetail
    {
        private static readonly JsonSerializerOptions jsonSerializerOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        [DataMember( Name = "Host", IsRequired = true )]
        public string Host { get; set; }

        [DataMember( Name = "Ip", IsRequired = true )]
        public string Ip { get; set; }

        [DataMember( Name = "Port", IsRequired = true )]
        public int Port { get; set; }

        [DataMember( Name = "Enabled", IsRequired = true )]
        public bool Enabled { get; set; }

        [DataMember( Name = "Version", IsRequired = true )]
        public string Version { get; set; }

        [DataMember( Name = "Cloud", IsRequired = true )]
        public bool Cloud { get; set; }

        [DataMember( Name = "Active", IsRequired = true )]
        public bool Active { get; set; }

        [DataMember( Name = "Guid", IsRequired = true )]
        public string Guid { get; set; }

        public static OnBoardMcuDataDetail Deserialize( string content )
        {
            return JsonSerializer.Deserialize<OnBoardMcuDataDetail>( content, jsonSerializerOptions );
        }

        public static string Serialize( OnBoardMcuDataDetail obj )
        {
            return JsonSerializer.Serialize( obj, jsonSerializerOptions );
        }
    }

    /// <summary>
    /// Live status of one media server. Online and Available are computed on every read of the
    /// property, not stored.
    /// </summary>
    [DataContract( Name = "OnBoardMcuData" )] // Used in Admin/wmmanageservers.js and manageserver2.js
    public class OnBoardMcuData
    {
        private static readonly JsonSerializerOptions jsonSerializerOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        /// <summary>
        /// Freshness limit in seconds for Ts, compared against TotalSeconds in Online.
        /// </summary>
        private const int WebSocketServiceTimeout = 60;

        [DataMember( Name = "Mcu", IsRequired = true )]
        public OnBoardMcuDataDetail Mcu { get; set; }

        [DataMember( Name = "Fqdn", IsRequired = true )]
        [Key]
        public string Fqdn { get; set; }

        [DataMember( Name = "NetOut", IsRequired = true )]
        public int NetOut { get; set; }

        [DataMember( Name = "NetIn", IsRequired = true )]
        public int NetIn { get; set; }

        [DataMember( Name = "Cpu", IsRequired = true )]
        public int Cpu { get; set; }

        [DataMember( Name = "Memory", IsRequired = true )]
        public int Memory { get; set; }

        [DataMember( Name = "Ts", IsRequired = true )]
        [JsonConverter( typeof( JsonMySqlDateTimeConverter ) )]
        public DateTime Ts { get; set; }

        [DataMember( Name = "StartTime", IsRequired = true )]
        public string StartTime { get; set; }

        [DataMember( Name = "RestartTime", IsRequired = true )]
        public string RestartTime { get; set; }

        [DataMember( Name = "AttendeeCount", IsRequired = true )]
        public int AttendeeCount { get; set; }

        [DataMember( Name = "MeetingCount", IsRequired = true )]
        public int MeetingCount { get; set; }

        [DataMember( Name = "UpdateInterval", IsRequired = true )]
        public int UpdateInterval { get; set; }

        [DataMember( Name = "ClockSkew", IsRequired = true )]
        public int ClockSkew { get; set; }

        [DataMember( Name = "Delay", IsRequired = true )]
        public int Delay { get; set; }

        [DataMember( Name = "FreeDiskSpace", IsRequired = true )]
        public long FreeDiskSpace { get; set; }

        [DataMember( Name = "Attempts", IsRequired = true )]
        public int Attempts { get; set; }

        [DataMember( Name = "Connected", IsRequired = true )]
        public bool Connected { get; set; }

        [DataMember( Name = "Online", IsRequired = true )]
        public bool Online { get => DateTime.UtcNow.Subtract( Ts ).TotalSeconds <= WebSocketServiceTimeout; }

        [DataMember( Name = "Available", IsRequired = true )]
        public bool Available { get => Online && Connected; }

        public static OnBoardMcuData Deserialize( string content )
        {
            // Online and Available have no setters, so System.Text.Json writes them but skips them
            // on read, and they are recomputed from Ts and Connected.
            return JsonSerializer.Deserialize<OnBoardMcuData>( content, jsonSerializerOptions );
        }

        public static string Serialize( OnBoardMcuData obj )
        {
            return JsonSerializer.Serialize( obj, jsonSerializerOptions );
        }
    }

    /// <summary>
    /// Has no instance members; it only converts a string-keyed dictionary of OnBoardMcuRow, one
    /// JSON object property per row.
    /// </summary>
    [DataContract( Name = "OnBoardMcuRowCollection" )] // Used in Admin/wmmanageservers.js and manageserver2.js
    public class OnBoardMcuRowCollection
    {
        private static readonly JsonSerializerOptions jsonSerializerOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        public static Dictionary<string, OnBoardMcuRow> Deserialize( string content )
        {
            return JsonSerializer.Deserialize<Dictionary<string, OnBoardMcuRow>>( content, jsonSerializerOptions );
        }

        public static string Serialize( Dictionary<string, OnBoardMcuRow> obj )
        {
            return JsonSerializer.Serialize( obj, jsonSerializerOptions );
        }
    }

    /// <summary>
    /// A server registration row. All members are plain properties with the default
    /// System.Text.Json handling and no custom converter.
    /// </summary>
    [DataContract] // Used in Admin/wmmanageservers.js and manageserver2.js
    public class OnBoardMcuRow
    {
        private static readonly JsonSerializerOptions jsonSerializerOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        [DataMember( Name = "Host", IsRequired = true )]
        public string Host { get; set; }

        [DataMember( Name = "Ip", IsRequired = true )]
        public string Ip { get; set; }

        [DataMember( Name = "Port", IsRequired = true )]
        public int Port { get; set; }

        [DataMember( Name = "Country", IsRequired = true )]
        public string Country { get; set; }

        [DataMember( Name = "CountryName", IsRequired = true )]
        public string CountryName { get; set; }

        [DataMember( Name = "CityName", IsRequired = true )]
        public string CityName { get; set; }

        /// <summary>
        /// Nullable, so a JSON null or an absent key leaves no coordinate instead of zero.
        /// </summary>
        [DataMember( Name = "Latitude", IsRequired = true )]
        public float? Latitude { get; set; }

        [DataMember( Name = "Longitude", IsRequired = true )]
        public float? Longitude { get; set; }

        [DataMember( Name = "Enabled", IsRequired = true )]
        public bool Enabled { get; set; }

        [DataMember( Name = "Active", IsRequired = true )]
        public bool Active { get; set; }

        [DataMember( Name = "BandCap", IsRequired = true )]
        public int BandCap { get; set; }

        [DataMember( Name = "PartsCap", IsRequired = true )]
        public int PartsCap { get; set; }

        [DataMember( Name = "ManualGeo", IsRequired = true )]
        public bool ManualGeo { get; set; }

        [DataMember( Name = "Zone", IsRequired = true )]
        public string Zone { get; set; }

        [DataMember( Name = "Secret", IsRequired = true )]
        public string Secret { get; set; }

        [DataMember( Name = "Cloud", IsRequired = true )]
        public bool Cloud { get; set; }

        [DataMember( Name = "Version", IsRequired = true )]
        public string Version { get; set; }

        /// <summary>
        /// Nullable and read in the default ISO 8601 format, unlike the MySQL-converted timestamps
        /// elsewhere. An absent key or a null leaves the value null.
        /// </summary>
        [DataMember( Name = "TsCreated", IsRequired = true )]
        public DateTime? TsCreated { get; set; }

        [DataMember( Name = "TsActivated", IsRequired = true )]
        public DateTime? TsActivated { get; set; }

        [DataMember( Name = "ServerStatus", IsRequired = true )]
        public int ServerStatus { get; set; }

        [DataMember( Name = "Guid", IsRequired = true )]
        public string Guid { get; set; }

        [DataMember( Name = "ServerOS", IsRequired = true )]
        public OnBoardMcuServerOS ServerOS { get; set; }

        [DataMember( Name = "InstallScript", IsRequired = true )]
        public string InstallScript { get; set; }

        public static OnBoardMcuRow Deserialize( string content )
        {
            return JsonSerializer.Deserialize<OnBoardMcuRow>( content, jsonSerializerOptions );
        }

        public static string Serialize( OnBoardMcuRow obj )
        {
            return JsonSerializer.Serialize( obj, jsonSerializerOptions );
        }
    }

    /// <summary>
    /// Has no instance members; it only converts a string-keyed dictionary of OnBoardMeeting, one
    /// JSON object property per meeting.
    /// </summary>
    [DataContract( Name = "OnBoardMeetingCollection" )] // Used in Admin/wmmanageservers.js and manageserver2.js
    public class OnBoardMeetingCollection
    {
        private static readonly JsonSerializerOptions jsonSerializerOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        public static Dictionary<string, OnBoardMeeting> Deserialize( string content )
        {
            return JsonSerializer.Deserialize<Dictionary<string, OnBoardMeeting>>( content, jsonSerializerOptions );
        }

        public static string Serialize( Dictionary<string, OnBoardMeeting> obj )
        {
            return JsonSerializer.Serialize( obj, jsonSerializerOptions );
        }
    }

    /// <summary>
    /// A live meeting on a media server. It nests the MeetingObj setup and the connected
    /// participants, all read and written through System.Text.Json.
    /// </summary>
    [DataContract( Name = "OnBoardMeeting" )] // Used in Admin/WebHandler.cs
    public class OnBoardMeeting
    {
        private static readonly JsonSerializerOptions jsonSerializerOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        [DataMember( Name = "Sessionid", IsRequired = true )]
        [Key]
        public string Sessionid { get; set; }

        [DataMember( Name = "Start", IsRequired = true )]
        [JsonConverter( typeof( JsonMySqlDateTimeConverter ) )]
        public DateTime Start { get; set; }

        [DataMember( Name = "McuFqdn", IsRequired = true )]
        public string McuFqdn { get; set; }

        [DataMember( Name = "Recorded", IsRequired = true )]
        public bool Recorded { get; set; }

        [DataMember( Name = "Profile", IsRequired = true )]
        public string Profile { get; set; }

        [DataMember( Name = "MeetingId", IsRequired = true )]
        public string MeetingId { get; set; }

        [DataMember( Name = "Meeting", IsRequired = true )]
        public MeetingObj Meeting { get; set; }

        [DataMember( Name = "Parts", IsRequired = true )]
        public Dictionary<string, OnBoardConnectedParticipant> Parts { get; set; }

        public static OnBoardMeeting Deserialize( string content )
        {
            // A JSON literal null returns null, malformed text throws JsonException, and a
            // non-string Start or JoinDateTime fails inside the converter.
            return JsonSerializer.Deserialize<OnBoardMeeting>( content, jsonSerializerOptions );
        }

        public static string Serialize( OnBoardMeeting obj )
        {
            return JsonSerializer.Serialize( obj, jsonSerializerOptions );
        }
    }
}
