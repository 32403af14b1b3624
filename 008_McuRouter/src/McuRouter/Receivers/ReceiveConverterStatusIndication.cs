/*
 * Applies a converter's periodic status to its cached entry. When the converter reports fewer
 * sessions than instances, it hands the converter the first recording in its queue. The entry is
 * updated and the status acked before the queue is read. One status message therefore assigns at
 * most one recording, and further queued rows wait for a later status.
 */
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using NLog;

namespace McuRouter.Receivers;

public class ReceiveConverterStatusIndication
{
    private static readonly NLog.Logger MyLog = NLog.LogManager.GetCurrentClassLogger();

    public static async Task CreateAsync(JObject jo, Converter converter)
    {
        try
        {
            JObject status = jo["status"] as JObject;

            ConverterData? cd = await SM.Converters.Get(converter.Host);
            // A converter absent from the cache gets a new entry here, which the Update below then
            // stores.
            if (cd == null)
            {
                MyLog.Warn("Converter not found: " + converter.Host + " creating new converterdata");
                cd = new ConverterData(converter, null);
            }

            cd.Ts = DateTime.UtcNow;
            // Cpu and Descr are reset when the status omits them, while Memory and FreeDiskSpace
            // keep their earlier values.
            cd.Cpu = 0;
            if (status.Property("cpu") != null)
            {
                cd.Cpu = (int)status["cpu"];
            }
            if (status.Property("memory") != null)
            {
                cd.Memory = (int)status["memory"];
            }

            if (status.Property("freediskspace") != null)
            {
                cd.FreeDiskSpace = (long)status["freediskspace"];
            }

            cd.Descr = "";
            if (status.Property("descr") != null)
            {
                cd.Descr = (string)status["descr"];
            }

            // instances and sessions have no fallback: a missing one throws, and the error ack is
            // sent.
            cd.Instances = (int)status["instances"];
            cd.Sessions = (JObject)status["sessions"];

            MyLog.Debug("Active Sessions: " + cd.Sessions.Count.ToString() + " of " + cd.Instances.ToString());

            await SM.Converters.Update(converter.Host, cd);
            await converter.TrySendAsync(RemoteServiceReply.CreateAck(jo, ""));

            // Check if converter any instances are free to assign a session queued
            if (cd.Sessions.Count < cd.Instances)
            {
                // Example: 3 instances with 2 sessions leaves one free slot, so this runs. With 3
                // and 3 it is skipped until a later status shows a session gone.
                DataLayer.IDataLayer DB = DataLayer.DataLayerFactory.Create(SM.TokenSource.Token);

                JArray rows = await DB.ConverterScheduleGetQueue(converter.Host, Config.ConverterMaxTries);
                MyLog.Debug("There are " + rows.Count.ToString() + " sessions queued for this converter");
                if (rows.Count > 0)
                {
                    // Only the first row returned for this host is used, and its profile name is
                    // mapped to the value the converter receives.
                    var profile = ConverterTools.GetProfile((string)rows[0]["profile"]);

                    // input points at the media server's download endpoint on McuManagerPort and
                    // output at the upload path, both keyed by meeting and session id. ignorerec
                    // is true only when the row holds 1.
                    JObject jr = new JObject
                    {
                        { "cid", (int)rows[0]["id"] },
                        { "sessionid", (string)rows[0]["sessionid"] },
                        { "meetingid", (string)rows[0]["meetingid"] },
                        { "meetingkey", (string)rows[0]["meetingkey"] },
                        { "pbxfqdn", (string)rows[0]["pbxfqdn"] },
                        { "input", "https://" + (string)rows[0]["mcuhost"] + ":" + Config.McuManagerPort + "/download?meetingid=" + (string)rows[0]["meetingid"] + "&sessionid=" + (string)rows[0]["sessionid"] },
                        { "output", "/cgi-bin/UploadCgi.exe?meetingid=" + (string)rows[0]["meetingid"] + "&sessionid=" + (string)rows[0]["sessionid"] + "&filetype=mp4" },
                        { "profile", ConverterTools.GetProfileValue(profile) },
                        { "ignorerec", (int)rows[0]["ignorerec"] == 1 }
                    };

                    // The schedule row is marked for this host before the conversion request is
                    // sent.
                    await DB.ConverterScheduleAssignToConverter(converter.Host, (string)rows[0]["sessionid"]);

                    MyLog.Info("Recording " + rows[0]["meetingid"] + "/" + rows[0]["sessionid"] + " assigned to converter " + converter.Host);

                    await converter.TrySendAsync(await RemoteServiceRequest.CreateConversionRequestAsync(jr));
                }
            }
        }
        catch (OperationCanceledException)
        { // ignore
        }
        catch (Exception ex)
        {
            MyLog.Error(ex.Message);
            await converter.TrySendAsync(RemoteServiceReply.CreateAck(jo, ex.Message));
        }
    }
}
