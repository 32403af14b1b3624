/*
 * Builds the JSON replies sent back to remote servers and processes their replies to the start
 * handshake. CreateAck and CreateResponse copy the request's notification and id so the sender can
 * match the answer; they differ in action and in whether a details object is attached. The three
 * start-reply handlers accept only a start/reply message with details, refresh the server's cached
 * timestamp and version, and do their follow-up work; any other shape throws. IsKeepAlive
 * recognises keepalive messages by notification alone.
 */
using DataLayer;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Threading.Tasks;

namespace McuRouter
{
    public class RemoteServiceReply
    {
        static readonly Logger MyLog = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// An empty error string means success; a request without an integer id makes the cast
        /// throw.
        /// </summary>
        public static JObject CreateAck(JObject request, string error = "")
        {
            return new JObject() {
                    { "notification", (string)request["notification"] },
                    { "action", "ack" },
                    { "id", (int)request["id"] },
                    { "error", error }
                };
        }

        public static JObject CreateResponse(JObject request, string error = "", JObject details = null)
        {
            return new JObject() {
                    { "notification", (string)request["notification"] },
                    { "action", "reply" },
                    { "id", (int)request["id"] },
                    { "error", error },
                    { "details", details }
                };
        }
        public static async Task CreateConverterStartReplyAsync(JObject jo, Converter converter)
        {
            if (jo.Property("notification") != null
                && (string)jo["notification"] == "start"
                && jo.Property("action") != null
                && (string)jo["action"] == "reply"
                && jo.Property("details") != null)
            {
                var md = await SM.Converters.Get(converter.Host);
                if (md == null)
                {
                    MyLog.Warn("ConverterData not found on StartReply");
                    // A converter with no cached entry is created with a null array before its
                    // version is set.
                    md = new ConverterData(converter, null);
                }
                md.Ts = DateTime.UtcNow;
                md.Converter.SetVersion((string)jo["details"]["version"]);
                await SM.Converters.Update(converter.Host, md);

                // Inform the database about active conversions: set them to waiting
                var jArray = (JArray)jo["details"]["activesessions"];
                // Sessions that the converter reports as active are passed with its host to
                // ConverterScheduleResetUnfinished; an empty list skips the database entirely.
                if (jArray.Count > 0)
                {
                    var dataLayer = DataLayerFactory.Create(SM.TokenSource.Token);
                    await dataLayer.ConverterScheduleResetUnfinished(converter.Host, jArray);
                }
            }
            else
            {
                throw new Exception("Invalid reply to start message");
            }
        }

        public static async Task CreateStorageStartReplyAsync(JObject jo, Storage storage)
        {
            if (jo.Property("notification") != null
                && (string)jo["notification"] == "start"
                && jo.Property("action") != null
                && (string)jo["action"] == "reply"
                && jo.Property("details") != null)
            {
                var md = await SM.Storages.Get(storage.Host);
                if (md == null)
                {
                    MyLog.Warn("StorageData not found on StartReply");
                    md = new StorageData(storage);
                }
                // The storage handshake only refreshes the timestamp and version; it has no reset
                // flag and no close step.
                md.Ts = DateTime.UtcNow;
                md.Storage.SetVersion((string)jo["details"]["version"]);
                await SM.Storages.Update(storage.Host, md);
            }
            else
            {
                throw new Exception("Invalid reply to start message");
            }
        }

        public static async Task CreateStartReply(JObject jo, Mcu mcu)
        {
            if (jo.Property("notification")!=null
                && (string)jo["notification"]=="start"
                && jo.Property("action")!=null
                && (string)jo["action"]=="reply"
                && jo.Property("details")!=null) 
            {
                var md = await SM.Mcus.Get(mcu.Host);
                if (md == null)
                {
                    MyLog.Warn("McuData not found on StartReply");
                    md = new McuData(mcu);
                }
                md.Ts = DateTime.UtcNow;
                // A completed handshake resets Attempts to 0.
                md.Attempts = 0;
                md.Mcu.SetVersion((string)jo["details"]["version"]);
                // When Reset is set, a CloseAll is sent before the flag is cleared and saved, so a
                // later handshake with the same cached entry does not send it again.
                if (md.Reset)
                {
                    MyLog.Info("First connection after service restart, sending CloseAll to {0}", mcu.Host);
                    // we don't wait for the response, and we start the websocket communication...
                    await mcu.TrySendAsync(await RemoteServiceRequest.CreateCloseAll(mcu));
                }
                md.Reset = false;
                await SM.Mcus.Update(mcu.Host, md);
            }
            else
            {
                throw new Exception("Invalid reply to start message");
            }
        }

        /// <summary>
        /// Only notification is checked, so any message with notification keepalive counts,
        /// whatever its action or id.
        /// </summary>
        internal static bool IsKeepAlive(JObject jo)
        {
            return jo.Property("notification") != null
                && (string)jo["notification"] == "keepalive";
        }
    }
}
