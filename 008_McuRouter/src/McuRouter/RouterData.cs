/*
 * Holds one meeting routing record: which MCU, by FQDN, serves a meeting and session, its
 * timestamp, and whether it is active. Through IJsonConvertible it converts to and from a JSON
 * object.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;

namespace McuRouter
{
    public class RouterData : IJsonConvertible
    {

        private static readonly NLog.Logger MyLog = NLog.LogManager.GetCurrentClassLogger();

        public string MeetingId;
        public string SessionId;
        public string McuFqdn;
        /// <summary>
        /// Ts is written with CMUtils.DateTimeToMySql and read back with MySqlToDateTime, so only
        /// what that format keeps survives a round trip.
        /// </summary>
        public DateTime Ts;
        public bool Active;

        // Constructor

        public RouterData()
        {
            MeetingId = "";
            SessionId = "";
            McuFqdn = "";
            Ts = new DateTime();
            Active = false;
        }

        /// <summary>
        /// The parameter order differs from the field order: sessionId comes last.
        /// </summary>
        public RouterData(string meetingId, string mcuFqdn, DateTime ts, bool active, string sessionId = "")
        {
            MeetingId = meetingId;
            McuFqdn = mcuFqdn;
            Ts = ts;
            Active = active;
            SessionId = sessionId;
        }

            #region IJsonConvertible Implementation
        public Task<JObject> ToJsonConvertibleAsync()
        {
            JObject jo = new();
            jo.Add("meetingid", MeetingId);
            jo.Add("sessionid", SessionId);
            jo.Add("mcu", McuFqdn);
            jo.Add("ts", CMUtils.DateTimeToMySql(Ts));
            jo.Add("active", Active);
            return Task.FromResult(jo);
        }

        /// <summary>
        /// Missing string keys give null fields. A missing or null "active" makes the bool cast
        /// throw, and that exception comes from the call itself rather than through the returned
        /// task.
        /// </summary>
        public Task FromJsonConvertibleAsync(JObject jo)
        {
            MeetingId = (string)jo["meetingid"];
            SessionId = (string)jo["sessionid"];
            McuFqdn = (string)jo["mcu"];
            Ts = CMUtils.MySqlToDateTime((string)jo["ts"]);
            Active = (bool)jo["active"];
            return Task.CompletedTask;
        }

        #endregion
    }
}
