/*
 * Saves or deletes one poll in the set of polls stored for the meeting organizer's phone
 * extension, for a running session. In a discarded background task it finds the meeting by session
 * id and loads the organizer's whole poll object, keyed by poll id. It changes that object in
 * memory and writes the whole object back. Success gets an empty-error ack; any error, including
 * an unknown session or operation, gets "Command failed".
 */
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace McuRouter;

public class ReceivePollingIndication
{
    private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();
    private static readonly SemaphoreSlim PollLock = new SemaphoreSlim(1, 1);

    public static async Task Create(JObject jo, Mcu mcu)
    {
        _ = Task.Run(async () =>
        {
            bool pollLockHeld = false;
            try
            {
                mcu = await McuManager.GetMcuFromFqdn(mcu.Host);

                JObject data = jo["details"] as JObject;

                string operation = (string)data["operation"];

                JObject polling = data["polling"] as JObject;

                string sessionid = (string)data["sessionid"];

                // An unknown session throws, which routes to the failure ack.
                MeetingData MD = await SM.Meetings.Get(sessionid) ?? throw new Exception("SessionId not found");
                DataLayer.DataLayerFactory.Create(SM.TokenSource.Token);
                await PollLock.WaitAsync(SM.TokenSource.Token);
                pollLockHeld = true;
                JObject pollings = await PollingTable.GetByExtensionAsJson(MD.Meeting.Organizer.PbxExtension);

                // A save reads the id from inside the poll object, while a delete reads it from
                // the message details.
                switch (operation)
                {
                    case "save":
                        if (polling.Property("id") != null)
                        {
                            string id = (string)polling["id"];
                            // Inserts or replaces the entry under that id. For example, saving id
                            // "3" twice leaves one entry holding the later poll.
                            pollings[id] = polling;
                            await PollingTable.UpdateByExtension(MD.Meeting.Organizer.PbxExtension, pollings);
                        }
                        else
                        {
                            throw new Exception("Missing id in polling object");
                        }
                        break;
                    case "delete":
                        // A delete without an id writes nothing but still acks success. Removing
                        // an id that is not present still rewrites the unchanged set.
                        if (data.Property("id") != null)
                        {
                            string id = (string)data["id"];
                            pollings.Remove(id);
                            await PollingTable.UpdateByExtension(MD.Meeting.Organizer.PbxExtension, pollings);
                        }
                        break;
                    default:
                        throw new Exception("Unknown operation: " + (data["operation"]?.ToString()));
                }

                PollLock.Release();
                pollLockHeld = false;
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
            finally
            {
                if (pollLockHeld) PollLock.Release();
            }
        }, SM.TokenSource.Token);
        
        await Task.CompletedTask;
    }
}
