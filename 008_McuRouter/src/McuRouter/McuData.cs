/*
 * Holds the shared runtime record for one media server: its current Mcu instance, load figures,
 * timestamps, the cloud drop counter and scoring values. Online comes from the age of Ts against
 * the service timeout, and Available also needs Connected, so both are computed on every read.
 * ToJsonConvertibleAsync and FromJsonConvertibleAsync turn the record into a JObject and back,
 * rebuilding a new Mcu from the nested object.
 */
using McuRouter;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Threading.Tasks;
using WmClasses;

namespace McuRouter
{
    public class McuData : IJsonConvertible, IDisposable
    {
        private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Replaced in place by Mcu.OnConnecting when the same host reconnects; Dispose sets it to
        /// null.
        /// </summary>
        public Mcu Mcu;
        public string Fqdn;
        public int NetOut;
        public int NetIn;
        public int Cpu;
        public int Memory;
        /// <summary>
        /// Time of the last report. Online depends on it, and Mcu.OnDisconnected copies it into the
        /// instance's LastOnline.
        /// </summary>
        public DateTime Ts;
        public DateTime StartTime;
        public DateTime RestartTime;
        public int AttendeeCount;
        public int MeetingCount;
        public int UpdateInterval;
        public int ClockSkew;
        public bool SysMsgEnabled;
        public int Delay;
        public long FreeDiskSpace;
        
        // debug
        public int Score;
        public int ScoreNetwork;
        public int ScoreCpu;
        /// <summary>
        /// Incremented on each drop of a cloud server in Mcu.OnDisconnected and compared against
        /// the drop limit there.
        /// </summary>
        public int Attempts;  // online connect attempts (cloud)
        public int ScoreParts;

        /// <summary>
        /// True while Ts is no older than WebSocketServiceTimeout in milliseconds; with a 30000
        /// timeout, a Ts 31 s old gives false. A new record has Ts at DateTime.MinValue, so it
        /// reads offline until Ts is set.
        /// </summary>
        public bool Online
        {
            get { return ((DateTime.UtcNow - Ts).TotalMilliseconds <= Config.WebSocketServiceTimeout); }
        }
        public bool Connected; // Machine is connected to web server
        public bool Available
        {
            get { return Online && Connected; }
        }

        public bool Reset; // Request Mcu restart

        public McuData()
        {
            
        }
        /// <summary>
        /// Starts with zero load, Attempts 0 and Reset true. Connected is whether the given Mcu is
        /// connected at this moment; a null Mcu gives false and leaves Fqdn null.
        /// </summary>
        public McuData(Mcu mcu)
        {
            Mcu = mcu;

            if (mcu != null)
            {
                Fqdn = Mcu.Host;
            }
            NetOut = 0;
            NetIn = 0;
            Cpu = 0;
            Memory = 0;
            RestartTime = new DateTime();
            Ts = new DateTime();
            StartTime = DateTime.UtcNow;
            AttendeeCount = 0;
            MeetingCount = 0;
            UpdateInterval = 0;
            ClockSkew = 0;
            SysMsgEnabled = false;
            Delay = 0;
            FreeDiskSpace = 0;
            Connected = Mcu?.Status == RemoteServiceStatus.Connected;
            Score = 0;
            ScoreNetwork = 0;
            ScoreParts = 0;
            ScoreCpu = 0;
            Attempts = 0;
            Reset = true;
        }
        /// <summary>
        /// Needs Mcu to be set, since its JSON is nested under mcu. Timestamps are written in the
        /// MySql form that FromJsonConvertibleAsync parses back, and online and available are
        /// snapshots of the derived properties.
        /// </summary>
        public async Task<JObject> ToJsonConvertibleAsync()
        {
            JObject jo = new JObject
            {
                {"fqdn", Fqdn},
                {"mcu", await Mcu.ToJsonConvertibleAsync()},
                {"netout", NetOut },  // bytes/s
                {"netin", NetIn }, // bytes/s
                {"cpu", Cpu }, // %
                {"memory", Memory }, // %
                {"ts", CMUtils.DateTimeToMySql(Ts) },
                {"starttime", CMUtils.DateTimeToMySql(StartTime) },
                {"restarttime", CMUtils.DateTimeToMySql(RestartTime)},
                {"attendeecount", AttendeeCount },
                {"meetingcount", MeetingCount},
                {"updateinterval", UpdateInterval }, //ms, NetworkStat update interval
                {"clockskew", ClockSkew }, //ms, system clock difference (MCU clock - CM clock)
                {"sysmsg_enabled", SysMsgEnabled },
                {"delay", Delay },  // ms
                {"freediskspace", FreeDiskSpace },
                {"connected", Connected },
                {"online", Online },
                {"available", Available },

                // debug
                {"score", Score },
                {"scorenetwork", ScoreNetwork },
                {"scoreparts", ScoreParts },
                {"scorecpu", ScoreCpu },
                {"attempts", Attempts },
                {"reset", Reset },
            };
            return jo;
        }
        /// <summary>
        /// Each key read here must be present with a value of the cast type, or the cast throws;
        /// Mcu is always a new instance built from the nested mcu object.
        /// </summary>
        public async Task FromJsonConvertibleAsync(JObject jo)
        {
            Mcu = new Mcu();
            await Mcu.FromJsonConvertibleAsync((JObject)jo["mcu"]);
            Fqdn = (string)jo["fqdn"];
            NetOut = (int)jo["netout"];
            NetIn = (int)jo["netin"];
            Cpu = (int)jo["cpu"];
            Memory = (int)jo["memory"];
            Ts = CMUtils.MySqlToDateTime((string)jo["ts"]);
            StartTime = CMUtils.MySqlToDateTime((string)jo["starttime"]);
            RestartTime = CMUtils.MySqlToDateTime((string)jo["restarttime"]);
            AttendeeCount = (int)jo["attendeecount"];
            MeetingCount = (int)jo["meetingcount"];
            UpdateInterval = (int)jo["updateinterval"];
            ClockSkew = (int)jo["clockskew"];
            SysMsgEnabled = (bool)jo["sysmsg_enabled"];
            Delay = (int)jo["delay"];
            FreeDiskSpace = (long)jo["freediskspace"];

            // debug
            Score = (int)jo["score"];
            ScoreNetwork = (int)jo["scorenetwork"];
            ScoreCpu = (int)jo["scorecpu"];
            ScoreParts = (int)jo["scoreparts"];
            Attempts = (int)jo["attempts"];
            Reset = (bool)jo["reset"];
        }

        /// <summary>
        /// Only drops the Mcu reference; the instance itself is not closed or disposed.
        /// </summary>
        public void Dispose()
        {
            Mcu = null;
        }
    }
}
