/*
 * Processes an MCU's periodic status report without holding up the caller: the work runs on a
 * background task tied to SM.TokenSource, and Create returns at once. The report updates the
 * cached McuData for the host (counts, network, CPU, memory, disk and clock skew) and is then
 * acknowledged. After that, expired meetings hosted on this MCU are closed with a single close
 * indication. Errors are logged and answered with an ack carrying "Command failed".
 */
using DataLayer;
using MyPhone.Notifications;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Data.SqlTypes;
using System.Threading.Tasks;
using DateTime = System.DateTime;

namespace McuRouter
{
    public class ReceiveStatusIndication
    {
        static readonly Logger MyLog = LogManager.GetCurrentClassLogger();

        public static async Task Create(JObject jo, Mcu mcu)
        {
            // Sometimes it can take more that 5 seconds before this routine completes, we must not block
            // the websocket listener or MCU will disconnect when not receiving reply. Create a task.

            _ = Task.Run(async () => {
            // The first step replaces the mcu parameter with the instance looked up by host, so
            // the ack, the close message and the error ack all go through that instance.
            try
                {
                // In case of OpenTap Pingpong...
                mcu = await McuManager.GetMcuFromFqdn(mcu.Host);
                var jmcu = jo["details"] as JObject;
                var md = await SM.Mcus.Get(mcu.Host);
                if (md == null)
                {
                    MyLog.Warn("Mcu not found: " + mcu.Host + " creating new mcudata");
                    // A host with no cached entry gets a fresh McuData, which the Update call
                    // below stores.
                    md = new McuData(mcu);
                }
                md.MeetingCount = (int)jmcu["meetings"];
                md.NetIn = (int)jmcu["net"]["in"];
                md.NetOut = (int)jmcu["net"]["out"];
                md.AttendeeCount = (int)jmcu["participants"];
                md.Ts = CMUtils.MySqlToDateTime((string)jmcu["ts"]);
                md.UpdateInterval = (int)jmcu["interval"];
                md.Cpu = CMUtils.Clamp((int)jmcu["cpu"], 0, 100);
                // The skew is positive when the MCU clock is ahead of this server: a report
                // stamped 10:00:05 that arrives at 10:00:02 gives a skew of 3 seconds.
                md.ClockSkew = Convert.ToInt32(Math.Round(md.Ts.Subtract(DateTime.UtcNow).TotalSeconds));
                // Free disk space
                if (jmcu.Property("disk")!=null && ((JObject)jmcu["disk"]).Property("available")!=null)
                    md.FreeDiskSpace = (long)jmcu["disk"]["available"];
                // Memory
                md.Memory = 0;
                // Memory is reset on every report, so it stays 0 unless mem_mb is present with a
                // nonzero total; free disk space, by contrast, keeps its last value when
                // disk.available is missing.
                if (jmcu.Property("mem_mb")!=null)
                {
                    var totalMemory = (int)jmcu["mem_mb"]["total"];
                    if (totalMemory != 0)
                    {
                        var usedMemory = (int)jmcu["mem_mb"]["system"];
                        if (usedMemory > totalMemory)
                        {
                            MyLog.Warn("MCU sent used memory {0} bigger than total memory {1}", usedMemory, totalMemory);
                            usedMemory = totalMemory;
                        }
                        // This is an integer percentage of used over total, with used capped at
                        // total so the result is at most 100: 3000 MB used of 8000 MB gives 300000
                        // / 8000 = 37.
                        md.Memory = Convert.ToInt32(usedMemory * 100 / totalMemory);
                    }
                    else
                    {
                        MyLog.Warn("MCU sent empty total memory");
                    }
                }
                // Store mcu statistics locally
                await SM.Mcus.Update(mcu.Host, md);
                // Confirm that we received the indication
                await mcu.TrySendAsync(RemoteServiceReply.CreateAck(jo));
                // If there are meetings with expired time, send the close command
                var lMeetingData = await SM.Meetings.CheckExpiredPortalsAsync();
                // Expired meetings are checked across all MCUs; only those whose McuFqdn matches
                // this MCU's host are added, and nothing is sent when none match.
                if (lMeetingData.Count>0)
                {
                    var details = new JArray();
                    foreach (var meetData in lMeetingData)
                    {
                        // It is easier to check every MCU here, but we could also remove 
                        // expired meetings in the global MeetingData cache list
                        if (meetData.McuFqdn == md.Mcu.Host)
                            details.Add(new JObject()
                            {
                                        { "meetingid", meetData.Meeting.MeetingId },
                                        { "reason", "Maintenance Expired. Meetings are disabled. Contact administrator." },
                            });
                    }
                    if (details.Count > 0)
                    {
                        // Don't wait for the MCU reply, since it will not generate a reply
                        await mcu.TrySendAsync(await RemoteServiceRequest.CreateCloseIndicationAsync(details));
                    }
                }
            }
            catch (OperationCanceledException) 
            {
                // just leave
                return; //exit out of task         
            }
            catch (Exception exc)
            {
                    MyLog.Error(CMUtils.GetExceptionMessages(exc));
                MyLog.Error(jo.ToString(Formatting.None));
                await mcu.TrySendAsync(RemoteServiceReply.CreateAck(jo, "Command failed"));
            }
            }, SM.TokenSource.Token);
            await Task.CompletedTask;
        }
    }
}
