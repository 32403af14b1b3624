/*
 * Wraps a stored meeting row with its meeting object decoded, so callers work with the object
 * rather than its serialized text, and turns it back into a row or JSON when needed. Partial
 * updates merge only the fields a new row actually sets. An ad hoc meeting is created by sending a
 * new meeting state to the phone system and then polling the meeting table until the resulting row
 * can be loaded.
 */
using Microsoft.Extensions.Primitives;
using MyPhone.Notifications;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Wm.PortalServer;

namespace McuRouter
{
    public class MeetingFullRow
    {
        static private readonly Logger MyLog = LogManager.GetCurrentClassLogger();

        public ActionType? Action { get; private set; }
        public int? Id { get; private set; }
        public string Name { get; private set; }
        public string Description { get; private set; }
        public string Pin { get; private set; }
        public string Target { get; private set; }
        public string UniqueName { get; private set; }
        public MyPhone.Notifications.DateTime StartAt { get; private set; }
        public MyPhone.Notifications.DateTime EndAt { get; private set; }
        public MeetingObj Meeting { get; private set; }
        public int? MeetingType { get; private set; }

        public MeetingFullRow( MeetingRow m)
        {
            Action = m.Action;
            Id = m.Id;
            Name = m.Name;
            Description = m.Description;
            Pin = m.Pin;
            Target = m.Target;
            StartAt = m.StartAt;
            EndAt = m.EndAt;
            MeetingType = m.MeetingType;
            UniqueName = m.UniqueName;
            Meeting = MeetingObj.Deserialize(m.MeetingObject);
            // Profiles stored as numbers or left empty are rewritten to names: "0", "", null and
            // any unknown value become Webmeeting, "1" becomes Webinar, and the two names are kept
            // as they are.
            switch( Meeting.MeetingProfile)
            {
                default:
                case "0":
                case "":
                    Meeting.MeetingProfile = WebMeetingProfile.Webmeeting.ToString();
                    break;
                case "1":
                    Meeting.MeetingProfile = WebMeetingProfile.Webinar.ToString();
                    break;
                case "Webmeeting": break;
                case "Webinar": break;
            }
            // The row's document list is moved onto the meeting object, and GetMeetingRow moves it
            // back out again.
            Meeting.DocumentList = m.Documents;
        }

        public MeetingRow GetMeetingRow()
        {
            var m = new MeetingRow
            {
                Action = Action,
                Description = Description,
                EndAt = EndAt,
                StartAt = StartAt,
                Id = Id,
                MeetingType = MeetingType,
                Name = Name,
                Pin = Pin,
                Target = Target,
                Documents = Meeting.DocumentList,
                UniqueName = UniqueName,
                MeetingObject = MeetingObj.Serialize(Meeting)
            };

            return m;
        }

        /// <summary>
        /// A null field in m means unchanged, so a row carrying only Name changes just the name;
        /// Action is never updated, and the profile is not normalized here as the constructor does.
        /// </summary>
        public void Update(MeetingRow m)
        {
            if (m.Id != null) Id = m.Id;
            if (m.Name != null) Name = m.Name;
            if (m.Description != null) Description = m.Description;
            if (m.Pin != null) Pin = m.Pin;
            if (m.Target != null) Target = m.Target;
            if (m.StartAt != null) StartAt = m.StartAt;
            if (m.EndAt != null) EndAt = m.EndAt;
            if (m.MeetingType != null) MeetingType = m.MeetingType;
            if (m.UniqueName != null) UniqueName = m.UniqueName;
            // The meeting object is replaced before documents are applied, so new documents land
            // on the new object; if only MeetingObject is given, the old document list is not
            // carried over.
            if (m.MeetingObject != null) Meeting = MeetingObj.Deserialize(m.MeetingObject);
            if (m.Documents != null) Meeting.DocumentList = m.Documents;
        }

        public override string ToString()
        {
            return AsJson(this).ToString(Newtonsoft.Json.Formatting.Indented);
        }

        public static JObject AsJson(MeetingFullRow m)
        {
            // Action is left out; dates are converted to System.DateTime or written as null, and
            // the meeting is embedded as a nested object rather than a string.
            return new JObject
            {
                ["id"] = m.Id,
                ["name"] = m.Name,
                ["description"] = m.Description,
                ["pin"] = m.Pin,
                ["target"] = m.Target,
                ["startat"] = m.StartAt != null ? (JToken)(System.DateTime)m.StartAt : null,
                ["endat"] = m.EndAt != null ? (JToken)(System.DateTime)m.EndAt : null,
                ["meetingtype"] = m.MeetingType,
                ["uniquename"] = m.UniqueName,
                ["meeting"] = m.Meeting != null ? JObject.Parse(MeetingObj.Serialize(m.Meeting)) : null
            };
        }

        public static async Task<MeetingFullRow> CreateAdHocMeeting( string organizerExtension, string subject)
        {
            var participant = new WebMeetingParticipant
            {
                ExtensionNumber = organizerExtension,
                Moderator = true,
                Action = ActionType.FullUpdate
            };

            var participants = new WebMeetingParticipants
            {
                Action = ActionType.FullUpdate
            };

            // The organiser joins as moderator, the meeting starts now in UTC with duration 30,
            // and an empty subject gets a fixed default name.
            var ws = new WebMeetingState
            {
                Action = ActionType.Inserted,
                Organizer = participant,
                StartAtUTC = CMUtils.DateTimeToMySql( System.DateTime.UtcNow),
                Name = string.IsNullOrEmpty( subject)?"BRIVOLIA Meeting":subject,
                MeetingProfile = WebMeetingProfile.Webmeeting,
                Participants = participants,
                Duration = 30,
                HideParticipants = false,
                NeedOrganizer = false,
                CanChangeMedia = true,
                ParticipantsProperties = "AVT",
                Description = "",
                ForceModerator = true,
                CalendarType = null,
                Type = MyPhone.Notifications.MeetingType.Mixed
            };

            // A meeting state reply means the phone system created the meeting, an acknowledge
            // reply carries an error message that is thrown, and any other reply ends in null.
            var mpReply = await Config.MyPhoneConnector.Send(ws);
            if( mpReply is WebMeetingState mpWebState)
            {
                MyLog.Info( mpReply);
                int attempts = 0;
                // The row may not be readable right after the reply, so loading is retried up to
                // 10 times, with lookup errors treated like a missing row: attempts 1 to 9 each
                // wait 100 ms, so about 0.9 s passes before the tenth miss throws.
                while( attempts < 10)
                {
                    MeetingFullRow mfr = null;
                    try
                    {
                        mfr = await MeetingRowsTable.GetByScheduleId( Convert.ToInt32( mpWebState.Id));
                    }
                    catch( Exception ex)
                    {
                        MyLog.Warn( ex, "Meeting lookup failed Id={0}", mpWebState.Id);
                    }

                    if( mfr == null)
                    {
                        attempts++;
                        MyLog.Info("Cannot Load Meeting Id={0} Retry={1}", mpWebState.Id, attempts);
                        if( attempts == 10)
                        {
                            throw new Exception( "Request Failed");
                        }
                        await Task.Delay( 100);
                        continue;
                    }

                    return mfr;
                }
            }
            else if( mpReply is ResponseAcknowledge mpAck)
            {
                MyLog.Warn("MyPhone unexpected reply {0}", mpReply);
                throw new CustomMessages.ApiMyPhoneException( mpAck.Message);
            }

            return null;
        }
    }
}
