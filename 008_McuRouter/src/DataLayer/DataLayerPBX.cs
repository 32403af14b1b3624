/*
 * Serves the IDataLayer calls of the meeting service from stores reached through McuRouter:
 * McuRouter.SM holds converter jobs, usage rows, MCU rows and uploads, McuRouter.MeetingRowsTable
 * supplies meeting definitions, and McuRouter.Config holds the version string and the converter
 * list. A converter job is always addressed by its session id. It is created with the status from
 * its input record and picked up by ConverterScheduleGetQueue while at status 0. It moves to 1
 * when assigned and to 6 when finished, and ConverterScheduleResetUnfinished puts a host's jobs
 * below 6 back to 0. Meeting lookups are flattened into JObject rows with lowercase column names,
 * and Init does nothing, so no call order is required before use.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DataLayer
{
    /// <summary>
    /// Every member answers from the McuRouter stores or returns a fixed value. The class holds no
    /// data of its own apart from the logger and ConverterLock, so any number of instances read and
    /// write the same stores.
    /// </summary>
    public class DataLayerPBX : IDataLayer
    {
        /// <summary>
        /// Static, so all instances write through the one logger named after this class; the
        /// unsupported members below use it at Fatal level.
        /// </summary>
        private static readonly NLog.Logger MyLog = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Serialises the read-modify-write of the converter list in ConvertersUpdateGeolocation,
        /// so two updates cannot both read the same list and have the later write drop the earlier
        /// change. Being an instance field, it only orders calls made through the same DataLayerPBX
        /// object.
        /// </summary>
        private readonly object ConverterLock = new object();

        public DataLayerPBX()
        {
        }

        /// <summary>
        /// Takes no action: the token and config are ignored, and every store is reached through
        /// McuRouter at call time, so methods behave the same whether or not Init has run.
        /// </summary>
        public void Init(CancellationToken token, JObject config)
        {
        }

        public Task<string> VersionGet()
        {
            // ReadPbxConfig is synchronous, so the value is read before the Task is returned; an
            // unset key yields the empty-string default rather than null.
            return Task.FromResult(McuRouter.Config.ReadPbxConfig("WMCM_VERSION", ""));
        }

        public async Task VersionSet(string version)
        {
            // Writes to the same WMCM_VERSION key that VersionGet reads, so the two form a round
            // trip for the stored version text.
            await McuRouter.Config.WritePbxConfigAsync("WMCM_VERSION", version);
        }

        /// <summary>
        /// ignoreErrors has no effect and no statement is run; the returned Task is already
        /// complete, so awaiting callers continue at once.
        /// </summary>
        public Task ExecuteRawSql(string sql, bool ignoreErrors)
        {
            // Not applicable for PBX mode (JSON-based storage)
            return Task.CompletedTask;
        }

        // Admin GUI APIs

        public Task<JObject> AdminGetRowByToken(string token)
        {
            // This pattern is shared by every unsupported member below: the running method's name
            // is found by reflection and logged at Fatal, then the exception is thrown. Because
            // the method is not async, the throw happens during the call itself rather than being
            // stored in a returned Task. A caller that only keeps the Task still sees the
            // exception at the call site.
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        // Client APIs.
        // userId is an extension

        public Task<JArray> ApiGetMeetingListByUserId(long id, DateTime? fromdate, DateTime? todate)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<JArray> ApiGetWebinarList(long id, string timezone, string country, int? maxParticipants, DateTime? toDate)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        // Converter

        public async Task ConverterScheduleAdd(JObject myrec)
        {
            // Copies one job from the caller's JSON record. String fields read null when a key is
            // absent, while casting an absent or null key to int throws, so status, ignorerec,
            // attempts and rif_user must be present. Both timestamps start at DateTime.MinValue,
            // the same value ConverterScheduleResetUnfinished uses for a job that is neither
            // assigned nor finished. Result and LastError are left unset here and filled in by
            // ConverterScheduleFinished.
            McuRouter.ConverterScheduleData val = new McuRouter.ConverterScheduleData
            {
                AssignTimeStamp = DateTime.MinValue,
                FinishTimeStamp = DateTime.MinValue,
                Converter = (string)myrec["converter"],
                Status = (int)myrec["status"],
                IgnoreRec = (int)myrec["ignorerec"],
                Attempts = (int)myrec["attempts"],
                SessionId = (string)myrec["sessionid"],
                MeetingId = (string)myrec["meetingid"],
                McuHost = (string)myrec["mcuhost"],
                RifUser = (int)myrec["rif_user"],
                PbxFqdn = (string)myrec["pbxfqdn"],
                Profile = (string)myrec["profile"],
                MeetingKey = (string)myrec["meetingkey"],
                UrlSyntax = (string)myrec["urlsyntax"]
            };
            // The job is stored under its session id, the key that the assign, finish and reset
            // methods use to find it again.
            await McuRouter.SM.ConverterSchedule.Set(val.SessionId, val);
        }

        /// <summary>
        /// Claims one job for a converter host: marks it assigned with the current UTC time and
        /// saves it back under the same key. Unlike ConverterScheduleFinished, an unknown session
        /// id is an error here and throws instead of being logged.
        /// </summary>
        public async Task ConverterScheduleAssignToConverter(string host, string sessionId)
        {
            McuRouter.ConverterScheduleData schedule = await McuRouter.SM.ConverterSchedule.Get(sessionId);
            if (schedule != null)
            {
                schedule.Converter = host;
                schedule.AssignTimeStamp = DateTime.UtcNow;
                // ConverterScheduleGetQueue only lists status 0, so once set to 1 the job no
                // longer appears in any host's queue until ConverterScheduleResetUnfinished
                // returns it to 0.
                schedule.Status = 1; // ASSIGNED
                await McuRouter.SM.ConverterSchedule.Set(sessionId, schedule);
            }
            else
            {
                throw new Exception("SessionId not found: " + sessionId);
            }
        }

        public async Task ConverterScheduleDeleteByMeetingId(string meetingId)
        {
            await McuRouter.SM.ConverterSchedule.DeleteByMeetingId(meetingId);
        }

        public async Task ConverterScheduleDeleteOlder(string recMaxTime)
        {
            // recMaxTime arrives as text and is turned into a DateTime by CMUtils.MySqlToDateTime
            // before the store compares job times against it.
            DateTime maxTime = McuRouter.CMUtils.MySqlToDateTime(recMaxTime);
            await McuRouter.SM.ConverterSchedule.DeleteOlder(maxTime);
        }

        /// <summary>
        /// Closes a job after conversion: records the finish time, the caller's attempt count, the
        /// result and the error text, and sets status 6. A missing session id is only logged as a
        /// warning, so a report for a job that was already deleted does not throw.
        /// </summary>
        public async Task ConverterScheduleFinished(string sessionId, int result, string error, int attempts)
        {
            McuRouter.ConverterScheduleData schedule = await McuRouter.SM.ConverterSchedule.Get(sessionId);
            if (schedule != null)
            {
                schedule.FinishTimeStamp = DateTime.UtcNow;
                // Attempts is replaced by the caller's count, not incremented, so the caller owns
                // the running total that ConverterScheduleGetQueue compares with
                // converterMaxTries.
                schedule.Attempts = attempts;
                schedule.Result = result;
                schedule.LastError = error;
                // UrlSyntax is overwritten with v2 on completion, whatever value
                // ConverterScheduleAdd stored.
                schedule.UrlSyntax = "v2";
                // 6 is the value ConverterScheduleResetUnfinished treats as done, since only jobs
                // below 6 are reset.
                schedule.Status = (int)McuRouter.ConvSchedStat.Ended; // COMPLETED
                await McuRouter.SM.ConverterSchedule.Set(sessionId, schedule);
            }
            else
            {
                MyLog.Warn("ConverterScheduleFinished: sessionid not found: " + sessionId);
            }
        }

        public Task<JObject> ConverterScheduleGetById(long conversionId)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        /// <summary>
        /// Builds the work list for one converter host. A job qualifies when it is pending (status
        /// 0), is either tied to this host or has an empty Converter, and has Attempts below
        /// converterMaxTries. With converterMaxTries 3, jobs at 0, 1 or 2 attempts are listed and
        /// one at 3 is not. A Converter of null matches neither the host nor the empty string, so
        /// such a job is not listed.
        /// </summary>
        public async Task<JArray> ConverterScheduleGetQueue(string host, int converterMaxTries)
        {
            JArray ja = new JArray();
            // Results come oldest first by CreationTimeStamp, so a host that takes the first entry
            // works through jobs in creation order.
            var items = (await McuRouter.SM.ConverterSchedule.GetAll())
                .Where(x => (x.Converter == host || x.Converter == "") && x.Status == 0 && x.Attempts < converterMaxTries)
                .OrderBy(x => x.CreationTimeStamp);
            foreach (var item in items)
            {
                // Each job is converted to JSON in turn, awaiting each before the next, so the
                // array keeps the sorted order.
                ja.Add(await item.ToJsonConvertibleAsync());
            }
            return ja;
        }

        /// <summary>
        /// Puts back to pending every listed session that belongs to this host and has a status
        /// below 6, clearing both timestamps. Sessions that are not found, are owned by another
        /// host or are already at 6 are skipped without a message. Attempts is kept, so a job that
        /// keeps being reset still drops out of ConverterScheduleGetQueue once the caller-reported
        /// count reaches converterMaxTries.
        /// </summary>
        public async Task ConverterScheduleResetUnfinished(string host, JArray activeSessions)
        {
            // The foreach converts each array element to string, so an element that is an object
            // or array instead of a plain value throws.
            foreach (string sessionId in activeSessions)
            {
                McuRouter.ConverterScheduleData schedule = await McuRouter.SM.ConverterSchedule.Get(sessionId);
                // Status 6 is the only finished value used in this class, so any lower status,
                // pending or assigned, qualifies for the reset.
                if (schedule != null && schedule.Status < (int)McuRouter.ConvSchedStat.Ended && schedule.Converter == host)
                {
                    schedule.Status = 0; // PENDING
                    // MinValue matches what ConverterScheduleAdd starts with, so by its timestamps
                    // a reset job looks the same as a new one.
                    schedule.AssignTimeStamp = DateTime.MinValue;
                    schedule.FinishTimeStamp = DateTime.MinValue;
                    await McuRouter.SM.ConverterSchedule.Set(sessionId, schedule);
                }
            }
        }

        /// <summary>
        /// Synchronous method that rewrites one host's location fields inside the
        /// WMCM_CONVERTER_LIST config array. The whole list is read, the first entry whose host
        /// matches is changed, and the full list is written back; with no match nothing is written.
        /// Any error, including a failed write, is logged and swallowed, so the caller cannot tell
        /// whether the update happened.
        /// </summary>
        public void ConvertersUpdateGeolocation(string converterHost, string country, string countryName, string cityName, double? latitude, double? longitude)
        {
            lock (ConverterLock)
            {
                try
                {
                    // The empty JArray default means an unset key simply finds no match and
                    // nothing is written.
                    JArray converters = McuRouter.Config.ReadPbxConfig("WMCM_CONVERTER_LIST", new JArray());
                    // The foreach casts each element to JObject, so a list entry that is not an
                    // object throws and lands in the catch below, leaving the list unwritten.
                    foreach (JObject converter in converters)
                    {
                        if ((string)converter["host"] == converterHost)
                        {
                            converter["country"] = country;
                            converter["countryname"] = countryName;
                            converter["cityname"] = cityName;
                            // A null latitude or longitude is stored as a JSON null; the property
                            // stays in the entry.
                            converter["latitude"] = latitude;
                            converter["longitude"] = longitude;
                            // Blocking on Wait keeps the write inside the lock, so the next caller
                            // reads the list only after this write has finished. A fault in the
                            // write arrives wrapped in an AggregateException, and that outer
                            // message is what gets logged.
                            McuRouter.Config.WritePbxConfigAsync("WMCM_CONVERTER_LIST", converters).Wait();
                            // break stops after the first match, so if a host appears twice in the
                            // list, the later copies keep their old values.
                            break;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Only e.Message is logged, without the stack trace.
                    MyLog.Error("ConvertersUpdateGeolocation: " + e.Message);
                }
            }
        }

        public Task DocumentsDeleteByMeetingId(string meetingId)
        {
            // Documents (direct file uploads) not supported in PBX mode, only uploaded files
            return Task.CompletedTask;
        }

        // Counters

        public Task EventsAdd(JObject request)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task EventsCleanup(int days)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<JObject> EventsGetConnectionStats(DateTime fromDate, DateTime toDate, string portalFqdn)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<JArray> EventsGetReport(DateTime fromDate, DateTime toDate, string portalFqdn)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<int> EventsJoinCount(DateTime fromDate, DateTime toDate, string portalFqdn)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<int> EventsOpenJoinCount(DateTime fromDate, DateTime toDate, string portalFqdn)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<int> EventsOpenLinkCount(DateTime fromDate, DateTime toDate, string portalFqdn)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<int> EventsParticipantsCount(DateTime fromDate, DateTime toDate, string portalFqdn)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<JArray> EventsUnsupportedBrowserCount(DateTime fromDate, DateTime toDate, string portalFqdn)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        // MCU Registration (Widget)

        public Task McuUpdateAllSysMsg(int msgid)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        /// <summary>
        /// Counterpart for media servers: the row for mcuHost is read from McuTable, its location
        /// fields are replaced, and the row is stored again under the same host. An unknown host is
        /// ignored without a message, errors are logged by message only, and no lock is taken.
        /// </summary>
        public async Task McuUpdateGeolocation(string mcuHost, string country, string countryName, string cityName, double? latitude, double? longitude)
        {
            try
            {
                var mcuRow = await McuRouter.SM.McuTable.Get(mcuHost);
                if (mcuRow != null)
                {
                    mcuRow.Country = country;
                    mcuRow.CountryName = countryName;
                    mcuRow.CityName = cityName;
                    mcuRow.Latitude = latitude;
                    mcuRow.Longitude = longitude;
                    await McuRouter.SM.McuTable.Set(mcuHost, mcuRow);
                }
            }
            catch (Exception e)
            {
                MyLog.Error("McuUpdateGeolocation: " + e.Message);
            }
        }

        public Task McuUpdateSysMsg(string fqdn, int msgid)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        // Portal Meetings

        public Task MeetingsDeleteAllByUser(long userId)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task MeetingsDeleteByMeetingId(string meetingId)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task MeetingsDeleteParticipantsById(List<long> deleteIds)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<JObject> MeetingsGetByFriendlyName(string friendlyName, long portalId)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<JObject> MeetingsGetByKey(string meetingKey)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<JObject> MeetingsGetByOpenlink(string openlink)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        /// <summary>
        /// Resolves a friendly name to its meeting id and returns an object holding only meetingid.
        /// An unknown name and any exception both give an empty JObject, so callers must check for
        /// the meetingid key instead of catching errors.
        /// </summary>
        public async Task<JObject> MeetingsGetMeetingIdFromFriendlyName(string friendlyName, long id)
        {
            try
            {
                var row = await McuRouter.MeetingRowsTable.GetByFriendlyName(friendlyName);
                if (row != null)
                {
                    var meetingInfo = new JObject();
                    meetingInfo.Add("meetingid", row.Meeting.MeetingId);
                    return meetingInfo;
                }
            }
            catch (Exception e)
            {
                // The whole exception is logged here, unlike the geolocation methods, which log
                // only the message.
                MyLog.Error(e);
            }
            return new JObject();
        }

        /// <summary>
        /// Same result shape and error handling as MeetingsGetMeetingIdFromFriendlyName, with the
        /// lookup done by meeting key.
        /// </summary>
        public async Task<JObject> MeetingsGetMeetingIdFromKey(string meetingKey)
        {
            try
            {
                var row = await McuRouter.MeetingRowsTable.GetByMeetingKey(meetingKey);
                if (row != null)
                {
                    var meetingInfo = new JObject();
                    meetingInfo.Add("meetingid", row.Meeting.MeetingId);
                    return meetingInfo;
                }
            }
            catch (Exception e)
            {
                MyLog.Error(e);
            }
            return new JObject();
        }

        /// <summary>
        /// Third variant of the same lookup, by open link; like the other two, it returns an object
        /// holding meetingid or an empty object.
        /// </summary>
        public async Task<JObject> MeetingsGetMeetingIdFromOpenLink(string openLink)
        {
            try
            {
                var row = await McuRouter.MeetingRowsTable.GetByOpenLink(openLink);
                if (row != null)
                {
                    var meetingInfo = new JObject();
                    meetingInfo.Add("meetingid", row.Meeting.MeetingId);
                    return meetingInfo;
                }
            }
            catch (Exception e)
            {
                MyLog.Error(e);
            }
            return new JObject();
        }

        public Task<JArray> MeetingsGetMeetingidsByUser(long userId)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<JArray> MeetingsGetOrganizerRow(string meetingId, long portalId)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        /// <summary>
        /// Rebuilds the flat row list for one meeting from its MeetingFullRow. The organizer row
        /// comes first with organizer 1, then one row per participant with organizer 0, each
        /// repeating the meeting-wide settings, so a meeting with three participants gives four
        /// rows. id, rif_document and disabled are always 0. There is no try/catch here, so errors
        /// from the lookup reach the caller, unlike the three id lookups above.
        /// </summary>
        public async Task<JArray> MeetingsGetRowsByMeetingId(string meetingId)
        {
            var meetingFullRow = await McuRouter.MeetingRowsTable.GetByMeetingId(meetingId);
            JArray rows = new JArray();
            // Build rows from MeetingFullRow
            string meetingToken = McuRouter.CMUtils.GetMd5(meetingFullRow.Meeting.MeetingId + meetingFullRow.Meeting.OpenLink);
            // rif_user comes from the organizer's extension via Convert.ToInt64, so extension 105
            // becomes 105 on every row, participant rows included. The raw extension is also kept
            // in pbx_extension.
            long rifUser = Convert.ToInt64(meetingFullRow.Meeting.Organizer.Extension);
            rows.Add(new JObject {
                { "id", 0 },
                { "rif_user", rifUser },
                { "meetingkey", meetingFullRow.Meeting.Organizer.Key },
                { "meetingid", meetingFullRow.Meeting.MeetingId },
                { "openlink", meetingFullRow.Meeting.OpenLink },
                { "email", meetingFullRow.Meeting.Organizer.Email },
                { "clientname", meetingFullRow.Meeting.Organizer.Name },
                { "organizer", 1 },
                { "meetingstart", meetingFullRow.Meeting.MeetingParams.MeetingStart },
                { "meetingduration", meetingFullRow.Meeting.MeetingParams.MeetingDuration },
                { "meetingtitle", meetingFullRow.Meeting.MeetingParams.MeetingTitle },
                { "meetingprofile", meetingFullRow.Meeting.MeetingProfile },
                { "note", meetingFullRow.Meeting.MeetingParams.Note },
                { "org_properties", meetingFullRow.Meeting.MeetingParams.OrganizerProperties },
                { "needorganizer", meetingFullRow.Meeting.MeetingParams.NeedOrganizer },
                { "forcemoderator", meetingFullRow.Meeting.MeetingParams.ForceModerator },
                { "moderator", meetingFullRow.Meeting.Organizer.Moderator },
                { "part_properties", meetingFullRow.Meeting.MeetingParams.ParticipantsProperties },
                { "hideparticipants", meetingFullRow.Meeting.MeetingParams.HideParticipants },
                { "rif_document", 0 },
                { "canchangemedia", meetingFullRow.Meeting.MeetingParams.CanChangeMedia },
                { "meetingmcu", meetingFullRow.Meeting.MeetingParams.Mcu },
                { "quickmeeting", meetingFullRow.Meeting.MeetingParams.QuickMeeting },
                { "bitrate_video", meetingFullRow.Meeting.MeetingParams.BitrateVideo },
                { "bitrate_data", meetingFullRow.Meeting.MeetingParams.BitrateData },
                { "video_format", meetingFullRow.Meeting.MeetingParams.VideoFormat },
                { "pbx_extension", meetingFullRow.Meeting.Organizer.Extension },
                { "disabled", 0 },
                { "friendlyname", meetingFullRow.Meeting.FriendlyName },
                { "moderateparticipants", meetingFullRow.Meeting.MeetingParams.ModerateParticipants },
                { "clicktocall", meetingFullRow.Meeting.MeetingParams.ClickToCall },
                { "meetingtoken", meetingToken }
            });
            // Participant rows keep their own meetingkey, email, clientname and moderator flag but
            // take rif_user and pbx_extension from the organizer.
            foreach (var p in meetingFullRow.Meeting.Participants)
            {
                rows.Add(new JObject {
                    { "id", 0 },
                    { "rif_user", rifUser },
                    { "meetingkey", p.Key },
                    { "meetingid", meetingFullRow.Meeting.MeetingId },
                    { "openlink", meetingFullRow.Meeting.OpenLink },
                    { "email", p.Email },
                    { "clientname", p.Name },
                    { "organizer", 0 },
                    { "meetingstart", meetingFullRow.Meeting.MeetingParams.MeetingStart },
                    { "meetingduration", meetingFullRow.Meeting.MeetingParams.MeetingDuration },
                    { "meetingtitle", meetingFullRow.Meeting.MeetingParams.MeetingTitle },
                    { "meetingprofile", meetingFullRow.Meeting.MeetingProfile },
                    { "note", meetingFullRow.Meeting.MeetingParams.Note },
                    { "org_properties", meetingFullRow.Meeting.MeetingParams.OrganizerProperties },
                    { "needorganizer", meetingFullRow.Meeting.MeetingParams.NeedOrganizer },
                    { "forcemoderator", meetingFullRow.Meeting.MeetingParams.ForceModerator },
                    { "moderator", p.Moderator },
                    { "part_properties", meetingFullRow.Meeting.MeetingParams.ParticipantsProperties },
                    { "hideparticipants", meetingFullRow.Meeting.MeetingParams.HideParticipants },
                    { "rif_document", 0 },
                    { "canchangemedia", meetingFullRow.Meeting.MeetingParams.CanChangeMedia },
                    { "meetingmcu", meetingFullRow.Meeting.MeetingParams.Mcu },
                    { "quickmeeting", meetingFullRow.Meeting.MeetingParams.QuickMeeting },
                    { "bitrate_video", meetingFullRow.Meeting.MeetingParams.BitrateVideo },
                    { "bitrate_data", meetingFullRow.Meeting.MeetingParams.BitrateData },
                    { "video_format", meetingFullRow.Meeting.MeetingParams.VideoFormat },
                    { "pbx_extension", meetingFullRow.Meeting.Organizer.Extension },
                    { "disabled", 0 },
                    { "friendlyname", meetingFullRow.Meeting.FriendlyName },
                    { "moderateparticipants", meetingFullRow.Meeting.MeetingParams.ModerateParticipants },
                    { "clicktocall", meetingFullRow.Meeting.MeetingParams.ClickToCall },
                    { "meetingtoken", meetingToken }
                });
            }
            return rows;
        }

        public Task MeetingsSaveParameters(JObject row, string key)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task MeetingsUpdateParticipant(JObject row, string v)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        // Meetings usage

        public async Task<int> MeetingUsageCountUnprocessed(string sessionid)
        {
            return await McuRouter.SM.MeetingUsage.CountUnprocessed(sessionid);
        }

        public async Task MeetingUsageDeleteBySessionId(string sessionId)
        {
            await McuRouter.SM.MeetingUsage.DeleteBySessionId(sessionId);
        }

        /// <summary>
        /// Lists only the participants, never the organizer, each with its own key, email, name and
        /// moderator flag; a meeting with no participants gives an empty array.
        /// </summary>
        public async Task<JArray> MeetingUsageGetInvitees(string meetingId)
        {
            var meetingFullRow = await McuRouter.MeetingRowsTable.GetByMeetingId(meetingId);
            JArray rows = new JArray();
            foreach (var p in meetingFullRow.Meeting.Participants)
            {
                rows.Add(new JObject {
                    { "meetingkey", p.Key },
                    { "email", p.Email },
                    { "clientname", p.Name },
                    { "moderator", p.Moderator }
                });
            }
            return rows;
        }

        /// <summary>
        /// Builds one summary object for a meeting from its MeetingFullRow plus McuRouter.Portal.
        /// portalhost and pbxfqdn both carry Portal.PbxFqdn, and meetingscheduled is the meeting's
        /// MeetingStart under another name. rif_user is converted with Convert.ToInt32, so
        /// extension 105 becomes 105.
        /// </summary>
        public async Task<JObject> MeetingUsageGetMeetingInfo(string meetingId)
        {
            var meetingFullRow = await McuRouter.MeetingRowsTable.GetByMeetingId(meetingId);
            var row = new JObject();
            row.Add("meetingid", meetingFullRow.Meeting.MeetingId);
            row.Add("rif_user", Convert.ToInt32(meetingFullRow.Meeting.Organizer.Extension));
            row.Add("portalhost", McuRouter.Portal.PbxFqdn);
            row.Add("organizeremail", meetingFullRow.Meeting.Organizer.Email);
            row.Add("organizername", meetingFullRow.Meeting.Organizer.Name);
            row.Add("meetingkey", meetingFullRow.Meeting.Organizer.Key);
            row.Add("meetingscheduled", meetingFullRow.Meeting.MeetingParams.MeetingStart);
            row.Add("meetingduration", meetingFullRow.Meeting.MeetingParams.MeetingDuration);
            row.Add("meetingtitle", meetingFullRow.Meeting.MeetingParams.MeetingTitle);
            row.Add("note", meetingFullRow.Meeting.MeetingParams.Note);
            row.Add("bitrate_video", meetingFullRow.Meeting.MeetingParams.BitrateVideo);
            row.Add("bitrate_data", meetingFullRow.Meeting.MeetingParams.BitrateData);
            row.Add("needorganizer", meetingFullRow.Meeting.MeetingParams.NeedOrganizer);
            row.Add("forcemoderator", meetingFullRow.Meeting.MeetingParams.ForceModerator);
            row.Add("org_properties", meetingFullRow.Meeting.MeetingParams.OrganizerProperties);
            row.Add("part_properties", meetingFullRow.Meeting.MeetingParams.ParticipantsProperties);
            row.Add("canchangemedia", meetingFullRow.Meeting.MeetingParams.CanChangeMedia);
            row.Add("video_format", meetingFullRow.Meeting.MeetingParams.VideoFormat);
            row.Add("quickmeeting", meetingFullRow.Meeting.MeetingParams.QuickMeeting);
            row.Add("pbxfqdn", McuRouter.Portal.PbxFqdn);
            row.Add("pbxport", McuRouter.Portal.PbxPort);
            return row;
        }

        public Task<JObject> MeetingUsageGetRawData(string sessionId)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns the unprocessed usage row for meetingKey only if it belongs to sessionId,
        /// otherwise an empty JObject. Only the single row that SearchUnprocessedKey returns is
        /// checked, so when that row belongs to another session the result is empty.
        /// </summary>
        public async Task<JObject> MeetingUsageGetRow(string meetingKey, string sessionId)
        {
            var row = await McuRouter.SM.MeetingUsage.SearchUnprocessedKey(meetingKey);
            if (row is not null && row.SessionId == sessionId)
            {
                return await row.ToJsonConvertibleAsync();
            }
            return new JObject();
        }

        public void MeetingUsageInsertStats(JObject stats_row)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public async Task MeetingUsageJoin(string meetingKey, string email, string clientName, bool organizer, DateTime ts, int pcount, string sessionId, string mcuFqdn, string userAgent, string ipAddress)
        {
            // The constructor is positional, so this order must match MeetingUsageData's:
            // sessionId precedes pcount here although this method lists them the other way round.
            // The values between pcount and mcuFqdn, and the final empty string, are fixed for
            // every join.
            var val = new McuRouter.MeetingUsageData(meetingKey, email, clientName, organizer, ts, sessionId, pcount, 0, 0, 0, false, false, mcuFqdn, userAgent, ipAddress, "");
            // Each join gets its own store key: meetingKey, a bar and the current UTC tick count,
            // so key K1 joining twice at ticks T1 and T2 yields rows K1|T1 and K1|T2. The key uses
            // the clock at insert time, not ts, and two joins of one key within the same tick
            // produce the same key.
            await McuRouter.SM.MeetingUsage.Set(meetingKey + "|" + DateTime.UtcNow.Ticks.ToString(), val);
        }

        public async Task MeetingUsageSetProcessed(string sessionId, DateTime ts)
        {
            await McuRouter.SM.MeetingUsage.SetProcessed(sessionId, ts);
        }

        public async Task MeetingUsageSetRecorded(string sessionId, string profile)
        {
            await McuRouter.SM.MeetingUsage.SetRecorded(sessionId, profile);
        }

        public async Task MeetingUsageUpdateAllRowsBySessionId(string sessionId, string mcuFqdn, bool recorded, int kbtx, int kbrx)
        {
            // All rows of the session get the same mcuFqdn, recorded flag and traffic counters in
            // one store call.
            await McuRouter.SM.MeetingUsage.UpdateBySessionId(sessionId, mcuFqdn, recorded, kbtx, kbrx);
        }

        /// <summary>
        /// Closes the unprocessed usage row for key: Duration and Processed are set on the row
        /// SearchUnprocessedKey returned, then the whole usage store is saved with SaveToFile
        /// rather than a Set call. A missing key is logged as a warning and nothing is saved.
        /// </summary>
        public async Task MeetingUsageUpdateDuration(string key, int duration)
        {
            var row = await McuRouter.SM.MeetingUsage.SearchUnprocessedKey(key);
            if (row != null)
            {
                row.Duration = duration;
                row.Processed = true;
                McuRouter.SM.MeetingUsage.SaveToFile();
            }
            else
            {
                MyLog.Warn("MeetingUsageUpdateDuration: key not found: " + key);
            }
        }

        // Polling

        public Task<JObject> PollingsGet(long portalId, string organizerExtension)
        {
            // Polling not supported in PBX mode, return empty
            JObject row = new JObject();
            // Callers always get a polling key holding an empty string, never a missing key or
            // null, whatever portalId and organizerExtension are.
            row.Add("polling", "");
            return Task.FromResult(row);
        }

        public Task PollingsUpdate(long portalId, string organizerExtension, JObject pollObj)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        // Portal functions

        public Task<bool> PortalCheckTokenExists(long portalId, string portalToken)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task PortalCreate(JObject portalRow)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task PortalDelete(long portalId)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<JArray> PortalGetAllMeetingRows(long portalId)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<JArray> PortalGetAllUserRows(long portalId)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<JObject> PortalGetDuplicateByFqdn(string fqdn, long id)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<int> PortalsActiveCount(DateTime fromDate)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<int> PortalsCount()
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<int> PortalsCount(DateTime fromDate, DateTime toDate)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<JArray> PortalsGetLicenseStats()
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<JArray> PortalsGetOlder(int days)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<JArray> PortalsGetPbxPortStats()
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<JArray> PortalsGetPbxVersionStats()
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task PortalsIncreaseDnsFail(long portalId)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task PortalsResetDnsFail(long portalId)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task PortalUpdate(string fqdn, JObject portalRow)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task PortalUpdateFqdn(string fqdn, long id)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task PortalUpdatePreferredMcu(long portalId, string mcuHost)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task PortalUpdateToken(long portalId, string portalToken)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        // Requests Notifier
        public Task RequestsDeleteOlder(DateTime reqMaxTime)
        {
            // Returns an already completed Task and removes nothing, whatever reqMaxTime is.
            return Task.CompletedTask;
        }

        public Task<JObject> RequestsGet(string portalFqdn, string objHash)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<JArray> RequestsGetUnprocessed(int notifierMaxRetry)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task RequestsIncreaseAttempts(long id)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task RequestsInsert(JObject jo)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task RequestsMarkAsComplete(long id, string error, int status, string result)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task RequestsUpdateStatus(long id, int status)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        // Statistics

        public Task StatsCleanup(int days)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task StatsDeleteSessions(List<string> sessionList)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<JObject> StatsGet(string meetingId, string sessionId)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<JObject> StatsGetBandwidthStats(DateTime fromDate, DateTime toDate, string portalFqdn)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<JObject> StatsGetBySession(string sessionId)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<JArray> StatsGetDailyParticipants(DateTime fromDate, DateTime toDate, string portalFqdn)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<JArray> StatsGetMcuStats(DateTime fromDate, DateTime toDate, string portalFqdn)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<JArray> StatsGetMeetingReport(string fqdn, DateTime? fromDate, DateTime? toDate, string email, string meetingid, string sessionid)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<JArray> StatsGetRecentRecordedSessions(string meetingId, int days)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<JArray> StatsGetSessionsByMeetingId(string meetingId)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<int> StatsInvitesCount(DateTime fromDate, DateTime toDate, string portalFqdn)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<int> StatsMeetingCount(DateTime fromDate, DateTime toDate, string portalFqdn)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        // SystemMessages

        public Task<JArray> SystemMessagesGetAll()
        {
            // SystemMessages not used in PBX mode
            return Task.FromResult(new JArray());
        }

        /// <summary>
        /// Always an empty JObject for any id, so callers see no message fields rather than an
        /// exception.
        /// </summary>
        public Task<JObject> SystemMessagesGetById(int id)
        {
            // SystemMessages not used in PBX mode
            return Task.FromResult(new JObject());
        }

        // Users functions

        public Task<long> UsersCreate(string extension, long portalId, string email, string name, bool enabled, DateTime creationDate, DateTime usageDate)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<int> UsersDeleteByExtension(long portalId, string ext)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task UsersDeleteById(long userId)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<JArray> UsersGetAllByPortalId(long portalId)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<Dictionary<string, long>> UsersGetDictionaryByPortalId(long portalId)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task UsersSetEnabled(long userId, bool enabled, DateTime usageDate)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task UsersSetEnabled(List<string> enabledExtensions, bool enabled, long portalId)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task UsersUpdate(long id, string email, string name, bool enabled, DateTime usageDate)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        // Not declared

        Task<long> IDataLayer.UsersGetIdByExtension(long portalId, string extension)
        {
            // Explicit interface implementation: reachable only through an IDataLayer reference,
            // not as a public member of DataLayerPBX.
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<JObject> UsersGetRowByExtension(long portalId, string extension)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task MeetingUsageCleanup(int minutes)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        /// <summary>
        /// Synchronous overload beside the Task-returning StatsGetBySession(string). A call with
        /// one argument binds to that one, because C# prefers the overload that needs no default
        /// argument, so this overload is reached only when meetingId is passed.
        /// </summary>
        public JObject StatsGetBySession(string sessionId, string meetingId = "")
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<long> UsersCreate(string extension, long portalId, bool enabled, DateTime creationDate, DateTime usageDate)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task UsersDeleteByIdList(List<long> ids)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        /// <summary>
        /// Also an explicit interface implementation, callable only through an IDataLayer
        /// reference.
        /// </summary>
        Task<JObject> IDataLayer.UsersGetById(long id)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task UsersDeleteByExtensionList(List<string> exts, long portalId)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public async Task<JObject> UploadsGet(string sessionId, string hash)
        {
            // The lookup is by the pair of session id and hash, the same pair UploadsCreate
            // stores; the store's result is returned unchanged.
            return await McuRouter.SM.UploadedFiles.GetBySessionHash(sessionId, hash);
        }

        public Task<long> ActivationGetCount(int? chatServer, int days = 0, string protocol = null)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<bool> ActivationGuidExists(string guid)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task ActivationUpdate(int chatServer, bool gdpr, string version, string wordpressUrl, string guid)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task ActivationCreate(int chatServer, bool gdpr, string version, string wordpressUrl, string guid)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public async Task UploadsCreate(string hash, string filename, string sessionId, string meetingId, long length, string url)
        {
            // The argument order differs from this method's parameters: meetingId comes before
            // sessionId, the upload time is always the current UTC time, and the final argument is
            // always an empty string.
            await McuRouter.SM.UploadedFiles.AddFile(meetingId, sessionId, DateTime.UtcNow, filename, hash, length, url, "");
        }

        public Task PortalUpdateLicense(long portalId, string newKey)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        /// <summary>
        /// This throws, while DocumentsGetEmptyMeetingId below returns an empty array, so the two
        /// document reads behave differently for callers.
        /// </summary>
        public Task<JArray> DocumentsGetAll()
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<JObject> ActivationGetByGuidAsync(string guid)
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        public Task<JArray> DocumentsGetEmptyMeetingId()
        {
            // Documents not used in PBX mode
            return Task.FromResult(new JArray());
        }

        public Task<Dictionary<long, string>> MeetingsGetAllMeetingIds()
        {
            MyLog.Fatal(System.Reflection.MethodBase.GetCurrentMethod().Name);
            throw new NotImplementedException();
        }

        /// <summary>
        /// Calls made through an IDataLayer reference are handed on to the synchronous public
        /// ConvertersUpdateGeolocation above.
        /// </summary>
        Task IDataLayer.ConvertersUpdateGeolocation(string converterHost, string country, string countryName, string cityName, double? latitude, double? longitude)
        {
            ConvertersUpdateGeolocation(converterHost, country, countryName, cityName, latitude, longitude);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reports whether an extension has web meetings: true when a quick meeting exists for it
        /// and that meeting's FriendlyName is not null, so an empty friendly name still counts as
        /// enabled. No quick meeting gives false with a warning, and lookup errors are not caught
        /// here.
        /// </summary>
        public async Task<bool> MeetingIsWebMeetingEnabledAsync(string pbxExtension)
        {
            var row = await McuRouter.MeetingRowsTable.GetQuickMeetingByExtension(pbxExtension);
            if (row != null)
            {
                return row.Meeting.FriendlyName != null;
            }
            // NLog fills {0} with pbxExtension when it writes the message.
            MyLog.Warn("No quickmeeting found for extension {0}", pbxExtension);
            return false;
        }
    }
}
