/*
 * Sends a finished PDF conversion back to the media server that asked for it. The converter's
 * message wraps the original request, and that request's details name the meeting and the media
 * server host. The reply is sent only if the meeting still exists and that host is connected;
 * otherwise it is logged and dropped.
 */
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Threading.Tasks;

namespace McuRouter;

public class ReceivePdfConversionFinishedIndication
{
    private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();

    public static async Task CreateAsync(JObject jo, Converter converter)
    {
        try
        {
            JObject request = jo["details"] as JObject;
            JObject details = (JObject)request["details"];

            MyLog.Debug("PdfConversionFinished: " + request.ToString(Newtonsoft.Json.Formatting.None));

            if ((await Meeting.LoadFromMeetingId((string)details["meetingid"]) != null))
            {
                McuData? mcu = await SM.Mcus.Get((string)details["mcuhost"]);

                if (mcu != null)
                {
                    // The response is built from the wrapped original request, not from the
                    // converter's message, with the inner details as its payload.
                    await mcu.Mcu.TrySendAsync(RemoteServiceReply.CreateResponse(request, "", details));
                }
                else
                {
                    MyLog.Info("Could not send PDF notification because MCU {0} not connected", (string)details["mcuhost"]);
                }
            }
            else
            {
                MyLog.Info("Could not send PDF notification because meeting {0} not found", (string)details["meetingid"]);
            }
        }
        catch (Exception ex)
        {
            // Errors are only logged; neither the converter nor the media server gets a reply.
            MyLog.Error(ex.Message);
        }
    }
}
