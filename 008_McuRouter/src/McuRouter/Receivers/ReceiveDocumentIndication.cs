/*
 * Checks a media server's document notice and acks it. It requires a known meeting and an
 * operation of add or delete. An unknown meeting or any other operation throws, and the server
 * then gets a "Command failed" ack instead.
 */
using Newtonsoft.Json.Linq;
using NLog;
using System.Collections.Concurrent;

namespace McuRouter.Receivers;

public class ReceiveDocumentIndication
{
    private static readonly NLog.Logger MyLog = NLog.LogManager.GetCurrentClassLogger();

    public static async Task Create(JObject jo, Mcu mcu)
    {
        try
        {
            var details = jo["details"] as JObject;

            var Operation = (string)details["operation"];
            var MeetingId = (string)details["meetingid"];
            // Appending a dot guarantees Split yields a first element. For example, "abc.pdf"
            // gives "abc", a name without an extension is kept whole, and a missing hashname gives
            // an empty string.
            string filename = ((string)details["hashname"] + ".").Split(".")[0];

            Meeting M = await Meeting.LoadFromMeetingId(MeetingId);
            if (M == null)
                throw new Exception("MeetingId not found");

            switch (Operation)
            {
                case "delete":
                    break;
                case "add":
                    break;
                default:
                    throw new Exception("Unknown operation " + Operation);
            }

            await mcu.TrySendAsync(RemoteServiceReply.CreateAck(jo, ""));
        }
        catch (OperationCanceledException)
        { // ignore
        }
        catch (Exception ex)
        {
            MyLog.Error(ex.Message);
            MyLog.Error(jo.ToString(Newtonsoft.Json.Formatting.None));
            await mcu.TrySendAsync(RemoteServiceReply.CreateAck(jo, "Command failed"));
        }
    }
}
