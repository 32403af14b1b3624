/*
 * Marks a running session as recorded and stores its recording profile, both on the in-memory
 * session and in its usage record in the database. It runs in a discarded background task. It acks
 * with an empty error text whether or not the session was found; only an exception gives the
 * failure ack. The session-end handler later checks this flag and profile to queue a recording
 * conversion.
 */
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Threading.Tasks;

namespace McuRouter;

public class ReceiveRecIndication
{
    private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();

    public static void Create(JObject jo, Mcu mcu)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                mcu = await McuManager.GetMcuFromFqdn(mcu.Host);
                string sessionId = Security.SanitizeParanoidString((string)jo["details"]["sessionid"]);
                string profile = Security.SanitizeParanoidString((string)jo["details"]["profile"]);
                var DB = DataLayer.DataLayerFactory.Create(SM.TokenSource.Token);
                MeetingData? MD = await SM.Meetings.Get(sessionId);

                if (MD != null)
                {
                    MD.Recorded = true;
                    MD.Profile = profile;
                    // The session is saved before the database write, so if that write throws the
                    // session stays marked while the failure ack is sent.
                    await SM.Meetings.Update(sessionId, MD);
                    await DB.MeetingUsageSetRecorded(sessionId, profile);

                    MyLog.Info("ReceiveRecIndication: session {0} is marked as recorded", sessionId);
                }
                else
                {
                    MyLog.Warn("RecIndication: SessionId Not Found: {0}", sessionId);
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
                MyLog.Warn(jo.ToString(Newtonsoft.Json.Formatting.None));

                await mcu.TrySendAsync(RemoteServiceReply.CreateAck(jo, "Command failed"));
            }
        }, SM.TokenSource.Token);
    }
}
