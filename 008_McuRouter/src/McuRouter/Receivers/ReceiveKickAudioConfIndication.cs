/*
 * Drops a participant from a meeting's audio conference when a media server asks. The work runs on
 * a background task bound to the shared token, so Create returns at once and the ack is sent only
 * after the drop. An unknown session is only warned about and is still acked.
 */
using System.Net.NetworkInformation;
using Newtonsoft.Json.Linq;
using NLog;
using System.Collections.Concurrent;
using MyPhone.Notifications;

namespace McuRouter.Receivers;

public class ReceiveKickAudioConfIndication
{
    private static readonly NLog.Logger MyLog = NLog.LogManager.GetCurrentClassLogger();

    public static void Create(JObject jo, Mcu mcu)
    {
        Task.Run(async () =>
        {
            try
            {
                // mcu is replaced by the instance found by its host, and both acks below go to
                // that instance.
                mcu = await McuManager.GetMcuFromFqdn(mcu.Host);
                var SessionId = Security.SanitizeParanoidString((string)jo["details"]["sessionid"], 0);
                var Key = (string)jo["details"]["key"];

                // The member id is the text after the first underscore, up to the dash, minus its
                // first character. For example, "a_p42-x" gives "p42-x", then "p42", then 42. A
                // key of any other shape throws and leads to the failure ack.
                string[] parts = Key.Split("_", StringSplitOptions.None);

                int participantId = Convert.ToInt32(parts[1].Split('-')[0].Substring(1));

                DataLayer.IDataLayer DB = DataLayer.DataLayerFactory.Create(SM.TokenSource.Token);

                MeetingData? MD = await SM.Meetings.Get(SessionId);
                if (MD == null)
                {
                    // Still send 'ack' to the mcu
                    MyLog.Warn("KickAudioConf: SessionId Not Found: {0}", SessionId);
                }
                else
                {
                    // The conference pin comes from the meeting's full row, and the drop request
                    // names that pin and the member id.
                    MeetingFullRow? mfr = await MeetingRowsTable.GetByMeetingId(MD.Meeting.MeetingId);

                    RequestChangeConference pinChange = new RequestChangeConference
                    {
                        method = "drop",
                        pin = mfr.Pin,
                        member = participantId.ToString()
                    };

                    await Config.MyPhoneConnector.Send(pinChange);

                    MyLog.Info("KickAudioConf: participant {0} kicked", participantId);
                }

                // Acknowledge the indication
                await mcu.TrySendAsync(RemoteServiceReply.CreateAck(jo, ""));
            }
            catch (OperationCanceledException)
            { // ignore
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
