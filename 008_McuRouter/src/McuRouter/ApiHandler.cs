/*
 * Owns the single queue of router commands and reacts to their replies. Start builds the queue
 * with the router reply parser and the default user agent and subscribes OnApiReplyReceived.
 * Append then files each command under a key made of its type and router host. Replies are
 * dispatched by command type. A SetPbxParameters reply is written into PBX configuration,
 * processes finished recordings and may queue a transcript request; that request's reply is
 * forwarded as transcriptions through the phone system connector. TryAppendSetPbxParameters checks
 * that the identity needed for registration is present before queuing it.
 */
using McuRouter;
using MyPhone.Notifications;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using WebMeetingBridge;
using WMClasses;
using DateTime = System.DateTime;
namespace McuRouter;

public static class ApiHandler
{
    /// <summary>
    /// Null until Start runs; Append throws while it is null.
    /// </summary>
    private static ApiQueue? ApiQueue = null;

    static readonly Logger MyLog = LogManager.GetCurrentClassLogger();

    public static void Start()
    {
        // Repeated calls do nothing while a queue exists.
        if (ApiQueue == null)
        {
            ApiQueue = new ApiQueue(new McuRouterReplyParser(), WmController.DefaultUserAgent());
            ApiQueue.OnApiReplyReceived += OnApiReplyReceived;
            ApiQueue.Start();
        }
    }

    public static void Stop()
    {
        // The field is left set, so Start after Stop does nothing. Restart nulls it in between to
        // get a fresh queue.
        if(ApiQueue!=null)
        {
            ApiQueue.Stop();
        }
    }

    public static void Restart()
    {
        Stop();
        ApiQueue = null;
        Start();
    }

    /// <summary>
    /// The key is the command name, "@" and the router host, e.g. "SetPbxParameters@" plus the
    /// host. With clearQueue, Clear is called with the same key before the command is appended.
    /// </summary>
    public static Task Append(ApiCommand apiCommand, bool clearQueue = false)
	{
		if (ApiQueue != null)
		{
			// Router may have changed, need to clear queue
			if (clearQueue)
            {
                ApiQueue.Clear(apiCommand.Command.ToString() + "@" + apiCommand.Url.Host);
            }
			return ApiQueue.Append(apiCommand.Command.ToString() + "@" + apiCommand.Url.Host, apiCommand);
		}
		throw new Exception("Queue Not Started");
	}

	private static async Task OnApiReplyReceived(ApiCommand cmd, ApiReply apiReply)
    {
        switch (cmd.Command)
        {
			case ApiCommandType.SetPbxParameters:
                JSetPbxParametersReply reply = (JSetPbxParametersReply)apiReply.Reply!;
                // A reply from a router that is no longer configured is dropped, so it cannot
                // overwrite settings that came from the current router.
                if (cmd.Url.Host != Config.McuRouterFqdn)
                {
                    MyLog.Warn("Ignoring {0} {1} reply because current router configuration is {2}", cmd.Command, cmd.Url, Config.McuRouterFqdn);
                    return;
                }
                await Config.WritePbxConfigAsync("WMCM_MCU_CHALLENGE", reply.Challenge);
                foreach (var kvp in reply.PbxParameters)
                {
                    await Config.WritePbxConfigAsync(kvp.Key, (string)kvp.Value!);
                }
                // MCU entries are stored as a compact JSON array with empty entries skipped, e.g.
                // ["a","b"]; with no list, [] is stored.
                var l = new JArray();
                if (reply.McuIPs != null)
                {
                    foreach (var mcu in reply.McuIPs)
                    {
                        var s = mcu.ToString();
                        if (!String.IsNullOrEmpty(s))
                        {
                            l.Add(s);
                        }

                    }
                }
                await Config.WritePbxConfigAsync("WEBMEETING_MCU_LIST", l.ToString(Newtonsoft.Json.Formatting.None));

                Portal.MaxParticipantsOverride = reply.MaxParticipants;

                // Errors from setting this value are swallowed so the remaining reply steps still
                // run.
                try
                {
                    Config.OnBoardMcuVersionUrl = reply.OnBoardMcuVersionUrl;
                }
                catch
                {
                }

                try
                {
                    if (reply.OnBoardMcuClientMap != null)
                    {
                        // Router entries are added to the current map or overwrite its keys, and
                        // the result is written back; failures here are only logged.
                        var j = Config.ClientIndexHtmlOnBoard;
                        foreach (var kvp in reply.OnBoardMcuClientMap)
                        {
                            j[kvp.Key] = (string)kvp.Value!;
                        }
                        await Config.WritePbxConfigAsync("WEBMEETING_INDEX_ONBOARD", j.ToString(Newtonsoft.Json.Formatting.None));
                    }
                }
            		catch(Exception e)
                {
                    MyLog.Error(e);
                }

			if (reply.FinishedRecordings != null)
			{
				// Recordings with result 0 are processed and the others are only logged. A missing
				// or non-numeric field throws, and the rethrow ends the handler, skipping later
				// recordings and the transcript check.
				foreach (JObject jRec in reply.FinishedRecordings)
				{
					try
					{
						var result = (int)jRec["result"]!;
						var sessionId = (string)jRec["sessionid"]!;
						var meetingId = (string)jRec["meetingid"]!;
						var recordingUrl = (string)jRec["recordingurl"]!;

						MyLog.Error("Processing FinishedRecording meetingId={0} sessionId={1} recordingUrl={2}", meetingId, sessionId, recordingUrl);
						if (result == 0)
						{
							try
							{
								await ApiUtils.ProcessFinishedRecording(meetingId, sessionId, recordingUrl);
							}
							catch (Exception e)
							{
								MyLog.Error(e.Message);
							}
                        }
                        else
                        {
							MyLog.Error("Recording Conversion Failed with code={0} sessionId={1} meetingId={2}", result, sessionId, meetingId);
                        }
					}
					catch(Exception)
					{
						throw;
					}
                }
			}

			// Queued without clearing, so transcript requests that are already pending stay in the
			// queue.
			if (reply.FinishedTranscriptions > 0)
			{
				await Append(new ApiRequestAiTranscript(), false);
            }
            break;

			case ApiCommandType.RequestAiTranscript:
				try
				{
					JRequestAiTranscriptReply reply2 = (JRequestAiTranscriptReply)apiReply.Reply!;
					if (reply2.Transcripts != null && reply2.Transcripts.Count > 0)
					{
						// All transcripts of one reply go out in a single response, each marked
						// successful with empty summary and sentiment fields. Any failure is only
						// logged as a warning.
						var resp = new ResponseAudioTranscode();

						foreach (var t in reply2.Transcripts!)
                        {
							var id = (string)t["id"]!;
							var text = (string)t["transcript"]!;

							var at = new AudioTranscode
							{
								Success = true,
								Id = id,
								Transcription = text,
								Summary = "",
								SentimentText = "",
								SentimentScore = null
							};
							resp.TranscodingResults!.Add(at);
							MyLog.Info("Received transcript for id={0}", id);
						}

						var response = await Config.MyPhoneConnector.Send(resp);
						MyLog.Info(response);

					}
				}
				catch(Exception e)
                {
					MyLog.Warn("RequestAiTranscript: {0}", e.Message);
				}
                break;

			// Replies to these commands need no action. RequestAiConversion has no case and
			// reaches the default warning.
			case ApiCommandType.RequestConversion:
			case ApiCommandType.MeetingUpdate:
			case ApiCommandType.RouterReset:
				break;

			default:
                MyLog.Warn("Unhandled ApiReply: {0}", cmd.Command);
				break;

        }

    }

    /// <summary>
    /// Logs and returns without queuing if the PBX FQDN, facility id or zone is empty, or if
    /// maintenance has expired; a default ExpirationDate counts as no expiry.
    /// </summary>
    public static async Task TryAppendSetPbxParameters(bool reset)
    {
        if(string.IsNullOrEmpty(Portal.PbxFqdn))
        {
            MyLog.Warn("Empty FQDN");
            return;
        }
        if(string.IsNullOrEmpty(Portal.FacilityId))
        {
            MyLog.Warn("Empty FacilityId");
            return;
        }
        if (string.IsNullOrEmpty(Config.WebMeetingZone))
        {
            MyLog.Warn("Empty WebMeeting Zone");
            return;
        }
        if(Portal.ExpirationDate != default(DateTime) && Portal.ExpirationDate < DateTime.UtcNow)
        {
            MyLog.Warn("Maintenance Expired on {0}", Portal.ExpirationDate);
            return;
        }
        string? onBoardMcus = null;

        // Only a reset in on-board mode 1 lists on-board MCUs: the hosts of non-cloud MCUs joined
        // with commas, e.g. "h1,h2". A failure leaves the value null, so the field is not sent.
        if (reset && Config.McuOnBoardConfiguration == 1)
        {
            try
            {
                var mcus = await SM.Mcus.GetAll();
                onBoardMcus = String.Join(',', mcus.Where(x => !x.Mcu.Cloud).Select(x => x.Mcu.Host).ToList());
            }
            catch (Exception e)
            {
                MyLog.Error(e, "Could not read on-board MCU list");
            }
        }

        // The reset flag is also passed as clearQueue, so a reset first clears queued
        // SetPbxParameters commands for the same router host.
        await ApiHandler.Append(new ApiSetPbxParameters(reset, onBoardMcus), reset);

        MyLog.Debug("SetPbxParameters Appended");
    }
}
