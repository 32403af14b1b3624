/*
 * Declares the storage operations the services call for meetings, users, portals, activations,
 * events, usage rows, statistics, requests, system messages, uploads and the recording-conversion
 * queue. Rows travel as Newtonsoft JSON objects and result sets as JSON arrays, so callers read
 * columns by name rather than through typed models. Init is the only member that receives the
 * configuration, so an implementation has its settings only after Init has run. Every member
 * except Init, MeetingUsageInsertStats and StatsGetBySession returns a task, and most single-row
 * lookups are declared nullable so an absent row can come back as null.
 */
using Newtonsoft.Json.Linq;

namespace DataLayer
{
    public interface IDataLayer
    {
        #region INIT
        /// <summary>
        /// Synchronous and void, so callers cannot await any setup it starts; the token here is the
        /// only cancellation handle any member of this interface receives.
        /// </summary>
        void Init(CancellationToken token, JObject config);
        #endregion

        #region ADMIN
        Task<JObject?> AdminGetRowByToken(string token);
        #endregion
        #region API
        /// <summary>
        /// Both date bounds are nullable, so callers may pass an open-ended range.
        /// </summary>
        Task<JArray> ApiGetMeetingListByUserId(long id, DateTime? fromdate, DateTime? todate);
        Task<JArray> ApiGetWebinarList(long id, string timezone, string country, int? maxParticipants, DateTime? toDate);
        #endregion

        #region CONVERTER
        Task<string?> VersionGet();
        Task VersionSet(string version);
        /// <summary>
        /// The conversion-schedule members share host and sessionId strings, so one session's entry
        /// is tracked by the same sessionId through assignment, finishing and reset.
        /// </summary>
        Task ConverterScheduleAssignToConverter(string host, string sessionId);
        Task ConvertersUpdateGeolocation(string converterHost, string? country, string? countryName, string? cityName, double? latitude, double? longitude);
        Task ConverterScheduleAdd(JObject myrec);
        Task<JArray> DocumentsGetAll();
        Task ConverterScheduleDeleteByMeetingId(string meetingId);
        /// <summary>
        /// Takes its cut-off as a string, unlike RequestsDeleteOlder which takes a DateTime, so the
        /// caller is responsible for its text format.
        /// </summary>
        Task ConverterScheduleDeleteOlder(string recMaxTime);
        Task ConverterScheduleFinished(string sessionId, int result, string? error, int attempts);
        Task<JObject?> ConverterScheduleGetById(long conversionId);
        Task<JArray> ConverterScheduleGetQueue(string host, int converterMaxTries);
        /// <summary>
        /// Receives the host plus a JSON array of the sessions the caller reports as still active
        /// on it.
        /// </summary>
        Task ConverterScheduleResetUnfinished(string host, JArray activeSessions);
        /// <summary>
        /// Both keys are nullable, so a lookup may be made by session id, by hash, or by both.
        /// </summary>
        Task<JObject?> UploadsGet(string? sessionId, string? hash);
        Task DocumentsDeleteByMeetingId(string meetingId);
        #endregion

        #region ACTIVATION
        /// <summary>
        /// Return number of activation
        /// </summary>
        Task<long> ActivationGetCount(int? chatServer, int days = 0, string? protocol = null);
        Task PortalUpdateLicense(long portalId, string newKey);
        Task ExecuteRawSql(string sql, bool ignoreErrors);
        #endregion
        #region EVENTS
        Task EventsAdd(JObject request);
        Task EventsCleanup(int days);
        Task<JObject?> EventsGetConnectionStats(DateTime fromDate, DateTime toDate, string portalFqdn);
        Task<JArray?> DocumentsGetEmptyMeetingId();
        Task<JArray?> EventsGetReport(DateTime fromDate, DateTime toDate, string portalFqdn);
        /// <summary>
        /// Keyed by a long id with a string value, for callers that need every meeting id in one
        /// call.
        /// </summary>
        Task<Dictionary<long, string>> MeetingsGetAllMeetingIds();
        Task<int> EventsJoinCount(DateTime fromDate, DateTime toDate, string portalFqdn);
        Task<int> EventsOpenJoinCount(DateTime fromDate, DateTime toDate, string portalFqdn);
        Task<int> EventsOpenLinkCount(DateTime fromDate, DateTime toDate, string portalFqdn);
        #endregion

        #region MEETING_USAGE
        Task<bool> ActivationGuidExists(string guid);
        Task<int> EventsParticipantsCount(DateTime fromDate, DateTime toDate, string portalFqdn);
        /// <summary>
        /// Its result is not declared nullable, unlike most single-row lookups;
        /// ActivationGuidExists gives a boolean check for the same guid.
        /// </summary>
        Task<JObject> ActivationGetByGuidAsync(string guid);
        Task ActivationUpdate(int chatServer, bool gdpr, string version, string wordpressUrl, string guid);
        Task<JArray> EventsUnsupportedBrowserCount(DateTime fromDate, DateTime toDate, string portalFqdn);
        /// <summary>
        /// Takes exactly the same parameters as ActivationUpdate, so callers can choose create or
        /// update after ActivationGuidExists without reshaping data.
        /// </summary>
        Task ActivationCreate(int chatServer, bool gdpr, string version, string wordpressUrl, string guid);
        Task McuUpdateAllSysMsg(int msgid);
        Task McuUpdateGeolocation(string mcuHost, string? country, string? countryName, string? cityName, double? latitude, double? longitude);
        Task McuUpdateSysMsg(string fqdn, int msgid);
        Task MeetingsDeleteAllByUser(long userId);
        Task MeetingsDeleteByMeetingId(string meetingId);
        Task MeetingsDeleteParticipantsById(List<long> deleteIds);
        Task<JObject?> MeetingsGetByFriendlyName(string friendlyName, long portalId);
        Task<JObject?> MeetingsGetByKey(string meetingKey);
        Task<JObject?> MeetingsGetByOpenlink(string openlink);
        Task<JObject?> MeetingsGetMeetingIdFromOpenLink(string openLink);
        Task<JArray> MeetingsGetMeetingidsByUser(long userId);
        Task<JArray?> MeetingsGetOrganizerRow(string meetingId, long portalId);
        Task<JArray?> MeetingsGetRowsByMeetingId(string meetingId);
        Task MeetingsSaveParameters(JObject row, string key);
        Task MeetingsUpdateParticipant(JObject row, string v);
        Task<int> MeetingUsageCountUnprocessed(string sessionid);
        Task MeetingUsageDeleteBySessionId(string sessionId);
        Task<JArray?> MeetingUsageGetInvitees(string meetingId);
        Task<JObject?> MeetingUsageGetMeetingInfo(string meetingId);
        Task<JObject?> MeetingUsageGetRawData(string sessionId);
        Task<JObject?> MeetingUsageGetRow(string? meetingKey, string? sessionId);
        /// <summary>
        /// One of the synchronous members: it returns void, so callers cannot await the insert or
        /// observe its completion.
        /// </summary>
        void MeetingUsageInsertStats(JObject stats_row);
        /// <summary>
        /// Every field except organizer, ts and pcount is nullable, so a join can be recorded with
        /// partial client information.
        /// </summary>
        Task MeetingUsageJoin(string? meetingKey, string? email, string? clientName, bool organizer, DateTime ts, int pcount, string? sessionId, string? mcuFqdn, string? userAgent, string? ipAddress);
        Task<JObject?> UsersGetRowByExtension(long portalId, string extension);
        Task MeetingUsageSetProcessed(string? sessionId, DateTime ts);
        Task MeetingUsageSetRecorded(string sessionId, string profile);
        Task MeetingUsageUpdateAllRowsBySessionId(string sessionId, string mcuFqdn, bool recorded, int kbtx, int kbrx);
        Task MeetingUsageUpdateDuration(string key, int duration);
        Task<JObject?> PollingsGet(long portalId, string? organizerExtension);
        Task PollingsUpdate(long portalId, string? organizerExtension, JObject pollObj);
        Task<bool> PortalCheckTokenExists(long portalId, string? portalToken);
        Task PortalCreate(JObject portalRow);
        Task PortalDelete(long portalId);
        Task<JArray> PortalGetAllMeetingRows(long portalId);
        Task<JArray>PortalGetAllUserRows(long portalId);
        Task PortalUpdate(string fqdn, JObject portalRow);
        Task PortalUpdatePreferredMcu(long portalId, string mcuHost);
        Task PortalUpdateToken(long portalId, string portalToken);
        Task UploadsCreate(string hash, string filename, string sessionId, string? meetingId, long length, string url);
        #endregion
        #region PORTALS
        Task<int> PortalsActiveCount(DateTime fromDate);
        /// <summary>
        /// Overloaded with a date-range version below; PortalsActiveCount takes only a start date.
        /// </summary>
        Task<int> PortalsCount();
        Task<int> PortalsCount(DateTime fromDate, DateTime toDate);
        Task<JArray?> PortalsGetLicenseStats();
        Task<JArray> PortalsGetOlder(int days);
        Task<JArray> PortalsGetPbxPortStats();
        Task<JArray> PortalsGetPbxVersionStats();
        Task PortalsIncreaseDnsFail(long portalId);

        Task PortalsResetDnsFail(long portalId);
        Task<bool> MeetingIsWebMeetingEnabledAsync(string pbxExtension);

        #endregion

        #region REPORTER

        /// <summary>
        /// Takes minutes, while EventsCleanup and StatsCleanup take days.
        /// </summary>
        Task MeetingUsageCleanup(int minutes);
        #endregion

        #region REQUESTS
        Task RequestsDeleteOlder(DateTime reqMaxTime);
        Task<JObject?> RequestsGet(string portalFqdn, string objHash);
        Task<JArray> RequestsGetUnprocessed(int notifierMaxRetry);
        Task RequestsIncreaseAttempts(long id);
        Task RequestsInsert(JObject jo);
        Task RequestsUpdateStatus(long id, int status);
        #endregion

        #region STATS
        Task StatsCleanup(int days);
        Task StatsDeleteSessions(List<string> sessionList);
        Task<JObject?> StatsGet(string meetingId, string sessionId);
        Task<JObject?> StatsGetBandwidthStats(DateTime fromDate, DateTime toDate, string portalFqdn);
        /// <summary>
        /// Synchronous, with meetingId defaulting to an empty string when only a session id is
        /// known.
        /// </summary>
        JObject? StatsGetBySession(string sessionId, string meetingId = "");
        Task<JArray?> StatsGetDailyParticipants(DateTime fromDate, DateTime toDate, string portalFqdn);
        Task<JArray?> StatsGetMcuStats(DateTime fromDate, DateTime toDate, string portalFqdn);
        /// <summary>
        /// Dates, meeting id and session id are optional filters, but fqdn and email must always be
        /// supplied.
        /// </summary>
        Task<JArray?> StatsGetMeetingReport(string fqdn, DateTime? fromDate, DateTime? toDate, string email, string? meetingid, string? sessionid);
        Task<JArray?> StatsGetRecentRecordedSessions(string meetingId, int days);
        Task<JArray?> StatsGetSessionsByMeetingId(string meetingId);
        Task<int> StatsInvitesCount(DateTime fromDate, DateTime toDate, string portalFqdn);
        Task<int> StatsMeetingCount(DateTime fromDate, DateTime toDate, string portalFqdn);
        #endregion

        #region SYSTEM_MESSAGES
        Task<JArray?> SystemMessagesGetAll();
        Task<JObject?> SystemMessagesGetById(int id);
        #endregion
        #region USERS
        /// <summary>
        /// Returns a long, the same id type taken by UsersGetById, UsersSetEnabled and
        /// UsersDeleteById.
        /// </summary>
        Task<long> UsersCreate(string extension, long portalId, bool enabled, DateTime creationDate, DateTime usageDate);
        /// <summary>
        /// Returns an int, unlike UsersDeleteById and UsersDeleteByIdList which return nothing.
        /// </summary>
        Task<int> UsersDeleteByExtension(long portalId, string ext);
        Task UsersDeleteById(long userId);
        Task UsersDeleteByIdList(List<long> ids);
        Task<JArray> UsersGetAllByPortalId(long portalId);
        Task<long> UsersGetIdByExtension(long portalId, string extension);
        Task<JObject?> UsersGetById(long id);
        Task UsersSetEnabled(long userId, bool enabled, DateTime usageDate);
        /// <summary>
        /// Overload that works on a list of extension strings within one portal instead of a single
        /// user id, and takes no usage date.
        /// </summary>
        Task UsersSetEnabled(List<string> enabledExtensions, bool enabled, long portalId);
        Task UsersUpdate(long id, string email, string name, bool enabled, DateTime usageDate);
        #endregion

        #region UPDATER

        Task RequestsMarkAsComplete(long id, string error, int status, string result);
        #endregion
        #region TOOLS
        /// <summary>
        /// Maps string keys to long values for one portal, the same string-to-long shape
        /// UsersGetIdByExtension gives one entry at a time.
        /// </summary>
        Task<Dictionary<string, long>> UsersGetDictionaryByPortalId(long portalId);

        Task<JObject?> PortalGetDuplicateByFqdn(string fqdn, long id);

        Task PortalUpdateFqdn(string fqdn, long id);

        Task<JObject?> MeetingsGetMeetingIdFromKey(string meetingKey);

        Task<JObject?> MeetingsGetMeetingIdFromFriendlyName(string meetingKey, long id);
        /// <summary>
        /// Takes the list first and the portal id second, the reverse order of
        /// UsersDeleteByExtension.
        /// </summary>
        Task UsersDeleteByExtensionList(List<string> exts, long portalId);
        #endregion
    }
}
