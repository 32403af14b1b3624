/*
 * Turns a media server's keepalive reply into a delay in milliseconds and records it against the
 * host. Replies without tick are ignored, and no ack is sent back.
 */
using Newtonsoft.Json.Linq;
using NLog;
using System.Collections.Concurrent;

namespace McuRouter.Receivers;

public class ReceiveKeepaliveAck
{
    private static readonly NLog.Logger MyLog = NLog.LogManager.GetCurrentClassLogger();

    public static async Task Create(JObject jo, Mcu mcu)
    {
        try
        {
            if (jo.Property("tick") != null)
            {
                // tick is read as DateTime ticks (100 ns units) and compared with UtcNow. For
                // example, a tick taken 120 ms earlier gives a delay of 120.
                DateTime dt1970 = new DateTime((long)jo["tick"]);

                int delay = Convert.ToInt32(Math.Round(DateTime.UtcNow.Subtract(dt1970).TotalMilliseconds));

                MyLog.Debug(mcu.Host + " Received KeepaliveAck: delay is " + delay + "ms");

                await SM.Mcus.KeepAliveUpdateAsync(mcu.Host, delay);
            }
        }
        catch (OperationCanceledException)
        { // ignore
        }
        catch (Exception ex)
        {
            MyLog.Error(ex.Message);
            MyLog.Error(jo.ToString(Newtonsoft.Json.Formatting.None));
        }
    }
}
