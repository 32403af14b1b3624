/*
 * Starts a PDF report of a meeting's polls. It checks that the session is running and the meeting
 * still exists, then sends a conversion request to a converter chosen for this media server. The
 * request bundles the original message, stamped with the media server host, with the meeting's
 * data and the portal's name and zone. That host stamp is what
 * ReceivePdfConversionFinishedIndication later reads to route the result back. Nothing goes to the
 * media server on success; any error sends a failure response with the error text.
 */
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Threading.Tasks;

namespace McuRouter;

public class ReceivePollingRequest
{
    private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();

    public static void Create(JObject jo, Mcu mcu)
    {
        _ = Task.Run(async () =>
        {
            mcu = await McuManager.GetMcuFromFqdn(mcu.Host);
            JObject data = new JObject();

            try
            {
                data = jo["details"] as JObject;
                string operation = (string)data["operation"];
                string sessionid = (string)data["sessionid"];
                // Both lookups throw messages meant for the user, and these are passed back in the
                // failure response.
                MeetingData? MD = await SM.Meetings.Get(sessionid) ?? throw new Exception("This meeting is not running.");

                Meeting M = await Meeting.LoadFromMeetingId(MD.Meeting.MeetingId) ?? throw new Exception("This meeting has been deleted.");

                switch (operation)
                {
                    case "report":
                        MyLog.Info("Sending PDF polling report conversion");
                        // Writes the host into the original message so that the finished message
                        // names the media server to answer. This changes jo itself, which the
                        // failure response also reuses.
                        jo["details"]["mcuhost"] = mcu.Host;
                        JObject request = new JObject();
                        request.Add("request", jo);
                        JObject j = new JObject();
                        j.Add("meeting", await M.ToJsonConvertibleAsync());
                        request.Add("meetingdata", j);
                        // The resulting shape is request.request holding the original message, and
                        // request.meetingdata.meeting holding the meeting plus a portal object
                        // with fqdn and zone.
                        request["meetingdata"]["meeting"]["portal"] = new JObject()
                        {
                            { "fqdn", Portal.PbxFqdn },
                            { "zone", Config.WebMeetingZone }
                        };
                        // When no converter is returned, the request fails with a generic message
                        // after the error is logged.
                        Converter? distributedServer = await SM.ConverterManager.GetBestConverterAsync(mcu.Host, true);
                        if (distributedServer != null)
                        {
                            await distributedServer.TrySendAsync(await RemoteServiceRequest.CreatePdfConversionRequestAsync(request));
                        }
                        else
                        {
                            MyLog.Error("No PDF converter available");
                            throw new Exception("Service temporarily not available");
                        }
                        break;
                    default:
                        throw new Exception("Unknown operation: " + operation);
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

                await mcu.TrySendAsync(RemoteServiceReply.CreateResponse(jo, "Request failed: " + ex.Message, data));
            }
        }, SM.TokenSource.Token);
    }
}
