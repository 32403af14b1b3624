/*
 * Passes a participant's mute change from the media server to the phone system's audio conference,
 * inside a discarded background task. It takes the participant number from the key, finds the
 * running meeting by session id and loads that meeting's row for its conference PIN. The media
 * server is acknowledged with an empty error text even when the session is unknown; only an
 * exception gives the failure ack.
 */
using MyPhone.Notifications;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Threading.Tasks;

namespace McuRouter;

public class ReceiveMuteAudioConfIndication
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
                bool muted = (bool)jo["details"]["muted"];
                string key = (string)jo["details"]["key"];
                // Takes the text between the first underscore and the next hyphen and drops its
                // first character. For example, a key "a_p12-b" gives "p12", then 12. A key of any
                // other shape throws and ends in the failure ack.
                int participantId = Convert.ToInt32(key.Split('_')[1].Split('-')[0][1..]);

                DataLayer.DataLayerFactory.Create(SM.TokenSource.Token);
                MeetingData? MD = await SM.Meetings.Get(sessionId);

                if (MD != null)
                {
                    MeetingFullRow mfr = await MeetingRowsTable.GetByMeetingId(MD.Meeting.MeetingId);

                    // The conference is addressed by the meeting's PIN, the member by the number
                    // taken from the key, and the mute flag is sent as "1" or "0".
                    RequestChangeConference r = new()
                    {
                        method = "mute",
                        pin = mfr.Pin,
                        member = participantId.ToString(),
                        mute = muted ? "1" : "0"
                    };

                    await Config.MyPhoneConnector.Send(r);

                    MyLog.Info("MuteAudioConf: participant {0} has now muted={1}", participantId, muted);
                }
                else
                {
                    MyLog.Warn("MuteAudioConf: SessionId Not Found: {0}", sessionId);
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
