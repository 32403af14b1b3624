/*
 * Stores events in the database when Config.EventDbLogging is on, copying a fixed set of known
 * keys from the caller's JSON into a new row under column names. Identifying strings go through
 * Security.SanitizeParanoidString, the user id is anonymised with CMUtils.AnonymizeEmail, free
 * text is copied as is, and port and result are converted to int. Any failure is logged and
 * swallowed, so callers never see an exception and the event is simply lost.
 */
using MyPhoneServer;
using Newtonsoft.Json.Linq;

namespace McuRouter
{
    public static class EventLog
    {
        private static readonly NLog.Logger MyLog = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Created once on first use of the class, bound to SM.TokenSource.Token and shared by
        /// every call.
        /// </summary>
        private static DataLayer.IDataLayer DB = DataLayer.DataLayerFactory.Create(SM.TokenSource.Token);

        public static async Task AddAsync(JObject jo)
        {
            try
            {
                if (Config.EventDbLogging)
                {
                    // Every row starts at severity 3, and type is stored as the event name.
                    JObject j = new()
                    {
                        { "dataora", CMUtils.DateTimeToMySql(DateTime.UtcNow) },
                        { "event", Security.SanitizeParanoidString((string)jo["type"]) },
                        { "severity", 3 }  //start as info event
                    };
                    // Input keys are renamed for the row (key becomes meetingkey, ip becomes
                    // ipaddress), and only keys actually present are copied, so absent ones are
                    // left out rather than set to null.
                    if (jo.Property("portal") != null)
                    {
                        j["portal"] = Security.SanitizeParanoidString((string)jo["portal"]);
                    }
                    if (jo.Property("key") != null)
                    {
                        j["meetingkey"] = Security.SanitizeParanoidString((string)jo["key"]);
                    }
                    if (jo.Property("ip") != null)
                    {
                        j["ipaddress"] = Security.SanitizeParanoidString((string)jo["ip"]);
                    }
                    if (jo.Property("sessionid") != null)
                    {
                        j["sessionid"] = Security.SanitizeParanoidString((string)jo["sessionid"]);
                    }
                    if (jo.Property("userid") != null)
                    {
                        // The user id is stored only in anonymised form, never raw.
                        j["userid"] = CMUtils.AnonymizeEmail((string)jo["userid"]);
                    }

                    if (jo.Property("message") != null)
                    {
                        j["message"] = (string)jo["message"];
                    }
                    if (jo.Property("transport") != null)
                    {
                        j["transport"] = (string)jo["transport"];
                    }
                    if (jo.Property("raw") != null)
                    {
                        j["raw"] = (string)jo["raw"];
                    }
                    if (jo.Property("port") != null)
                    {
                        // A value that cannot convert to int throws here, and the catch below then
                        // drops the whole event.
                        j["port"] = (int)jo["port"];
                    }
                    if (jo.Property("result") != null)
                    {
                        j["result"] = (int)jo["result"];
                    }
                    await DB.EventsAdd(j);
                }

            }
            catch (Exception ex)
            {
                // The caller's await completes normally even when nothing was written.
                MyLog.Error(ex.Message);
            }
        }
    }
}
