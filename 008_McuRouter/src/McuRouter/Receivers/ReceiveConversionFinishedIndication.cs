/*
 * Handles a converter's report that a recording conversion has ended. It records the outcome in
 * the conversion schedule. For a successful session that has a stats row, it gathers the
 * participants and the meeting and renders a usage report that includes the recording's download
 * address. The converter gets an ack on both paths: empty on success, or carrying the exception
 * message on failure.
 */
using Newtonsoft.Json.Linq;
using NLog;
using System.Collections.Concurrent;

namespace McuRouter.Receivers;

public class ReceiveConversionFinishedIndication
{
    private static readonly NLog.Logger MyLog = NLog.LogManager.GetCurrentClassLogger();

    public static async Task CreateAsync(JObject jo, Converter converter)
    {

        try
        {
            var session = jo["details"] as JObject;

            MyLog.Info("ConversionFinished: " + session.ToString(Newtonsoft.Json.Formatting.None));

            DataLayer.IDataLayer DB = DataLayer.DataLayerFactory.Create(SM.TokenSource.Token);

            MyLog.Info("StandardMode: " + converter.Host + " session=" + (string)session["sessionid"]);

            // A missing result counts as success (0), so the report branch runs for it.
            if (session.Property("result") == null)
            {
                session["result"] = 0;
            }

            // attempts has no default, so a missing value fails the int cast and leads to the
            // error ack.
            await DB.ConverterScheduleFinished((string)session["sessionid"],
                                                (int)session["result"],
                                                (string)session["errormessage"],
                                                (int)session["attempts"]);

            if ((int)session["result"] == 0)
            {
                // A stats row with no properties skips the report entirely.
                JObject row = DB.StatsGetBySession((string)session["sessionid"], "");
                if (row.Count > 0)
                {
                    MeetingUsage mu = new MeetingUsage();
                    List<MeetingUsageData> mudList = await SM.MeetingUsage.GetParticipants((string)session["sessionid"]);

                    Meeting meeting = await Meeting.LoadFromMeetingId((string)session["meetingid"]);

                    WebMeetingInfo wmInfo = new WebMeetingInfo(mudList, meeting);
                    JObject details = JObject.Parse((string)row["rawdata"]);

                    // The host is the storage server when uploads go there and the recording file
                    // server otherwise, with any scheme stripped and https prefixed. The path is
                    // generated from the salted portal, meeting and session values.
                    string urlMp4 = "https://" +
                        (Config.UploadDocumentsToStorageServer ? CMUtils.ForceUrlWithoutHttps(Config.StorageServerUrl) : CMUtils.ForceUrlWithoutHttps(Config.RecordingFileServer)) +
                        "/" +
                        CMUtils.GenerateMp4UploadUrl(Portal.PbxFqdn,
                                                Config.PortalSaltString,
                                                (string)session["meetingid"],
                                                Config.MeetingIdSaltString,
                                                (string)session["sessionid"],
                                                Config.SessionIdSaltString);

                    JObject slot = new JObject();
                    slot.Add("stats", "");
                    // The report is rendered from the participant list, the meeting and the mp4
                    // address, and the stats entry stays empty.
                    slot.Add("report", MeetingUsage.RenderMeetingReport(wmInfo, mudList, meeting, urlMp4));

                    // The meeting is loaded again, this time by the stats row's meetingid. If it
                    // no longer exists, only a warning is logged.
                    Meeting M = await Meeting.LoadFromMeetingId((string)row["meetingid"]);
                    if (M == null)
                    {
                        MyLog.Warn("ConversionFinishedIndication: meeting not found, cannot send report (meeting deleted by user?)");
                    }
                }
            }
            else
            {
                MyLog.Warn("ConverterError send notification");
            }

            await converter.TrySendAsync(RemoteServiceReply.CreateAck(jo, ""));
        }
        catch (Exception ex)
        {
            MyLog.Error(ex.Message);
            await converter.TrySendAsync(RemoteServiceReply.CreateAck(jo, ex.Message));
        }
    }
}
