/*
 * Answers a media server's login request for one participant and replies through that server with
 * either the meeting data or an error text. The work runs in a discarded background task. That
 * task reloads the server by its host, finds the meeting by the key in the message details and
 * builds the participant from that same key. Before the meeting data is built, the login is
 * refused if the portal's maintenance period has lapsed or the portal-wide participant limit is
 * reached. Every path, including an exception, sends exactly one response; cancellation sends
 * none.
 */
using MyPhone.Notifications;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Threading.Tasks;
using WebMeetingBridge;

namespace McuRouter;

public class ReceiveLoginRequest
{
    private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();

    public static async Task Create(JObject jo, Mcu mcu)
    {
        // The task is discarded and tied to the shared cancellation token, so its failures never
        // reach the caller and a shutdown can cancel it before it starts.
        _ = Task.Run(async () =>
        {
            try
            {
                // From here on, replies, including those from the catch block, go through the
                // server registered for this host rather than the one passed in.
                mcu = await McuManager.GetMcuFromFqdn(mcu.Host);
                string meetingkey = Security.SanitizeParanoidString((string)jo["details"]["meetingkey"]);
                string clientip = Security.SanitizeParanoidString((string)jo["details"]["clientip"]);
                string useragent = (string)jo["details"]["useragent"];
                // Falls back to Guest when the details have no name property or an empty one.
                string participantName = "Guest";

                if (((JObject)jo["details"]).Property("name") != null)
                {
                    if (!string.IsNullOrEmpty((string)jo["details"]["name"]))
                    {
                        participantName = (string)jo["details"]["name"];
                    }
                }

                MyLog.Debug($"{mcu.Host} ExecuteLogin: useragent received: " + useragent);
                Browser browser = new Browser(useragent);
                MyLog.Debug($"{mcu.Host} ExecuteLogin: browser detected: " + browser?.ToString());

                // Only logs a warning; a browser it could not recognise still proceeds to log in.
                if (browser.ToString().IndexOf("unknown", StringComparison.Ordinal) > 0)
                {
                    MyLog.Warn("Unknown User-Agent: " + useragent + " detected as " + browser?.ToString());
                }

                Meeting M = await Meeting.LoadFromKey(null, meetingkey);

                if (M != null)
                {
                    Participant participant = M.GetParticipant(meetingkey, participantName, browser.ToString());

                    MyLog.Info($"Login: meetingid={M.MeetingId} participantkey={participant.Key}");

                    // Checked only after the meeting is found, so an unknown key gets the
                    // not-found reply even on an expired portal.
                    if (CMUtils.CheckPortalExpired(Portal.ExpirationDate))
                    {
                        MyLog.Warn(mcu.Host + " Meeting access attempt on portal " + Portal.PbxFqdn + " expired on " + Portal.ExpirationDate);

                        await mcu.TrySendAsync(RemoteServiceReply.CreateResponse(jo, "Maintenance Expired. Meetings are disabled. Contact administrator.", null));
                        return;
                    }

                    // Counts participants across the whole portal, not just this meeting, and
                    // reaching the limit already rejects: with a limit of 10 and 10 counted, the
                    // login is refused. The error is also reported to the phone system before the
                    // media server gets its reply.
                    if (await SM.Meetings.GetParticipantsPerPortalAsync() >= Portal.MaxParticipants)
                    {
                        RequestWebMeetingError r = new()
                        {
                            ErrorCode = 30013
                        };

                        MyLog.Info(await Config.MyPhoneConnector.Send(r));
                        MyLog.Error($"{Portal.PbxFqdn} Maximum number of WebMeeting participants reached");

                        await mcu.TrySendAsync(RemoteServiceReply.CreateResponse(jo, "Maximum number of WebMeeting participants reached", null));
                        return;
                    }

                    // Quick meetings always get the default profile. Other meetings keep their own
                    // only if it is a key in the configured profiles, so the reply never carries a
                    // profile outside that table.
                    if (M.QuickMeeting)
                    {
                        M.BitrateVideo = Config.BitrateProfilesDefault;
                    }
                    else
                    {
                        if (!Config.BitrateProfiles.ContainsKey(M.BitrateVideo))
                        {
                            M.BitrateVideo = Config.BitrateProfilesDefault;
                        }
                    }

                    var mcuResponse = await M.AsJsonMCU(participant);

                    // An empty error text marks success; the payload is the meeting rendered for
                    // this participant.
                    await mcu.TrySendAsync(RemoteServiceReply.CreateResponse(jo, "", mcuResponse));
                }
                else
                {
                    MyLog.Warn(mcu.Host + " Meeting not found (key=" + meetingkey + ")");

                    await mcu.TrySendAsync(RemoteServiceReply.CreateResponse(jo, "Meeting Not Found (0x0019)", null));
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

                // The exception message itself goes back to the media server as the error text.
                await mcu.TrySendAsync(RemoteServiceReply.CreateResponse(jo, ex.Message, null));
            }
        }, SM.TokenSource.Token);
        
        // Returns as soon as the work is queued, so awaiting this method does not wait for the
        // reply.
        await Task.CompletedTask;
    }
}
