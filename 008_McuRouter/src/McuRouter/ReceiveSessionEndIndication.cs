/*
 * Closes down a session when a media server reports that it ended, inside a discarded background
 * task. It removes the session's queued events and the session itself, clears its router and
 * diagnostic entries, and closes usage with the reported traffic. It then deletes the session's
 * stored files. A regular meeting is reported as idle and gets statistics, while a diagnostic
 * meeting has its usage deleted. Next it stops the audio conference or the linked phone call and
 * queues a recording conversion if the session was recorded. Finally it acks and, when uploads are
 * enabled, sends the storage server a quit indication for the session's upload directory.
 */
using MyPhone.Notifications;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Threading.Tasks;
using WmClasses;
using DateTime = System.DateTime;

namespace McuRouter;

public class ReceiveSessionEndIndication
{
    private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();

    public static async Task Create(JObject jo, Mcu mcu)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                mcu = await McuManager.GetMcuFromFqdn(mcu.Host);
                // Parsed first, so a malformed timestamp fails before anything is removed.
                DateTime ts = CMUtils.MySqlToDateTime((string)jo["details"]["ts"]);
                string sessionId = Security.SanitizeParanoidString((string)jo["details"]["sessionid"]);
                bool endMeeting = (bool)jo["details"]["endmeeting"];
                // The event queue and the session are removed first, so a repeated end for the
                // same id finds no session and gets the not-found ack.
                await MeetingEventQueue.Remove(sessionId);
                MeetingData? MD = await SM.Meetings.Remove(sessionId);

                if (MD != null)
                {
                    // Looked up by the host stored on the session; a null result only skips the
                    // recording conversion further down.
                    McuData? mcuData = await SM.Mcus.Get(MD.McuFqdn);
                    PhoneCallRow? pc = await PhoneCallTable.GetBySessionId(sessionId);

                    MyLog.Debug("Removing Router Table {0}", MD.Meeting.MeetingId);
                    await SM.Router.RemoveSession(MD.Meeting.MeetingId, sessionId);

                    // Returns the diagnostic meeting if there was one; whether it is null decides
                    // between writing stats and deleting usage below.
                    Meeting? diagMeeting = await SM.DiagnosticMeetings.Remove(MD.Meeting.MeetingId);

                    if (diagMeeting != null)
                    {
                        MyLog.Info("Destroy Diagnostic Meeting mid={0} open={1}", diagMeeting.MeetingId, diagMeeting.OpenLink);
                    }

                    MyLog.Debug(MD.McuFqdn + " RouterData removed from SM meeting " + MD.Meeting.MeetingId);
                    MyLog.Info("Quitmeeting: meetingid=" + MD.Meeting.MeetingId + " sessionid=" + sessionId);

                    MeetingUsage mu = new();
                    // Traffic counts are cast to int from details.traffic.out and
                    // details.traffic.in. A missing traffic object throws here, and because the
                    // session is already removed, the rest of the cleanup is skipped and the
                    // failure ack is sent.
                    await mu.QuitMeetingAsync(sessionId, ts, MD.McuFqdn, MD.Recorded, (int)jo["details"]["traffic"]["out"], (int)jo["details"]["traffic"]["in"]);
                    MeetingUsage.StorageDeleteFiles(Portal.PbxFqdn, MD.Meeting.MeetingId, sessionId);

                    if (diagMeeting == null)
                    {
                        MeetingFullRow? mfs = await MeetingRowsTable.GetByMeetingId(MD.Meeting.MeetingId);

                        if (mfs != null)
                        {
                            // Sends an UPDATE for the meeting's row id with State 0 to the phone
                            // system.
                            MeetingStateNotifications n = new();
                            n.States.Add(new MeetingStateNotification
                            {
                                Action = ActionType.Updated,
                                Id = mfs.Id,
                                State = 0,
                            });
                            MyLog.Info(await Config.MyPhoneConnector.Send(n));
                        }

                        await mu.CreateMeetingStatsAsync(MD, sessionId, ts);
                    }
                    else
                    {
                        await SM.MeetingUsage.DeleteBySessionId(sessionId);
                    }

                    // With endmeeting, the whole audio conference is stopped and a failure is only
                    // logged. Otherwise a WebRTC call linked to this session, if it has an id, is
                    // stopped by that id and its transaction.
                    if (endMeeting)
                    {
                        try
                        {
                            await ConferenceTable.StopAudioConference(MD.Meeting.MeetingId);
                        }
                        catch (Exception ex)
                        {
                            MyLog.Warn(ex.Message);
                        }
                    }
                    else if ((pc is not null) && (pc.WebRTCCall is not null) && pc.WebRTCCall.Id.HasValue)
                    {
                        await PhoneCallTable.StopCall(pc.WebRTCCall.Id.Value, pc.TransactionId);
                    }
                    else
                    {
                        MyLog.Debug("No PhoneCall associated to sessionId={0}", sessionId);
                    }

                    // Relies on the flag and profile set by the recording indication.
                    if (MD.Recorded && mcuData != null)
                    {
                        await ApiHandler.Append(new ApiRequestConversion(MD.Meeting.MeetingId, MD.SessionId, MD.Profile));
                    }

                    // The ack is sent before the storage step, so an exception there sends a
                    // second ack with the failure text.
                    await mcu.TrySendAsync(RemoteServiceReply.CreateAck(jo, ""));

                    if (Config.UploadDocumentsToStorageServer)
                    {
                        Storage i = await SM.StorageManager.GetStorage();

                        if (i != null)
                        {
                            // The upload directory is derived from the portal, meeting and session
                            // ids, each with its configured salt; the meeting id is also passed on
                            // its own.
                            await i.TrySendAsync(await RemoteServiceRequest.CreateQuitMeetingIndication(
                                CMUtils.GenerateUploadDirectory(
                                    portalFqdn: Portal.PbxFqdn,
                                    portalSalt: Config.PortalSaltString,
                                    meetingId: MD.Meeting.MeetingId,
                                    meetingSalt: Config.MeetingIdSaltString,
                                    sessionId: sessionId,
                                    sessionSalt: Config.SessionIdSaltString),
                                    MD.Meeting.MeetingId));
                        }
                    }
                }
                else
                {
                    await mcu.TrySendAsync(RemoteServiceReply.CreateAck(jo, "sessionid not found: " + sessionId));
                }
            }
            catch (OperationCanceledException)
            {
                // Normal shutdown, exit silently
            }
            catch (Exception ex)
            {
                MyLog.Warn(ex.Message);
                MyLog.Info(jo.ToString(Newtonsoft.Json.Formatting.None));

                await mcu.TrySendAsync(RemoteServiceReply.CreateAck(jo, "Command failed"));
            }
        }, SM.TokenSource.Token);
        
        await Task.CompletedTask;
    }
}
