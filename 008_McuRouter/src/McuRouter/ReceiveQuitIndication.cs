/*
 * Records that one participant left a running session. In a discarded background task it finds the
 * session and removes the participant key from its connected set. It then saves the session back
 * and closes that participant's usage with the message timestamp. Each outcome sends exactly one
 * ack with its own error text: unknown session, unknown key, failed save or failed usage.
 * Cancellation sends nothing.
 */
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Threading.Tasks;

namespace McuRouter;

public class ReceiveQuitIndication
{
    private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();

    public static async Task Create(JObject jo, Mcu mcu)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                mcu = await McuManager.GetMcuFromFqdn(mcu.Host);
                string sessionid = (string)jo["details"]["sessionid"];
                string key = (string)jo["details"]["key"];

                MeetingData? MD = await SM.Meetings.Get(sessionid);

                if (MD != null)
                {
                    MyLog.Info("Quit: meetingid=" + MD.Meeting.MeetingId + " sessionid=" + sessionid + " participantkey=" + key);
                    // A second quit for the same key finds it gone and gets the Key not found ack
                    // without touching usage.
                    if (await MD.ConnectedParticipants.ContainsKey(key))
                    {
                        // Removed before saving, so the stored session already lacks the key.
                        await MD.ConnectedParticipants.Remove(key);

                        // Any exception from the save, the timestamp parse or the usage step lands
                        // here and is reported with the same update-failed text; the outer catch
                        // only sees earlier failures.
                        try
                        {
                            await SM.Meetings.Update(sessionid, MD);
                            MeetingUsage MU = new MeetingUsage();
                            // A false result, rather than an exception, gives the usage-failed
                            // ack.
                            if (await MU.QuitAsync(MD, key, CMUtils.MySqlToDateTime((string)jo["details"]["ts"])))
                            {
                                await mcu.TrySendAsync(RemoteServiceReply.CreateAck(jo, ""));
                            }
                            else
                            {
                                await mcu.TrySendAsync(RemoteServiceReply.CreateAck(jo, "Quit.MeetingUsage.Quit failed"));
                            }
                        }
                        catch (Exception)
                        {
                            await mcu.TrySendAsync(RemoteServiceReply.CreateAck(jo, "Quit.SM.Meeting.Update failed"));
                        }
                    }
                    else
                    {
                        MyLog.Warn("Key not found: key=" + key + " sessionid=" + sessionid);
                        await mcu.TrySendAsync(RemoteServiceReply.CreateAck(jo, "Key not found"));
                    }
                }
                else
                {
                    MyLog.Warn("Sessionid not found: key=" + key + " sessionid=" + sessionid);
                    await mcu.TrySendAsync(RemoteServiceReply.CreateAck(jo, "SessionId not found"));
                }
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
        }, SM.TokenSource.Token);
        
        await Task.CompletedTask;
    }
}
