/*
 * Holds the live state of one running session: its meeting, the session and media-server details,
 * and the connected participants, which Join and Quit add and remove by participant key.
 * ToJsonConvertibleAsync and FromJsonConvertibleAsync round-trip this state through JSON. The
 * meeting itself is restored only by id, by reloading it from the database.
 */
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Threading.Tasks;

namespace McuRouter
{
    public class MeetingData : IJsonConvertible, IDisposable
    {
        private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();
        public Meeting Meeting { get; private set; }
        public string ParentMeetingId { get; private set; }
        public string SessionId;
        public DateTime MeetingStartTime;
        public string McuFqdn;
        public bool Recorded;

        public string Profile = "";

        public StoredLockedList<ConnectedParticipant> ConnectedParticipants { get; private set; }
        public int AttendeeCount;
        public int AttendeeCountMax;
        public string Error = "";
        public bool FirstJoin;

        /// <summary>
        /// Used before FromJsonConvertibleAsync, which fills the stored fields; until then Meeting
        /// and ConnectedParticipants are null.
        /// </summary>
        public MeetingData()
        {
        }

        public MeetingData(Meeting meeting, string sessionId, DateTime ts, string mcuFqdn)
        {
            Meeting = meeting;
            McuFqdn = mcuFqdn;
            MeetingStartTime = ts;
            SessionId = sessionId;
            ConnectedParticipants = new ConnectedParticipantsList();
            if (Meeting == null)
            {
                MyLog.Warn("Meeting null in MeetingData: " + sessionId);
            }
            MyLog.Debug("Creating MeetingData from " + meeting?.MeetingId + " sessionid=" + sessionId + " mcu=" + mcuFqdn);
        }

        /// <summary>
        /// The participant is stored under its Key, the same key Quit uses to remove it.
        /// </summary>
        public async Task Join(ConnectedParticipant part)
        {
            await ConnectedParticipants.Set(part.Key, part);
        }

        public async Task Quit(ConnectedParticipant part)
        {
            await ConnectedParticipants.Remove(part.Key);
        }

        /// <summary>
        /// Needs a non-null Meeting, because MeetingId and the nested meeting JSON are read from
        /// it.
        /// </summary>
        public async Task<JObject> ToJsonConvertibleAsync()
        {
            JObject jo = new JObject
            {
                { "sessionid", SessionId },
                { "start", CMUtils.DateTimeToMySql(MeetingStartTime) },
                { "mcufqdn", McuFqdn },
                { "recorded", Recorded },
                { "profile", Profile },
                { "meetingid", Meeting.MeetingId },
                { "meeting",await Meeting.ToJsonConvertibleAsync() },
                { "parts", await ConnectedParticipants.ToJsonConvertibleAsync() }
            };
            return jo;
        }

        public async Task FromJsonConvertibleAsync(JObject jo)
        {
            SessionId = (string)jo["sessionid"];
            MeetingStartTime = CMUtils.MySqlToDateTime((string)jo["start"]);
            McuFqdn = (string)jo["mcufqdn"];
            // The explicit casts throw when recorded is missing or is not a boolean, so the input
            // is expected to have the shape ToJsonConvertibleAsync writes.
            Recorded = (bool)jo["recorded"];
            Profile = (string)jo["profile"];
            ConnectedParticipants = new ConnectedParticipantsList();
            await ConnectedParticipants.LoadFromJson((JObject)jo["parts"]);
            Meeting = new Meeting();
            // When the stored meeting id is no longer in the database, the parent meeting id from
            // the serialized meeting is tried. If that also fails, the restore throws. If it
            // succeeds, the loaded meeting's id is set back to the stored id.
            if (!await Meeting.LoadFromDatabaseAsync((string)jo["meetingid"]))
            {
                MyLog.Debug("FromJsonConvertibleAsync: Meeting not found on database: " + (string)jo["meetingid"] + " trying parentmeetingid=" + (string)(jo["meeting"]["parentmeetingid"]));
                if (!await Meeting.LoadFromDatabaseAsync((string)(jo["meeting"]["parentmeetingid"])))
                {
                    throw new Exception("Meeting not found on database: " + (string)jo["meetingid"]);
                }
                // Fix the meeting id to the private meeting id
                Meeting.FixMeetingIdForPrivate((string)jo["meetingid"]);
            }
        }

        public void Dispose()
        {
            Meeting = null;
            ConnectedParticipants = null;
        }
    }
}
