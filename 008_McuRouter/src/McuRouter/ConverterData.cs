/*
 * Holds the last reported state of one conversion server (host, CPU, memory, instances, open
 * sessions, free disk, heartbeat time) and turns it into a JSON object. Online is not stored: each
 * read compares the heartbeat timestamp Ts with Config.WebSocketServiceTimeout, and Available also
 * needs Connected. Both constructors run Initialize first, so an object starts offline until Ts is
 * set.
 */
using MyPhoneServer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace McuRouter
{
    public class ConverterData : IJsonConvertible
    {
        public Converter Converter;
        public string Host;
        public DateTime StartTime;
        public string Version;
        public int Cpu;
        public int Instances;
        public JArray? Status;
        public DateTime Ts;
        public long FreeDiskSpace;
        public bool Connected;
        /// <summary>
        /// Worked out on every read in milliseconds, e.g. with a timeout of 30000 a Ts 25 s old
        /// gives true and one 31 s old gives false; the MinValue default always reads as offline.
        /// </summary>
        public bool Online => DateTime.UtcNow.Subtract(Ts).TotalMilliseconds <= Config.WebSocketServiceTimeout;
        public bool Available => Online && Connected;

        public ConverterData()
        {
            Initialize();
        }

        public ConverterData(Converter converter, JArray? status = null)
        {
            Initialize();
            Converter = converter;
            Host = converter.Host;
            Status = status;
        }

        /// <summary>
        /// Shared by both constructors so the defaults are in place before the converter-specific
        /// fields are copied; Sessions starts as an empty JObject so its Count is 0, and StartTime
        /// records when this object was built, not when the server started.
        /// </summary>
        private void Initialize()
        {
            Converter = null;
            Cpu = 0;
            Memory = 0;
            Instances = 0;
            Ts = DateTime.MinValue;
            StartTime = DateTime.UtcNow;
            FreeDiskSpace = 0;
            Connected = false;
            Sessions = [];
            Descr = "";
        }

        public JObject? Sessions { get; set; }

        public int Memory { get; set; }

        public string? Descr { get; set; }

        public async Task<JObject> ToJsonConvertibleAsync()
        {
            // Dates go out through CMUtils.DateTimeToMySql, Online and Available are evaluated at
            // the moment of serialisation, and the nested converter JSON is awaited only when
            // Converter is set, otherwise the key holds null.
            return new JObject
            {
                {"fqdn", Host },
                { "converter", Converter ==null ? null : await Converter.ToJsonConvertibleAsync() },
                {"cpu", Cpu},
                {"memory", Memory},
                {"ts", CMUtils.DateTimeToMySql(Ts)},
                {"starttime", CMUtils.DateTimeToMySql(StartTime)},
                {"freediskspace", FreeDiskSpace},
                {"connected", Connected},
                {"online", Online},
                {"available", Available},
                {"instances", Instances},
                {"sessions", Sessions},
                {"descr", Descr}
            };
        }

        public Task FromJsonConvertibleAsync(JObject jo)
        {
            return Task.CompletedTask;
        }
    }
}
