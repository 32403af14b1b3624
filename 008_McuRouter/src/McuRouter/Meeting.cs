/*
 * Wraps one conference's stored meeting object and its database row, and exposes the settings as
 * properties that read and write straight through to the MeetingObj, so serialising it always
 * gives the latest values. LoadFromKey finds a meeting by open link, invite key or friendly name,
 * checking the in-memory SM registries before the database, and Create and
 * LoadFromMeetingObjectAsync build the organizer and participant map from the stored object.
 * GetParticipant maps a joining key onto the organizer, a listed participant or a newly made
 * open-link guest. AsJsonMCU turns the meeting and that participant into the JSON join settings.
 * UpdateMeetingObjectAsync merges a changed meeting object into the live participant instances,
 * and CreateDiagnosticMeetingAsync builds a short troubleshooting meeting from a parent meeting's
 * organizer.
 */
using System.Security.Cryptography;
using System.Text;
using DataLayer;
using Newtonsoft.Json.Linq;
using NLog;
using Wm.PortalServer;
using MyPhone.Notifications;
using WebMeetingBridge;
using DateTime = System.DateTime;

namespace McuRouter
{
    public class Meeting : IJsonConvertible
    {
        /// <summary>
        /// Database row the meeting was loaded from; it supplies the conference Pin and the row Id
        /// used for document updates, and stays null until Create or a load method sets it.
        /// </summary>
        private MeetingFullRow? _meetingFullRow = null;
        /// <summary>
        /// Backing store for nearly every public property below; it is replaced as a whole on load
        /// and on update.
        /// </summary>
        private MeetingObj _meetingObj = new MeetingObj();

        private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Shared data layer created once per process with the SM cancellation token;
        /// LoadFromDatabaseAsync recreates it only if it is null.
        /// </summary>
        private static IDataLayer DB = DataLayerFactory.Create(SM.TokenSource.Token);

        protected static readonly SemaphoreSlim meetingJoinSemaphore = new(1, 1);
        protected static readonly SemaphoreSlim meetingLock = new(1, 1);

        public string MeetingId
        {
            get => _meetingObj.MeetingId;
            set => _meetingObj.MeetingId = value;
        }

        public string ParentMeetingId {get; private set;} = "";

        public Participant Organizer { get; private set; }
        /// <summary>
        /// Null until a load runs; keyed by each stored ParticipantDetails Key through
        /// ToDictionary, so duplicate keys in the stored object make loading throw an
        /// ArgumentException.
        /// </summary>
        public SortedDictionary<string, Participant>? Participants { get; private set; }

        public MeetingObj MeetingObject
        {
            get => _meetingObj;
        }

        public DateTime MeetingStart
        {
            get => _meetingObj.MeetingParams.MeetingStart;
            set => _meetingObj.MeetingParams.MeetingStart = value;
        }

        public int MeetingDuration
        {
            get => _meetingObj.MeetingParams.MeetingDuration;
            set => _meetingObj.MeetingParams.MeetingDuration = value;
        }

        public string MeetingTitle
        {
            get => _meetingObj.MeetingParams.MeetingTitle;
            set => _meetingObj.MeetingParams.MeetingTitle = value;
        }

        public string Note
        {
            get => _meetingObj.MeetingParams.Note;
            set => _meetingObj.MeetingParams.Note = value;
        }

        /// <summary>
        /// Clamped on both read and write: any value missing from Config.BitrateProfiles, including
        /// null, becomes Config.BitrateProfilesDefault.
        /// </summary>
        public int BitrateVideo
        {
            get => ForceValidBitrate(_meetingObj.MeetingParams.BitrateVideo);
            set => _meetingObj.MeetingParams.BitrateVideo =
                ForceValidBitrate(value);
        }
        
        public string OrgProperties
        {
            get => _meetingObj.MeetingParams.OrganizerProperties;
            set => _meetingObj.MeetingParams.OrganizerProperties = value;
        }
        
        public string PartProperties
        {
            get => _meetingObj.MeetingParams.ParticipantsProperties;
            set => _meetingObj.MeetingParams.ParticipantsProperties = value;
        }
            
        /// <summary>
        /// The flag properties keep the stored nullable ints as 1 or 0; null or any value other
        /// than 1 reads as false.
        /// </summary>
        public bool NeedOrganizer
        {
            get => _meetingObj.MeetingParams.NeedOrganizer.GetValueOrDefault() == 1;
            set => _meetingObj.MeetingParams.NeedOrganizer = value ? 1 : 0;
        }

        public bool ForceModerator
        {
            get => _meetingObj.MeetingParams.ForceModerator.GetValueOrDefault() == 1;
            set => _meetingObj.MeetingParams.ForceModerator = value ? 1 : 0;
        }
        
        public bool HideParticipants
        {
            get => _meetingObj.MeetingParams.HideParticipants.GetValueOrDefault() == 1;
            set => _meetingObj.MeetingParams.HideParticipants = value ? 1 : 0;
        }

        public bool CanChangeMedia
        {
            get => _meetingObj.MeetingParams.CanChangeMedia.GetValueOrDefault() == 1;
            set => _meetingObj.MeetingParams.CanChangeMedia = value ? 1 : 0;
        }

        public bool ModerateParticipants
        {
            get => _meetingObj.MeetingParams.ModerateParticipants.GetValueOrDefault() == 1;
            set => _meetingObj.MeetingParams.ModerateParticipants = value ? 1 : 0;
        }

        /// <summary>
        /// Compares the raw nullable value without GetValueOrDefault; null still reads false
        /// because null == 1 is false for a nullable int.
        /// </summary>
        public bool QuickMeeting
        {
            get => _meetingObj.MeetingParams.QuickMeeting == 1;
            set => _meetingObj.MeetingParams.QuickMeeting = value ? 1 : 0;
        }

        public string MeetingProfile
        {
            get => _meetingObj.MeetingProfile;
            set => _meetingObj.MeetingProfile = value;
        }

        public string? MeetingMcu
        {
            get => _meetingObj.MeetingParams.Mcu;
            set => _meetingObj.MeetingParams.Mcu = value;
        }


        public string OpenLink
        {
            get => _meetingObj.OpenLink;
            set => _meetingObj.OpenLink = value;
        }

        public string FriendlyName
        {
            get => _meetingObj.FriendlyName;
            set => _meetingObj.FriendlyName = value;
        }

        public bool ClickToCall
        {
            get => _meetingObj.MeetingParams.ClickToCall.GetValueOrDefault() == 1;
            set => _meetingObj.MeetingParams.ClickToCall = value ? 1 : 0;
        }

        /// <summary>
        /// Every load sets this to an empty string, and no member of this class assigns anything
        /// else.
        /// </summary>
        public string? MeetingToken { get; private set; }

        /// <summary>
        /// True only for meetings made by CreateDiagnosticMeetingAsync; AsJsonMCU sends it as the
        /// diag flag.
        /// </summary>
        public bool Diagnostic { get; private set; }
        
        /// <summary>
        /// Null when no database row has been loaded.
        /// </summary>
        public string? ConferencePin => _meetingFullRow?.Pin;
        
        public Meeting()
        {}
        
        //***************** Meeting load / create *********************/

        public static async Task<Meeting> Create(MeetingFullRow mfr)
        {
            // Setting the row first lets LoadFromMeetingObjectAsync skip its database lookup by
            // meeting id.
            Meeting meet = new Meeting
            {
                _meetingFullRow = mfr,
            };
            await meet.LoadFromMeetingObjectAsync(mfr.Meeting, mfr);
            return meet;
        }

        /// <summary>
        /// Rebuilds all derived state from mobj. With no row passed in, the row is fetched by
        /// meeting id so ConferencePin and document updates have it. Organizer and Participants
        /// become new instances, which drops any Useragent or IsOrganizer values set by earlier
        /// GetParticipant calls.
        /// </summary>
        private async Task LoadFromMeetingObjectAsync(MeetingObj mobj, MeetingFullRow? mfr = null)
        {
            _meetingFullRow = mfr;
            if (mfr == null)
            {
                _meetingFullRow = await MeetingRowsTable.GetByMeetingId(mobj.MeetingId);
            }
            _meetingObj = mobj;
            Organizer = new Participant(mobj.Organizer);
            Participants =
                new SortedDictionary<string, Participant>(mobj.Participants.ToDictionary(p => p.Key,
                    p => new Participant(p)));
            ParentMeetingId = "";
            MeetingToken = "";
        }

        /// <summary>
        /// Merges instead of rebuilding, so Participant instances already handed out by
        /// GetParticipant keep their identity and Useragent. Name, Email, Key and IsModerator are
        /// copied onto the organizer, and Name, Email and IsModerator onto existing participants.
        /// Organizer and Participants are used directly, so a prior load is required.
        /// </summary>
        public async Task UpdateMeetingObjectAsync(MeetingObj mobj)
        {
            _meetingObj = mobj;
            _meetingFullRow = await MeetingRowsTable.GetByMeetingId(mobj.MeetingId);
            var org = new Participant(mobj.Organizer);
            Organizer.Email = org.Email;
            Organizer.Name = org.Name;
            Organizer.Key = org.Key;
            Organizer.IsModerator = org.IsModerator;
            
            var newparticipants =
                new SortedDictionary<string, Participant>(mobj.Participants.ToDictionary(p => p.Key,
                    p => new Participant(p)));
            
            // Remove participants not in newparticipants list
            var removeparticipants = Participants.Keys.ToList().Except(newparticipants.Keys.ToList());
            // The keys were copied with ToList before Except, so removing entries here does not
            // disturb the enumeration. Example: current keys {a,b,c} and new keys {b,d}: a and c
            // are removed here, d is added below and b is updated in place.
            foreach (var participant in removeparticipants)
            {
                Participants.Remove(participant);
            }

            // Add or update new participants
            foreach (var newp in newparticipants)
            {
                if (!Participants.TryGetValue(newp.Key, out var participant))
                {
                    Participants[newp.Key] = newp.Value;
                }
                else
                {
                    participant.Name = newp.Value.Name;
                    participant.Email = newp.Value.Email;
                    participant.IsModerator = newp.Value.IsModerator;                    
                }
            }

            // A non-empty DocumentList is cleared in memory, and a request to null the row's
            // documents is sent in the background without awaiting it; the result is only logged.
            // The request uses the row refreshed above, so that refresh must come first.
            if (!string.IsNullOrEmpty(_meetingObj.DocumentList)) // Delete in meetingobj but need to update database
            {
                // Update database meetingrow
                _meetingObj.DocumentList = null;
                #pragma warning disable CS4014
                Task.Run(async () =>
                {
                    var ev = new RequestUpdateMeetingDocuments
                    {
                        Id = _meetingFullRow.Id,
                        Documents = null
                    };
                    var ret = await Config.MyPhoneConnector.Send(ev);
                    MyLog.Info(ret);
                });
                #pragma warning restore CS4014
            }

        }

        /// <summary>
        /// Keeps the current id in ParentMeetingId before switching; a second call replaces the
        /// stored parent id with the already-switched id.
        /// </summary>
        public void FixMeetingIdForPrivate(string meetingId)
        {
            ParentMeetingId = MeetingId;
            MeetingId = meetingId;
        }

        /// <summary>
        /// Example: null becomes 0, and 0 is returned only if Config.BitrateProfiles has key 0;
        /// otherwise the default profile key is returned.
        /// </summary>
        internal static int ForceValidBitrate(int? bitrateVideo)
        {
            bitrateVideo ??= 0;
            var ibitrateVideo = Convert.ToInt32(bitrateVideo);
            return Config.BitrateProfiles.ContainsKey(ibitrateVideo)
                ? ibitrateVideo
                : Config.BitrateProfilesDefault;
        }

        /// <summary>
        /// Appends the next SM counter value, giving each guest who joins through the open link a
        /// distinct key of the form OpenLink_N.
        /// </summary>
        public string GetRandomOpenLinkKey()
        {
            return OpenLink + "_" + SM.OpenLinkCounter.GetNext();
        }

        /// <summary>
        /// Tries matches in order: the organizer key, then a listed participant's key, then the
        /// bare open link or the friendly name (case-insensitive), which makes a new guest with a
        /// generated key. Next comes a key whose first 40 characters equal OpenLink, which keeps
        /// that key so a returning guest keeps the same identity. Any other key throws.
        /// </summary>
        public Participant GetParticipant(string meetingKey, string openlinkName, string userAgent)
        {
            if (meetingKey == Organizer.Key)
            {
                // A blank organizer name is replaced so the name passed on is not empty.
                if (string.IsNullOrEmpty(Organizer.Name.Trim()))
                {
                    Organizer.Name = "Organizer";
                }
                Organizer.Useragent = userAgent;
                Organizer.IsOrganizer = true;
                return Organizer;
            }

            if (Participants != null)
            {
                // Matches on the Participant's own Key rather than the dictionary key; when
                // nothing matches, FirstOrDefault gives a default pair whose Value is null.
                var dic = Participants.Where(p => p.Value.Key == meetingKey).FirstOrDefault();
                if (dic.Value != null)
                {
                    Participants[dic.Key].Useragent = userAgent;
                    return Participants[dic.Key];
                }
            }

            if (meetingKey == OpenLink || string.Equals(meetingKey, FriendlyName, StringComparison.OrdinalIgnoreCase))
            {
                var newkey = GetRandomOpenLinkKey();
                return new Participant(Security.SanitizeEmailString(openlinkName + "@" + newkey + ".open"),
                    openlinkName, ForceModerator, newkey, "", userAgent, true, 0);
            }

            // Keys longer than 40 characters whose first 40 match OpenLink keep the full key; this
            // covers OpenLink_N from GetRandomOpenLinkKey when OpenLink is 40 characters long.
            if (meetingKey.Length > 40 && meetingKey.Substring(0,40) == OpenLink)
            {
                return new Participant(Security.SanitizeEmailString(openlinkName + "@" + meetingKey + ".open"),
                    openlinkName, ForceModerator, meetingKey, "", userAgent, true, 0);
            }
            throw new Exception("Cannot find participant for key " + meetingKey + " in meeting " + MeetingId); 
        }

        /// <summary>
        /// Returns null on any failure instead of throwing: every exception, including the final
        /// not-found one, is logged and swallowed. Meetings held in SM.Meetings come before the
        /// database, so the live instance with its participant state is returned.
        /// </summary>
        public static async Task<Meeting?> LoadFromKey(IDataLayer? dB, string meetingKey)
        {
            try
            {
                Meeting? ret = null;

                // Sanitised before any length checks, so the length tests below apply to the
                // cleaned key.
                meetingKey = Security.SanitizeParanoidString(meetingKey, 0);
                var meetingKeyMax = meetingKey;
                // Example: a 50-character key is cut to its first 40 characters for open-link
                // lookups, while invite-key and friendly-name lookups use the full key.
                if (meetingKey.Length > 40)
                {
                    meetingKeyMax = meetingKey.Substring(0, 40);
                }
                
                MeetingData? md = null;
                // Length picks the search: more than 24 characters is tried as an open link,
                // exactly 24 as an invite key.
                if (meetingKey.Length > 24)
                {
                    md = await SM.Meetings.SearchByOpenlink(meetingKeyMax);
                }
                if (md == null && meetingKey.Length == 24)
                {
                    md = await SM.Meetings.SearchByMeetingKey(meetingKey);
                }
                if (md != null)
                {
                    ret = md.Meeting;
                    MyLog.Info("Meeting found: {0}", ret.MeetingId);
                    return ret;
                }
                
                if (dB == null)
                {
                    dB = DataLayerFactory.Create(SM.TokenSource.Token);
                }
                MeetingFullRow? mfr = null;
                if (meetingKey.Length > 24)
                {
                    // If the lookup returns null, the log line throws on mfr.Meeting and the catch
                    // leaves mfr null, so the next strategy is tried.
                    try
                    {
                        mfr = await MeetingRowsTable.GetByOpenLink(meetingKeyMax);
                        MyLog.Debug("Openlink found, loading meeting: {0}", mfr.Meeting.MeetingId);
                    }
                    catch
                    {
                        // ignore
                    }

                    if (mfr == null)
                    {
                        // Diagnostic meetings are looked up in SM.DiagnosticMeetings only after
                        // the database has no open-link match.
                        var diag = await SM.DiagnosticMeetings.GetByOpenLink(meetingKeyMax);
                        if (diag != null)
                        {
                            MyLog.Info("Diagnostic Meeting found: {0}", diag.MeetingId);
                            return diag;
                        }
                    }
                }

                if (mfr == null && meetingKey.Length == 24)
                {
                    try
                    {
                        mfr = await MeetingRowsTable.GetByMeetingKey(meetingKey);
                        MyLog.Debug("Invite key found: {0}, loading meeting: {1}", meetingKey, mfr.Meeting.MeetingId);

                    }
                    catch
                    {
                        // ignore
                    }
                }

                // Keys of 20 characters or fewer are tried as a friendly name; keys of 21 to 23
                // characters match no strategy and end in Meeting Not Found.
                if (mfr == null && meetingKey.Length <= 20)
                {
                    try
                    {
                        mfr = await MeetingRowsTable.GetByFriendlyName(meetingKey);
                        MyLog.Debug("Friendlyname found: {0}, loading meeting: {1}", meetingKey, mfr.Meeting.MeetingId);
                    }
                    catch
                    {
                        // ignore
                    }
                }

                if (mfr == null)
                {
                    throw new Exception("Meeting Not Found");
                }

                ret = await Meeting.Create(mfr);
                MyLog.Info("Meeting database found: {0}", ret.MeetingId);
                return ret;
            }
            catch (Exception ex)
            {
                MyLog.Error("Meeting.LoadMeetingId: {0}", ex.Message);
            }

            return null;
        }

        /// <summary>
        /// LoadFromDatabaseAsync returns true whenever it completes, so a failed load reaches the
        /// caller as an exception rather than null.
        /// </summary>
        public static async Task<Meeting?> LoadFromMeetingId(string meetingId)
        {
            Meeting m = new();
            if (await m.LoadFromDatabaseAsync(meetingId)) return m;
            return null;
        }

        /// <summary>
        /// Passes no row to LoadFromMeetingObjectAsync, so the row is fetched again there by
        /// meeting id.
        /// </summary>
        public async Task<bool> LoadFromDatabaseAsync(string meetingId)
        {
            if (DB == null)
            {
                DB = DataLayerFactory.Create(SM.TokenSource.Token);
            }
            var mfr = await MeetingRowsTable.GetByMeetingId(meetingId);            
            await LoadFromMeetingObjectAsync(mfr.Meeting);
            return true;
        }

        /// <summary>
        /// Returns an empty string when the participant may open the meeting, otherwise the message
        /// to show. The organizer may always start it; others only when neither NeedOrganizer nor
        /// ModerateParticipants is set. Example: a non-organizer with ModerateParticipants true
        /// gets the organizer-not-connected message. A null participant gets the same messages.
        /// </summary>
        public string CanJoinAsFirstParticipant(Participant? participant)
        {
            var ret = false;
            if (participant != null)
            {
                ret = participant.IsOrganizer || (NeedOrganizer == false && ModerateParticipants == false);
                MyLog.Info("CanJoinAsFirstParticipant: meetingid={0} key={1} result={2} (IsOrganizer={3} IsModerator={4} ForceModerator={5} NeedOrganizer={6} ModerateParticipants={7})", MeetingId, participant.Key, ret,participant.IsOrganizer, participant.IsModerator, ForceModerator, NeedOrganizer, ModerateParticipants );
            }
            else
            {
                MyLog.Warn("CanJoinAsFirstParticipant: Participant is null");
            }

            if (ret) return "";
            if (ModerateParticipants) return "Organizer has not connected yet. Please try again later";
            return "Meeting has not started yet. Please try again later";
        }        
        
        /// <summary>
        /// Converts the items in list order, awaiting each in turn; an empty list gives an empty
        /// JArray.
        /// </summary>
        public static async Task<JToken?> ToJsonAsync<T>(List<T> MyList) where T : IJsonConvertible
        {
            var result = new JArray();
            foreach (var item in MyList)
            {
                result.Add(await item.ToJsonConvertibleAsync());
            }
            return result;
        }

        /// <summary>
        /// Writes the current logo URL into the stored meeting object before serialising, so the
        /// change stays in _meetingObj. The polling list is looked up by the organizer extension,
        /// and a loaded row is needed for the Pin.
        /// </summary>
        public async Task<string> ToMeetingRouterAsync()
        {
            _meetingObj.Logo = Config.GetLogoUrl();
            var meetingobj = _meetingObj;
            var polling = await PollingTable.GetByExtensionAsJson(_meetingObj.Organizer.Extension);
            return new MeetingRouter(meetingobj, polling, _meetingFullRow.Pin, Config.ConferenceMainNumber).Serialize();
        }

        /// <summary>
        /// Builds the join settings for one participant: shared meeting fields first, then
        /// overrides that depend on organizer status, client type, moderation and bitrate. Later
        /// assignments replace initializer values such as clienttype and openrestricted.
        /// </summary>
        public async Task<JObject> AsJsonMCU(Participant participant)
        {
            var profile = "Webmeeting";
            // Profile values 1 and Webinar both map to Webinar; anything else, including empty, is
            // sent as Webmeeting.
            if (MeetingProfile == "1" || MeetingProfile == "Webinar")
            {
                profile = "Webinar";
            }
            // Quick meetings get an empty conference pin and number; videobitrate is always 0
            // here, and the rate goes in bitrate_profile, set below.
            var ret = new JObject
            {
                { "clientname", participant.Name.Trim() },
                { "email", participant.Email },
                { "key", participant.Key },
                { "organizeremail", Organizer.Email },
                { "organizerkey", Organizer.Key },
                { "organizername", string.IsNullOrEmpty(Organizer.Name.Trim()) ? "Organizer" : Organizer.Name.Trim() },
                { "portal", Portal.PbxFqdn },
                { "meetingid", MeetingId },
                { "subject", MeetingTitle },
                { "openlink", GetOpenLinkUrl() },
                { "theme", "gray" },
                { "emptydocuments", Config.EmptyDocuments },
                { "sharingtype", "none" },
                { "videobitrate", 0 },
                { "recording", true },
                { "maxparticipants", Portal.MaxParticipants },
                { "organizer", (participant.Key == Organizer.Key) },
                { "needorganizer", NeedOrganizer },
                { "hideparticipants", HideParticipants },
                { "canchangemedia", CanChangeMedia },
                { "openrestricted",false},
                { "quickmeeting", QuickMeeting },
                { "restricted", false },
                { "clienttype", "browser" },
                { "pbx_service_channel_url" ,""},
                { "pbx_url", "https://" + Portal.PbxFqdn + ":" + Portal.PbxPort },
                { "pbx_version", Config.PbxVersion },
                { "pbx_extension", Organizer.PbxExtension },
                { "pbxversion", Config.PbxVersion },
                { "clicktocall", ClickToCall },
                { "orgproperties", OrgProperties },
                { "partproperties", PartProperties},
                { "profile", profile},
                { "diag", Diagnostic},
                { "conferencepin", QuickMeeting ? "" : ConferencePin},
                { "conferencenumber", QuickMeeting ? "" : Config.ConferenceMainNumber}
            };
            ret["meetingobj"] = JObject.Parse(MeetingObj.Serialize(_meetingObj));
            ret["secret"] = "";
            ret["postmeetingsurveyurl"] = "https://" + Config.McuRouterFqdn;
            // With storage upload on, fileserverurl gets the storage URL forced to https and
            // storageurl gets it through CMUtils.ForceUrlWithoutHttps; otherwise both point at
            // this router's host.
            if (Config.UploadDocumentsToStorageServer)
            {
                ret["fileserverurl"] = CMUtils.ForceUrlWithHttps(Config.StorageServerUrl);
                ret["storageurl"] = CMUtils.ForceUrlWithoutHttps(Config.StorageServerUrl);
            }
            else
            {
                ret["fileserverurl"] = "https://" + Config.McuRouterFqdn;
                ret["storageurl"] = "https://" + Config.McuRouterFqdn;
            }
            // The documents list is always sent empty. A non-null DocumentList only starts a
            // background request to null the row's documents, and the in-memory list is left as it
            // is, so each call with a list sends another request.
            ret["documents"] = new JArray();
            if (_meetingObj.DocumentList != null)
            {
                // Update database meetingrow
                #pragma warning disable CS4014
                Task.Run(async () =>
                {
                    var ev = new RequestUpdateMeetingDocuments
                    {
                        Id = _meetingFullRow.Id,
                        Documents = null
                    };
                    var ret = await Config.MyPhoneConnector.Send(ev);
                    MyLog.Info(ret);
                });
                #pragma warning restore CS4014
            }
            
            ret["logo"] = Config.GetLogoUrl();
            // Only the organizer gets the polling list. Moderator is false for the organizer; for
            // others it is true when ForceModerator is set or the participant is a moderator.
            if (participant.Key == Organizer.Key)
            {
                ret["properties"] = OrgProperties;
                ret["moderator"] = false;
                ret["pollinglist"] = await PollingTable.GetByExtensionAsJson(Organizer.PbxExtension);
            }
            else
            {
                ret["properties"] = PartProperties;
                ret["moderator"] = ForceModerator || participant.IsModerator;
            }

            ret["useragent"] = participant.Useragent;

            // Useragent must be non-null here, since Contains is called on it; a match switches
            // clienttype to app.
            if (participant.Useragent.Contains("WebMeeting"))
            {
                ret["clienttype"] = "app";
            }
           
            // openrestricted becomes true only when ModerateParticipants is set and either the
            // global setting or QuickMeeting is on. Example: a scheduled meeting with moderation
            // but the global setting off stays false.
            if (Config.ModerateParticipantsAllMeetings || QuickMeeting )
            {
                if (ModerateParticipants)
                {
                    ret["openrestricted"] = true;
                }
            }
            
            // The chosen profile key is then looked up in Config.BitrateProfilesMcu, which must
            // contain it.
            if (Config.BitrateProfiles.ContainsKey(BitrateVideo))
            {
                ret["bitrate_profile"] = Config.BitrateProfilesMcu[BitrateVideo];
            }
            else
            {
                MyLog.Warn("Unsupported bitrate profile detected: {0} using default", BitrateVideo);
                ret["bitrate_profile"] = Config.BitrateProfilesMcu[Config.BitrateProfilesDefault];
            }
            
            return ret;
        }
        
        /// <summary>
        /// Leaves the port out when it is 443. Example: port 5001 appends :5001, while port 443
        /// appends nothing.
        /// </summary>
        public string GetPbxUrl()
        {
            return "https://" +Portal.PbxFqdn + (Portal.PbxPort != 443 ? ":" + Portal.PbxPort : "");
        }

        public string GetOpenLinkUrl()
        {
            return GetPbxUrl() + GetOpenLinkPath();
        }

        /// <summary>
        /// Quick meetings with a friendly name put it in the path instead of the open link; this
        /// matches the friendly-name handling in LoadFromKey and GetParticipant.
        /// </summary>
        public string GetOpenLinkPath()
        {
            string path = "/meet/" + OpenLink;
            if (QuickMeeting && string.IsNullOrEmpty(FriendlyName) == false)
            {
                path = "/meet/" + FriendlyName;
            }
            return path;
        }

        //***************** JSON interface *********************/

        public Task<JObject> ToJsonConvertibleAsync()
        {
            // Completes synchronously; the Task only fits the IJsonConvertible signature.
            return Task.FromResult(JObject.Parse(MeetingObj.Serialize(_meetingObj)));
        }

        /// <summary>
        /// Goes through LoadFromMeetingObjectAsync, so the row is fetched by the deserialised
        /// meeting id and all participant state is rebuilt.
        /// </summary>
        public async Task FromJsonConvertibleAsync(JObject jo)
        {
            MeetingObj mobj = MeetingObj.Deserialize(jo.ToString());
            await LoadFromMeetingObjectAsync(mobj);
            await Task.CompletedTask;
        }

        /// <summary>
        /// Hashes the facility id, current UTC ticks, start time, email and name, then appends two
        /// random bytes. The 16 hash bytes plus 2 make 18 bytes, which encode to 24 Base64
        /// characters with no padding; / and + are replaced so the key fits in URLs. A 24-character
        /// key is what LoadFromKey treats as an invite key.
        /// </summary>
        private static string GenerateWebMeetingParticipantKey(string email, string username, string startat)
        {
            var key = Config.PbxFacilityId + DateTime.UtcNow.Ticks + startat + email + username;
            var md5Hash = MD5.HashData(Encoding.UTF8.GetBytes(key));
            var keyBytes = new byte[md5Hash.Length + 2];
            Buffer.BlockCopy(md5Hash, 0,  keyBytes, 0, md5Hash.Length);
            keyBytes[^2] = (byte)RandomNumberGenerator.GetInt32(256);
            keyBytes[^1] = (byte)RandomNumberGenerator.GetInt32(256);
            return Convert.ToBase64String(keyBytes).Replace('/', '_').Replace('+', '-');
        }

        /// <summary>
        /// Builds a one-minute meeting starting now, with every flag off and AVT properties for
        /// both roles. Its only member is a moderator organizer copied from the parent.
        /// </summary>
        public static async Task<Meeting> CreateDiagnosticMeetingAsync(Meeting parentMeeting)
        {
            var meetingRow = new MeetingRow();
            var mobj = new MeetingObj
            {
                MeetingParams = new MeetingParams
                {
                    MeetingTitle = "Troubleshooting Meeting",
                    Note = "",
                    MeetingStart = DateTime.UtcNow,
                    MeetingDuration = 1,
                    Mcu = null,
                    HideParticipants = 0,
                    ForceModerator = 0,
                    CanChangeMedia = 0,
                    NeedOrganizer = 0,
                    BitrateVideo = 0,
                    QuickMeeting = 0,
                    ModerateParticipants = 0,
                    OrganizerProperties = "AVT",
                    ParticipantsProperties = "AVT",
                    PrivateRooms = 0,
                    ClickToCall = 0
                },
                FriendlyName = "",
                Organizer = new ParticipantDetails
                {
                    Name = parentMeeting.Organizer.Name,
                    Email = parentMeeting.Organizer.Email,
                    Extension = parentMeeting.Organizer.PbxExtension,
                    Moderator = 1
                },
                Logo = null,
                Participants = Array.Empty<ParticipantDetails>(),
                MeetingProfile = WebMeetingProfile.Webmeeting.ToString()
            };
            // The organizer key is made before Utility.FillMeetingData, which receives it.
            var key = GenerateWebMeetingParticipantKey(parentMeeting.Organizer.Email, parentMeeting.Organizer.Name, mobj.MeetingParams.MeetingStart.ToString());
            mobj.Organizer.Key = key;
            Utility.FillMeetingData(mobj, key);
            meetingRow.MeetingObject = MeetingObj.Serialize(mobj);
            // Create is given this row directly, so loading does no database lookup by meeting id.
            var meeting = await Meeting.Create(new MeetingFullRow(meetingRow));
            // Set after Create because loading does not touch Diagnostic; it makes AsJsonMCU send
            // diag as true.
            meeting.Diagnostic = true;
            return meeting;
        }
    }
}
