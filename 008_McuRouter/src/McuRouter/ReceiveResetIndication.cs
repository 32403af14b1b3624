/*
 * Handles a media server's reset by dropping every running meeting and router entry tied to its
 * host. This happens only for an on-premise server found in the MCU table; cloud or unregistered
 * servers are just acknowledged. Unlike most handlers, it runs inline rather than in a background
 * task.
 */
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Threading.Tasks;

namespace McuRouter;

public class ReceiveResetIndication
{
    private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();

    public static async Task Create(JObject jo, Mcu mcu)
    {
        try
        {
            McuRow i = await SM.McuTable.Get(mcu.Host);

            // A missing table row is treated like a cloud server, so nothing is removed.
            if ((i != null) && !i.Cloud)
            {
                MyLog.Info("Reset OnPremise MCU {0}", mcu.Host);
                await SM.Meetings.RemoveMcuAsync(mcu.Host);
                await SM.Router.RemoveMcuReset(mcu.Host);
            }

            await mcu.TrySendAsync(RemoteServiceReply.CreateAck(jo, ""));
        }
        catch (OperationCanceledException)
        {
            // Normal shutdown, exit silently
        }
        catch (Exception ex)
        {
            MyLog.Error(ex.Message);
            MyLog.Error(jo.ToString(Newtonsoft.Json.Formatting.None));

            await mcu.TrySendAsync(RemoteServiceReply.CreateAck(jo, "Command failed"));
        }
    }
}
