/*
 * Writes per-participant usage rows through the data layer and turns them into a report for the
 * phone system. JoinAsync opens a row for each join and QuitAsync fills in that row's duration.
 * QuitMeetingAsync stamps session-wide totals on all rows and closes any rows still open.
 * CreateMeetingStatsAsync reads the rows back, renders the report with RenderMeetingReport and
 * sends it. Each async method logs its own exceptions and reports success as a bool rather than
 * throwing.
 */
using Newtonsoft.Json.Linq;
using NLog;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WmClasses;

namespace McuRouter
{
    public class MeetingUsage : IDisposable
    {
        private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();
        
        private DataLayer.IDataLayer DB;

        public MeetingUsage()
        {
            // Created with the token of the shared SM token source, the same token
            // StorageDeleteFiles passes to its background task.
            DB = DataLayer.DataLayerFactory.Create(SM.TokenSource.Token);
        }

        public async Task<bool> JoinAsync(MeetingData MD, DateTime ts, string meetingKey, string email, string clientName,
                                bool organizer, string userAgent, string ipAddress)
        {
            try
            {
                // The participant count is read from the session's connected list at the moment of
                // the call and is stored with the join row.
                await DB.MeetingUsageJoin(meetingKey, email, clientName, organizer, ts, await MD.ConnectedParticipants.Count(), MD.SessionId, MD.McuFqdn, userAgent, ipAddress);
                return true;
            }
            catch (Exception ex)
            {
                MyLog.Error(ex);
            }
            return false;
        }

        public static void StorageDeleteFiles(string portalFqdn, string meetingId, string sessionId)
        {
            // Started on the thread pool and not awaited, so the caller returns at once and any
            // failure only reaches the log; a cancelled SM token can stop the work from starting
            // at all.
            _ = Task.Run(() =>
            {
                try
                {
                    CMUtils.GenerateUploadBaseUrl(portalFqdn, Config.PortalSaltString, meetingId, Config.MeetingIdSaltString, sessionId, Config.SessionIdSaltString);
                }
                catch (Exception ex)
                {
                    MyLog.Error("StorageDeleteFiles: " + ex.Message);
                }
            }, SM.TokenSource.Token);
        }

        public async Task<bool> QuitAsync(MeetingData MD, string meetingKey, DateTime ts)
        {
            try
            {
                // Fetches the join row for this key and session; an empty object means no join was
                // recorded.
                JObject meetusg1 = await DB.MeetingUsageGetRow(meetingKey,  MD.SessionId);
                if (meetusg1.Count > 0)
                {
                    // The duration is the quit time minus the stored join time: a join at 10:00:00
                    // and a quit at 10:05:30 give 330 seconds, and Convert.ToInt32 rounds any
                    // fraction to the nearest whole second.
                    double d = ts.Subtract(CMUtils.MySqlToDateTime((string)meetusg1["ts"])).TotalSeconds;
                    await DB.MeetingUsageUpdateDuration(meetingKey, Convert.ToInt32(d));
                    return true;
                }
                else
                {
                    MyLog.Warn("MeetingUsage.Quit: QUIT without JOIN, MeetingKey=" + meetingKey + " SessionId=" + MD.SessionId);
                    // A quit without a join is logged but still returns true, so callers do not
                    // treat it as a failure.
                    return true;
                }
            }
            catch (Exception ex)
            {
                MyLog.Error(ex);
            }
            return false;
        }
        public async Task<bool> QuitMeetingAsync(string sessionid, DateTime ts, string mcuFqdn, bool recorded, int kbtx, int kbrx)
        {
            try
            {
                // The session-wide MCU, recording flag and transfer counters are written to every
                // row of the session before the open rows are counted.
                await DB.MeetingUsageUpdateAllRowsBySessionId(sessionid, mcuFqdn, recorded, kbtx, kbrx);

                int count = await DB.MeetingUsageCountUnprocessed(sessionid);
                // Rows still unprocessed at this point belong to participants whose quit never
                // arrived; they are closed at the meeting's end time ts.
                if (count > 0)
                {
                    MyLog.Info("MeetingUsage.QuitMeeting: " + count.ToString() + " non-closed records when quitmeeting received");
                    await SetMeetingUsageRecordsClosed(sessionid, ts);
                    if (await DB.MeetingUsageCountUnprocessed(sessionid) > 0)
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                MyLog.Error(ex);
            }
            return false;
        }

        public async Task SetMeetingUsageRecordsClosed(string sessionId, DateTime Ts)
        {
            try
            {
                // The session is dropped from SM.Meetings only if it is still there; after that,
                // all of its usage rows are marked processed at Ts.
                MeetingData md = await SM.Meetings.Get(sessionId);
                if (md != null)
                {
                    await SM.Meetings.Remove(sessionId);
                }
                MyLog.Info("MeetingUsage.ForceQuitMeeting: force quitmeeting for session " + sessionId + " at " + CMUtils.DateTimeToMySql(Ts));
                await DB.MeetingUsageSetProcessed(sessionId, Ts);
            }
            catch (Exception ex)
            {
                MyLog.Error(ex);
            }
        }

        public async Task<bool> CreateMeetingStatsAsync(MeetingData md, string sessionid, DateTime ts)
        {
            try
            {
                // The usage rows, meeting info and meeting row are all loaded before the
                // empty-list check below, so these reads happen even when the method then returns
                // false.
                List<MeetingUsageData> mudList = await SM.MeetingUsage.GetParticipants(sessionid);
                WebMeetingInfo meetingInfo = new WebMeetingInfo(mudList, md.Meeting);

                MeetingFullRow meetRow = await MeetingRowsTable.GetByMeetingId(md.Meeting.MeetingId);

                // When there are no usage rows, nothing is sent and false is returned.
                if (mudList.Count == 0)
                {
                    MyLog.Info("No participants found, skipping");
                    return false;
                }
                MyPhone.Notifications.RequestPutWebMeetingReports2 req = new MyPhone.Notifications.RequestPutWebMeetingReports2
                {
                    MeetingRowId = meetRow.Id,
                    MeetingId = md.Meeting.MeetingId,
                    MeetingTitle = md.Meeting.MeetingTitle,
                    SessionId = md.SessionId,
                    OrganizerEmail = md.Meeting.Organizer.Email,
                    OrganizerExtension = md.Meeting.Organizer.PbxExtension,
                    OrganizerName = md.Meeting.Organizer.Name,
                    Mcu = meetingInfo.Mcu,
                    BandwidthUp = meetingInfo.BandwidthUp,
                    BandwidthDown = meetingInfo.BandwidthDown,
                    Recorded = meetingInfo.Recorded,
                    MeetingBegin = (MyPhone.Notifications.DateTime)meetingInfo.MeetingBegin,
                    Duration = meetingInfo.Duration,
                    Invites = meetingInfo.Invites,
                    MaxParticipants = meetingInfo.MaxParticipants,
                    Participants = meetingInfo.InvitedParticipants,
                    OpenLinks = meetingInfo.OpenLinks,
                    Report = null
                };
                // A session that was never recorded gets its report now, with an empty recording
                // URL, and its usage rows are deleted. A recorded session is sent with a null
                // Report and keeps its rows.
                if (md.Recorded == false)
                {
                    MyLog.Info("MeetingUsage.CreateMeetingStats: recording conversion skipped: no rec button pressed sessionid={0}", sessionid);
                    req.Report = RenderMeetingReport(meetingInfo, mudList, md.Meeting, "").ToString(Newtonsoft.Json.Formatting.None);
                    await DB.MeetingUsageDeleteBySessionId(sessionid);
                }
                // The request is sent in both cases; the reply is only logged.
                IExtensible res = await Config.MyPhoneConnector.Send(req);
                MyLog.Info(res);
            }
            catch (Exception ex)
            {
                MyLog.Error(ex);
                return false;
            }
            return true;
        }

        public static JObject RenderMeetingReport(WebMeetingInfo meetingInfo, List<MeetingUsageData> mudList, Meeting meeting, string recordingUrl)
        {
            JObject jout = new JObject
            {
                { "organizer_name", meeting.Organizer.Name },
                { "organizer_email", meeting.Organizer.Email },
                { "meeting_start", meetingInfo.MeetingBegin },
                { "meeting_end", meetingInfo.MeetingEnd },
                { "meetingtitle", meeting.MeetingTitle },
                { "duration", meetingInfo.Duration },
                { "recording_url", recordingUrl },
                { "participants", new JArray() },
                { "summary", new JArray() },
                { "details", new JArray() }
            };

            // Quick meetings list no invited participants, so their participants array stays
            // empty.
            if (!meeting.QuickMeeting)
            {
                foreach (var part in meeting.Participants)
                {
                    (jout["participants"] as JArray).Add(new JObject
                    {
                        {"name", part.Value.Name},
                        {"email", part.Value.Email},
                    });
                }
            }
            JObject jsum = new JObject();

            foreach (MeetingUsageData mud in mudList)
            {
                // Rows whose user agent contains either marker are left out of both details and
                // summary. Meeting keys longer than 24 characters are treated as anonymous: their
                // email is blank in details and reads anonymous in the summary.
                if (mud.UserAgent.Contains("wmremotecontrol-") == false && mud.UserAgent.Contains("wmstreamer-") == false)
                {
                    ((JArray)jout["details"]).Add(new JObject
                    {
                        { "join", mud.Ts },
                        { "duration", mud.Duration },
                        { "name", mud.ClientName },
                        { "email", mud.MeetingKey.Length > 24 ? "" : mud.Email },
                        { "organizer", mud.Organizer },
                        { "key", mud.MeetingKey },
                        {"useragent", mud.UserAgent },
                        {"ip", mud.IpAddress },
                        { "anonymous", mud.MeetingKey.Length > 24 ? true : false }
                    });
                    // The summary holds one entry per meeting key, with name and email taken from
                    // that key's first row; later rows only add to joins and duration. For
                    // example, a key with rows of 120 and 300 seconds ends with joins 2 and
                    // duration 420.
                    if (jsum.Property(mud.MeetingKey) == null)
                    {
                        jsum[mud.MeetingKey] = new JObject
                        {
                            { "joins", 1 },
                            { "duration", mud.Duration },
                            { "name", mud.ClientName },
                            { "email", mud.MeetingKey.Length > 24 ? "anonymous" : mud.Email },
                            { "anonymous", mud.MeetingKey.Length > 24 ? true : false }
                        };
                    }
                    else
                    {
                        jsum[mud.MeetingKey]["joins"] = (int)(jsum[mud.MeetingKey]["joins"]) + 1;
                        jsum[mud.MeetingKey]["duration"] = (int)(jsum[mud.MeetingKey]["duration"]) + mud.Duration;
                    }
                }
            }

            // Summary entries come out in the order their keys first appeared, since JObject keeps
            // insertion order.
            foreach (KeyValuePair<string, JToken> summary in jsum)
            {
                ((JArray)jout["summary"]).Add(summary.Value);
            }
            return jout;
        }

        public void Dispose()
        {
            DB = null;
        }
    }
}
