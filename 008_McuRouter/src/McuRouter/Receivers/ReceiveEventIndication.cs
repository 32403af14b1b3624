/*
 * Stores a media server's event details in the event log and acks them. On failure, the error and
 * the whole message are logged and the server receives a "Command failed" ack. Cancellation ends
 * without any reply.
 */
using Newtonsoft.Json.Linq;
using NLog;
using System.Collections.Concurrent;

namespace McuRouter.Receivers;

public class ReceiveEventIndication
{
    private static readonly NLog.Logger MyLog = NLog.LogManager.GetCurrentClassLogger();

    public static async Task Create(JObject jo, Mcu mcu)
    {
        try
        {
            JObject event_parameters = jo["details"] as JObject;
            await EventLog.AddAsync(event_parameters);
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
