/*
 * Describes one recording conversion job: the meeting and session it belongs to, the PBX and MCU
 * it came from, the converter assigned to it, creation, assignment and finish times, counters and
 * result. The two JSON methods map each field to a lower-case key and write dates as MySQL strings
 * through CMUtils. A job made with the parameterless constructor gets a random Id, a UTC creation
 * time and status 0. A job made with the other constructor carries only its identifying fields.
 */
using Newtonsoft.Json.Linq;

namespace McuRouter
{
    public class ConverterScheduleData : IJsonConvertible
    {
        private static readonly NLog.Logger MyLog = NLog.LogManager.GetCurrentClassLogger();

        public int Id;
        public string MeetingId;
        public string SessionId;
        public string MeetingKey;
        public string PbxFqdn;
        public long RifUser;
        public DateTime CreationTimeStamp;
        public DateTime AssignTimeStamp;
        public DateTime FinishTimeStamp;
        public string McuHost;
        public string Converter;
        public int Status;
        public int Attempts;
        public int Reschedule;
        public string LastError;
        public int IgnoreRec;
        public string Profile;
        public int Result;
        public string Log;
        public string UrlSyntax;

        /// <summary>
        /// Random.Shared.Next gives a non-negative int; the assign and finish timestamps stay
        /// DateTime.MinValue until they are set.
        /// </summary>
        public ConverterScheduleData()
        {
            Id = Random.Shared.Next();
            CreationTimeStamp = DateTime.UtcNow;
            Status = 0;
        }

        /// <summary>
        /// Does not chain to the parameterless constructor, so Id is 0, CreationTimeStamp is
        /// DateTime.MinValue and the counters are 0 unless the caller sets them.
        /// </summary>
        public ConverterScheduleData(string meetingId, string sessionId, string meetingKey, string pbxFqdn, string mcuHost, string converter, string profile, string urlSyntax)
        {
            MeetingId = meetingId;
            SessionId = sessionId;
            MeetingKey = meetingKey;
            PbxFqdn = pbxFqdn;
            McuHost = mcuHost;
            Converter = converter;
            Profile = profile;
            UrlSyntax = urlSyntax;
        }

        /// <summary>
        /// The keys here are the ones FromJsonConvertibleAsync reads back. Nothing is awaited, so
        /// the object is wrapped with Task.FromResult.
        /// </summary>
        public Task<JObject> ToJsonConvertibleAsync()
        {
            JObject jo = new()
            {
                { "id", Id },
                { "meetingid", MeetingId },
                { "sessionid", SessionId },
                { "meetingkey", MeetingKey },
                { "pbxfqdn", PbxFqdn },
                { "rif_user", RifUser },
                { "creation_timestamp", CMUtils.DateTimeToMySql(CreationTimeStamp) },
                { "assign_timestamp", CMUtils.DateTimeToMySql(AssignTimeStamp) },
                { "finish_timestamp", CMUtils.DateTimeToMySql(FinishTimeStamp) },
                { "mcuhost", McuHost },
                { "converter", Converter },
                { "status", Status },
                { "attempts", Attempts },
                { "reschedule", Reschedule },
                { "lasterror", LastError },
                { "ignorerec", IgnoreRec },
                { "profile", Profile },
                { "result", Result },
                { "log", Log },
                { "urlsyntax", UrlSyntax }
            };
            return Task.FromResult(jo);
        }

        /// <summary>
        /// Newtonsoft's int and long casts throw when a key is missing or holds JSON null, while
        /// string casts yield null. So id, rif_user, status, attempts, reschedule and result must
        /// be present, and the three dates must be strings CMUtils.MySqlToDateTime can parse.
        /// </summary>
        public Task FromJsonConvertibleAsync(JObject jo)
        {
            Id = (int)jo["id"];
            MeetingId = (string)jo["meetingid"];
            SessionId = (string)jo["sessionid"];
            MeetingKey = (string)jo["meetingkey"];
            PbxFqdn = (string)jo["pbxfqdn"];
            RifUser = (long)jo["rif_user"];
            CreationTimeStamp = CMUtils.MySqlToDateTime((string)jo["creation_timestamp"]);
            AssignTimeStamp = CMUtils.MySqlToDateTime((string)jo["assign_timestamp"]);
            FinishTimeStamp = CMUtils.MySqlToDateTime((string)jo["finish_timestamp"]);
            McuHost = (string)jo["mcuhost"];
            Converter = (string)jo["converter"];
            Status = (int)jo["status"];
            Attempts = (int)jo["attempts"];
            Reschedule = (int)jo["reschedule"];
            LastError = (string)jo["lasterror"];
            IgnoreRec = (int?)jo["ignorerec"] ?? 0;
            Profile = (string)jo["profile"];
            Result = (int)jo["result"];
            Log = (string)jo["log"];
            UrlSyntax = (string)jo["urlsyntax"];
            return Task.CompletedTask;
        }
    }
}
