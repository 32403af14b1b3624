/*
 * Handles a participant joining a meeting on a media server, and the session id decides the path.
 * An unknown session is a first join: the key must resolve to a meeting with a router entry, a new
 * MeetingData is built, and for non-diagnostic meetings the meeting state is announced as active.
 * A known session only needs the key to resolve to a meeting. Both paths then add the participant
 * to the session, store the session, record usage and log a join event. The empty ack is sent only
 * when all of these succeed.
 */
using Newtonsoft.Json.Linq;
using NLog;
using System.Collections.Concurrent;

namespace McuRouter.Receivers;

public class ReceiveJoinRequest
{
    private static readonly NLog.Logger MyLog = NLog.LogManager.GetCurrentClassLogger();

    public static async Task Create(JObject jo, Mcu mcu)
    {
        try
        {
            var SessionId = (string)jo["details"]["sessionid"];
            // The key is sanitized before it is used for meeting lookup and as the participant's
            // map key.
            var Key = Security.SanitizeParanoidString((string)jo["details"]["key"], 0);
            var Useragent = "";
            // The join time comes from the message's ts rather than the local clock. It feeds
            // MeetingData and the usage record.
            DateTime Ts = CMUtils.MySqlToDateTime((string)jo["details"]["ts"]);

            if (((JObject)jo["details"]).Property("sanitizedua") != null)
                Useragent = (string)jo["details"]["sanitizedua"];

            // An absent or empty name falls back to Guest.
            string participantName = "Guest";
            if (((JObject)jo["details"]).Property("name") != null &&
                !string.IsNullOrEmpty((string)jo["details"]["name"]))
                participantName = (string)jo["details"]["name"];

            MeetingData MD = await SM.Meetings.Get(SessionId);

            Meeting? M;
            if (MD == null)
            {
                M = await Meeting.LoadFromKey(null, Key);
                if (M != null)
                {
                    MyLog.Info("FirstJoin: meetingid=" + M.MeetingId + " sessionid=" + SessionId + " participantkey=" + Key);

                    // A first join needs a router entry for the meeting. An inactive entry is only
                    // logged and the join continues, while a missing entry rejects the join with
                    // "Session not found".
                    RouterData? tmp = await SM.Router.Get(M.MeetingId);
                    if (tmp != null)
                    {
                        if (tmp.Active == false)
                            MyLog.Error("Received first JOIN but RouterData is not active, meetingId={0} sessionId={1}", M.MeetingId, SessionId);
                    }
                    else
                    {
                        MyLog.Error("Received first JOIN but RouterData is not assigned, meetingId={0} sessionId={1}", M.MeetingId, SessionId);
                        await mcu.TrySendAsync(RemoteServiceReply.CreateAck(jo, "Session not found"));
                        return;
                    }


                    // The new session is bound to the meeting, the join time and this media
                    // server's host.
                    MD = new MeetingData(M, SessionId, Ts, mcu.Host);

                    // Diagnostic meetings skip the active-state notice, and a meeting without a
                    // full row sends none either.
                    if (M.Diagnostic == false)
                    {
                        // Set meeting state to Active
                        MeetingFullRow? mfr = await MeetingRowsTable.GetByMeetingId(M.MeetingId);
                        if (mfr != null)
                        {
                            MyPhone.Notifications.MeetingStateNotifications msn = new MyPhone.Notifications.MeetingStateNotifications();
                            MyPhone.Notifications.MeetingStateNotification msn1 = new MyPhone.Notifications.MeetingStateNotification();
                            msn1.Action = MyPhone.Notifications.ActionType.Inserted;
                            msn1.Id = mfr.Id;
                            msn1.State = (int)MyPhone.Notifications.MeetingStates.ACTIVE;
                            msn.States.Add(msn1);

                            var res = await Config.MyPhoneConnector.Send(msn);
                            MyLog.Info(res);
                        }
                    }
                }
                else
                {
                    MyLog.Info("Meeting not found: key=" + Key);
                    await mcu.TrySendAsync(RemoteServiceReply.CreateAck(jo, "Meeting not found"));
                    return;
                }
            }
            else
            {
                // For a known session the key must still resolve to a meeting, and the participant
                // below is taken from that meeting.
                M = await Meeting.LoadFromKey(null, Key);
                if (M == null)
                {
                    MyLog.Info("Meeting not found: key=" + Key);
                    await mcu.TrySendAsync(RemoteServiceReply.CreateAck(jo, "Meeting not found"));
                    return;
                }
            }

            Participant participant = M.GetParticipant(Key, participantName, Useragent);

            // The participant is stored under the sanitized key before the session itself is
            // saved, so the stored session includes it.
            await MD.ConnectedParticipants.Set(Key, new ConnectedParticipant(participant, CMUtils.MySqlToDateTime((string)jo["details"]["ts"])));
            await SM.Meetings.Set(SessionId, MD);

            MyLog.Info("Join: meetingid=" + MD.Meeting.MeetingId + " sessionid=" + SessionId + " participantkey=" + Key);
            MeetingUsage mu = new MeetingUsage();
            // If usage recording fails, the participant stays in the session, but the server gets
            // a failure ack and no join event is logged.
            if (!await mu.JoinAsync(MD, Ts, Key, participant.Email, participant.Name, participant.IsOrganizer, participant.Useragent, (string)jo["details"]["ip"]))
            {
                await mcu.TrySendAsync(RemoteServiceReply.CreateAck(jo, "Join.MeetingUsage.Add failed"));
                return;
            }

            // The event records result 0 and carries the participant's user agent as its message.
            JObject event_parameters = new JObject();
            event_parameters.Add("type", "join");
            event_parameters.Add("severity", "application");
            event_parameters.Add("portal", Portal.PbxFqdn);
            event_parameters.Add("key", participant.Key);
            event_parameters.Add("userid", participant.Email);
            event_parameters.Add("ip", (string)jo["details"]["ip"]);
            event_parameters.Add("raw", "");
            event_parameters.Add("result", 0);
            event_parameters.Add("message", participant.Useragent);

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
