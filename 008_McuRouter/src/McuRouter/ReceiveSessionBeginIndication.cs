/*
 * Opens a session when a media server reports that a meeting has started on it. It runs inline and
 * refuses a session id that is already tracked. It loads the meeting by the participant key, marks
 * the meeting's router entry active on its first session, and acks. It then announces to the media
 * server every phone participant already joined or joining the meeting's active audio conference.
 */
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Threading.Tasks;
using WmClasses;

namespace McuRouter;

public class ReceiveSessionBeginIndication
{
    private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();

    public static async Task Create(JObject jo, Mcu mcu)
    {
        try
        {
            string sessionId = (string)jo["details"]["sessionid"];
            string key = Security.SanitizeParanoidString((string)jo["details"]["key"]);
            // Parsed before any lookup, so a malformed timestamp fails the whole begin with the
            // failure ack.
            DateTime ts = CMUtils.MySqlToDateTime((string)jo["details"]["ts"]);

            Meeting? M = null;

            // Only a session id not yet tracked is opened; a repeated begin gets the
            // already-started ack and changes nothing.
            if (await SM.Meetings.Get(sessionId) == null)
            {
                M = await Meeting.LoadFromKey(null, key);

                if (M != null)
                {
                    MyLog.Info("SessionBegin: meetingid=" + M.MeetingId + " sessionid=" + sessionId + " participantkey=" + key);

                    RouterData? RD = await SM.Router.Get(M.MeetingId);

                    if (RD != null)
                    {
                        // Only an inactive entry is switched to active with this session id; an
                        // active one is left as it is. A missing entry is only logged, and the
                        // session still opens.
                        if (!RD.Active)
                        {
                            MyLog.Debug($"{mcu.Host} RouterData first participant join, set active for " + M.MeetingId);

                            await SM.Router.SetActive(M.MeetingId, sessionId);
                        }
                    }
                    else
                    {
                        MyLog.Warn($"{mcu.Host} RouterData not assigned for " + M.MeetingId);
                    }

                    MeetingData MD = new(M, sessionId, ts, mcu.Host);
                    // The ack goes out before the audio participants are announced. If announcing
                    // them throws, a second ack with the failure text is sent for the same
                    // message.
                    await mcu.TrySendAsync(RemoteServiceReply.CreateAck(jo, ""));

                    ConferenceStateEx? C = await ConferenceTable.GetByPin(M.ConferencePin);
                    if (C != null && C.IsActive)
                    {
                        foreach (var p in C.Participants.Items)
                        {
                            // Only JOINING and CONNECTED statuses are announced; participants in
                            // any other status are skipped.
                            if (p.Value.Status == MyPhone.Notifications.ConferenceParticipantStatus.JOINING ||
                                p.Value.Status == MyPhone.Notifications.ConferenceParticipantStatus.CONNECTED)
                            {
                                await mcu.TrySendAsync(await RemoteServiceRequest.CreateJoinAudioConferenceIndication(id: p.Value.Id,
                                                                                                                      number: p.Value.Number,
                                                                                                                      displayName: p.Value.DisplayName,
                                                                                                                      sessionId: sessionId,
                                                                                                                      meetingId: M.MeetingId,
                                                                                                                      openLinkKey: M.OpenLink,
                                                                                                                      muted: p.Value.Muted));
                            }
                        }
                    }
                }
                else
                {
                    MyLog.Info("Meeting not found: key=" + key);
                    await mcu.TrySendAsync(RemoteServiceReply.CreateAck(jo, "Meeting not found"));
                }
            }
            else
            {
                await mcu.TrySendAsync(RemoteServiceReply.CreateAck(jo, "Session Already Started"));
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
    }
}
