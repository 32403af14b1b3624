/*
 * Keeps one "quick meeting" record per extension in the S_SCHEDULEDCONF statistics store in step
 * with that extension's settings, and emails meeting reminders one hour before start. StartAsync
 * reads configuration values, loads the records into the shared static _stats cache while deleting
 * duplicate or mismatched quick meeting records and blanking the matching DN properties, then
 * starts the scheduler, queues every extension for a check and subscribes to change notifications.
 * Update requests go into the locked _updates set and wake a long-running loop through
 * _wakeupQueue, and that loop runs DoUpdateWebMeetingForDN for each queued number. The scheduler
 * gets its entities from GetAllEntities, asks GetNextTime when each should fire and calls Trigger,
 * which sends the reminder mails. Statistics change notifications keep _stats and the scheduler
 * current.
 */
using _BRIVOLIA.Mail;
using _torreLin.ObjectModelManager;
using _torreLin.OtherTasks;
using ExtensionUtils;
using GenericUtilsNet;
using LoggerNet;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using Wm.PortalServer;
using Path = System.IO.Path;

namespace _torreLin.Webmeeting
{
    /// <summary>
    /// The queue, the wake-up event and the record cache are static, so the internal static entry
    /// points (UpdateWebMeetingForDN, DeleteQuickMeeting, UpdateQuickMeetingFor) feed the same
    /// state that the running instance's loop and scheduler use.
    /// </summary>
    class WebMeetingScheduler : IHostedService
    {
        

        /// <summary>
        /// DN property holding the quick meeting key; when it is missing or empty,
        /// DoUpdateWebMeetingForDN creates a new quick meeting, so blanking it is how other code
        /// forces a new one.
        /// </summary>
        private const string QuickMeetingKeyName = "QUICKMEETING_KEY";
        /// <summary>
        /// DN property holding the open link of the quick meeting; it is always written and blanked
        /// together with the key.
        /// </summary>
        private const string QuickMeetingOpenLinkName = "QUICKMEETING_OPENLINK";

        /// <summary>
        /// Cache of S_SCHEDULEDCONF records keyed by record name, where quick meeting records are
        /// named "*" plus the extension number. Later access locks on the dictionary itself;
        /// StartAsync fills it without a lock before the scheduler starts and before the
        /// notification handlers are attached.
        /// </summary>
        private static readonly Dictionary<string, Statistics> _stats = new();
        /// <summary>
        /// Auto-reset, so several Set calls made before the loop wakes give a single wake-up;
        /// nothing is lost because the loop takes the whole pending set each time.
        /// </summary>
        private static readonly AutoResetEvent _wakeupQueue = new AutoResetEvent(false);
        /// <summary>
        /// DN numbers waiting for DoUpdateWebMeetingForDN; being a set, repeated requests for one
        /// number before the loop runs lead to a single update.
        /// </summary>
        private static readonly HashSet<string> _updates = new();

        /// <summary>
        /// Built with GetNextTime, GetAllEntities and Trigger as callbacks, so every timing and
        /// reminder decision it makes comes from this class.
        /// </summary>
        private readonly SimpleScheduler _scheduler;
        /// <summary>
        /// Cached configuration values, read in StartAsync and replaced by
        /// Instance_ParameterChanged; only meetings created later use the new values.
        /// </summary>
        private string? _pbxFqdn;
        private string? _wmBestMcu;
        private string? _wmTheme;
        private string? _logo;
        /// <summary>
        /// Loop flag of the background update task; StopAsync clears it before signalling the event
        /// so the woken loop exits.
        /// </summary>
        private bool _running;

        private readonly ILogger<WebMeetingScheduler> logger;
        private readonly IObjectModelManager objectModelManager;
        private readonly IMailSenderService mailSenderService;

        public WebMeetingScheduler(ILogger<WebMeetingScheduler> logger, IObjectModelManager objectModelManager, IMailSenderService mailSenderService)
        {
            this.logger = logger;
            this.objectModelManager = objectModelManager;
            this.mailSenderService = mailSenderService;

            _scheduler = new SimpleScheduler(logger, GetNextTime, GetAllEntities, Trigger);
        }

        /// <summary>
        /// Every exception is logged and swallowed, so host start never fails here; the returned
        /// task is complete while queued updates continue on the background task.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                _pbxFqdn = SOLLAVEX.Configuration.PhoneSystem.Root.GetParameterValue(GenericUtilsNet.ParameterDefinitions.PbxPublicIp.Name);
                _wmBestMcu = SOLLAVEX.Configuration.PhoneSystem.Root.GetParameterValue("WEBMEETING_BEST_MCU");
                _wmTheme = SOLLAVEX.Configuration.PhoneSystem.Root.GetParameterValue("WEBMEETING_THEME");
                SetLogo(SOLLAVEX.Configuration.PhoneSystem.Root.GetParameterValue("COMPANY_LOGO"));

                // The first record of a duplicated name is already cached when its second copy
                // shows up, so names are gathered here and the cached first copies are removed
                // after the loop.
                HashSet<string> recordsToDelete = new ();

                foreach (var stat in SOLLAVEX.Configuration.PhoneSystem.Root.InitializeStatistics("S_SCHEDULEDCONF"))
                {
                    try
                    {
                        string statName = stat.GetName();

                        // A second record with an already-seen name is deleted at once and not
                        // cached; its name is remembered so that the first copy and the DN
                        // properties are also cleared below.
                        if (_stats.ContainsKey(statName))
                        {
                            //Scenario: in rare cases there may be 2 records for quickmeeting'*ext' in S_SCHEDULEDCONF.
                            //It is not clear what is the cause. The first record is correct, the second record is outdated and it prevents from creation of new QuickMeetings
                            //Delete this outdated record
                            logger.LogWarning("Duplicate record '{Name}' in S_SCHEDULEDCONF has been found and deleted.", statName);
                            recordsToDelete.Add(statName);
                            stat.Delete();
                            continue;
                        }

                        //scenario: quick meeting is now ext -> queue or ring group
                        //scenario: quick meeting number changed
                        if (stat["name"] == "quick meeting" && stat["pv_meeting_type"] == "1")
                        {
                            // Only quick meeting records (pv_meeting_type "1") get these checks;
                            // "target" holds the DN number of the extension that owns the room.
                            var targetNumber = stat["target"];
                            using (var targetDN = SOLLAVEX.Configuration.PhoneSystem.Root.GetDNByNumber(targetNumber))
                            {
                                // When the target number now belongs to a queue or ring group,
                                // every quick meeting property still set on that DN is removed,
                                // saving only if at least one existed, and the record is deleted
                                // without being cached.
                                if (targetDN is SOLLAVEX.Configuration.Queue || targetDN is SOLLAVEX.Configuration.RingGroup)
                                {
                                    bool needSave = false;
                                    //delete deprecated WM_FRIENDLYNAME
                                    if (targetDN.GetPropertyValue("WM_FRIENDLYNAME") != null)
                                    {
                                        targetDN.DeleteProperty("WM_FRIENDLYNAME");
                                        needSave = true;
                                    }

                                    if (targetDN.GetPropertyValue(QuickMeetingKeyName) != null)
                                    {
                                        targetDN.DeleteProperty(QuickMeetingKeyName);
                                        needSave = true;
                                    }

                                    if (targetDN.GetPropertyValue(QuickMeetingOpenLinkName) != null)
                                    {
                                        targetDN.DeleteProperty(QuickMeetingOpenLinkName);
                                        needSave = true;
                                    }

                                    if (needSave)
                                    {
                                        targetDN.Save();
                                    }

                                    stat.Delete();
                                    continue;
                                }

                                // The record name must be "*" plus the target: target "101"
                                // expects "*101", so a record "*102" targeting "101" is deleted
                                // and DN 101's key and link are blanked, which later makes the
                                // update loop create a new meeting for it.
                                if (statName != ("*" + targetNumber))//original Quickmeeting name = "*"+targetNumber
                                {
                                    logger.LogWarning("Wrong quickmeeting '{Name}' record has been found and deleted. DN {Number} will be updated", statName, targetNumber);
                                    // The lookup result is checked here because the number may
                                    // match no DN; only an existing DN gets its properties
                                    // blanked.
                                    if (targetDN != null)
                                    {
                                        logger.LogWarning("Cleaning up according DN properties of DN {Number}", targetNumber);
                                        targetDN.SetProperty(QuickMeetingKeyName, "");
                                        targetDN.SetProperty(QuickMeetingOpenLinkName, "");
                                        targetDN.Save();
                                    }
                                    stat.Delete();
                                    continue;
                                }
                            }
                        }

                        // Only records that pass every check reach the cache; a failure on one
                        // record is logged and the next one is still processed.
                        _stats[statName] = stat;
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e);
                    }
                }

                // Deletes the cached first copy of each duplicated name; trimming "*" turns "*101"
                // into "101", the extension whose key and link are blanked so a new quick meeting
                // is created.
                foreach (var recordStatName in recordsToDelete)
                {
                    logger.LogWarning("Deleting 1st record '{Name}' which was duplicated also", recordStatName);

                    // The indexer cannot miss here, because a name is only collected when it was
                    // already cached.
                    _stats[recordStatName].Delete();
                    _stats.Remove(recordStatName);

                    var relatedExtensionNumber = recordStatName.TrimStart('*');
                    using (var relatedDN = SOLLAVEX.Configuration.PhoneSystem.Root.GetDNByNumber(relatedExtensionNumber))
                    {
                        if (relatedDN != null)
                        {
                            logger.LogWarning("Cleaning up according DN properties of DN {Number}", relatedExtensionNumber);
                            relatedDN.SetProperty(QuickMeetingKeyName, "");
                            relatedDN.SetProperty(QuickMeetingOpenLinkName, "");
                            relatedDN.Save();
                        }
                    }
                }


                // Started after the cache is cleaned, so the entity list the scheduler pulls from
                // GetAllEntities no longer holds deleted records.
                _scheduler.Start();

                // Queues every extension and signals before the loop task exists; the auto-reset
                // event stays signalled until the loop's first WaitOne consumes it, so this batch
                // is still handled.
                CheckAllQuickMeetings();
                objectModelManager.StatisticsChanged += Instance_StatisticsChanged;
                objectModelManager.ParameterChanged += Instance_ParameterChanged;

                // Set before the task starts so its while condition is true on entry.
                _running = true;

                // LongRunning gives the loop its own thread, since it spends most of its time
                // blocked in WaitOne.
                Task.Factory.StartNew(() =>
                {
                    while (_running)
                    {
                        _wakeupQueue.WaitOne();
                        // Checked again after waking, so the Set from StopAsync ends the loop
                        // without another batch being processed.
                        if (!_running) return;

                        HashSet<string> updatesCopy;
                        // Copying and clearing under the lock lets the updates run without holding
                        // it; numbers queued meanwhile set the event again and are handled in the
                        // next pass.
                        lock (_updates)
                        {
                            updatesCopy = new HashSet<string>(_updates);
                            _updates.Clear();
                        }

                        foreach (var update in updatesCopy)
                        {
                            try
                            {
                                // Each number is wrapped on its own so one failing DN does not
                                // skip the rest or end the loop.
                                DoUpdateWebMeetingForDN(update);
                            }
                            catch (Exception e)
                            {
                                Log.Exception(e);
                            }
                        }
                    }
                }, TaskCreationOptions.LongRunning);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns an array built under the lock, so callers can iterate and even delete records
        /// while notifications change _stats in the meantime.
        /// </summary>
        private static Statistics[] SyncGetStatistics(Func<string, Statistics, bool> filter)
        {
            lock (_stats)
            {
                return _stats.Where(x => filter(x.Key, x.Value)).Select(x => x.Value).ToArray();
            }
        }

        /// <summary>
        /// The cast expects the notification object to be a Parameter; any failure, including a
        /// failed cast, is only logged. Unrelated parameter names are ignored.
        /// </summary>
        private void Instance_ParameterChanged(NotificationEventArgs args, UpdateOperation op)
        {
            try
            {
                var par = (SOLLAVEX.Configuration.Parameter)args.ConfObject;
                if (par.Name == GenericUtilsNet.ParameterDefinitions.PbxPublicIp.Name)
                {
                    _pbxFqdn = par.Value;
                }
                else if (par.Name == "WEBMEETING_BEST_MCU")
                {
                    _wmBestMcu = par.Value;
                }
                else if (par.Name == "WEBMEETING_THEME")
                {
                    _wmTheme = par.Value;
                }
                else if (par.Name == "COMPANY_LOGO")
                {
                    SetLogo(par.Value);
                }
            }
            catch (Exception e) { Log.Exception(e); }
        }

        /// <summary>
        /// Handlers are detached and the scheduler stopped first; _running must become false before
        /// Set, otherwise the woken loop could go back to waiting forever.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            logger.LogInformation("Stopping");

            objectModelManager.StatisticsChanged -= Instance_StatisticsChanged;
            objectModelManager.ParameterChanged -= Instance_ParameterChanged;
            _scheduler.Stop();
            _running = false;
            _wakeupQueue.Set();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Deletes every quick meeting record whose target is the given number; _stats is not
        /// changed here, since Instance_StatisticsChanged removes entries when delete notifications
        /// arrive.
        /// </summary>
        internal static void DeleteQuickMeeting(string dnNumber)
        {
            try
            {
                foreach (var stat in SyncGetStatistics((_, _) => true))
                {
                    if (stat["pv_meeting_type"] == "1" && stat["target"] == dnNumber)
                    {
                        stat.Delete();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Removes WM_PRIVATEROOM from every DN that has it and queues every extension number,
        /// signalling once at the end so the loop handles all of them in one pass; a failing DN is
        /// logged and skipped.
        /// </summary>
        private static void CheckAllQuickMeetings()
        {
            try
            {
                using var allDNs = SOLLAVEX.Configuration.PhoneSystem.Root.GetAll<DN>().GetDisposer();
                foreach (var d in allDNs)
                {
                    try
                    {
                        if (d.GetPropertyValue("WM_PRIVATEROOM") != null)
                        {
                            d.DeleteProperty("WM_PRIVATEROOM");
                            d.Save();
                        }

                        // Only extensions are queued; DoUpdateWebMeetingForDN returns at once for
                        // any other DN type anyway.
                        if (d is Extension e)
                        {
                            lock (_updates)
                            {
                                _updates.Add(e.Number);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e);
                    }
                }

                _wakeupQueue.Set();
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Only queues the number; the actual update happens later on the background loop.
        /// </summary>
        internal static void UpdateQuickMeetingFor(DN dn)
        {
            UpdateWebMeetingForDN(dn.Number);
        }

        /// <summary>
        /// Builds an 18-byte random value, 16 bytes from GetBytes plus two single bytes from
        /// GetInt32(256). Base64 of 18 bytes is exactly 24 characters with no padding, and
        /// replacing '/' and '+' with '_' and '-' leaves only characters that can sit in a URL
        /// path.
        /// </summary>
        private string GenerateWebMeetingParticipantKey(string email, string username, string startat)
        {
            var randombytes = RandomNumberGenerator.GetBytes(16);
            byte[] randomkey = new byte[18];
            System.Buffer.BlockCopy(randombytes, 0, randomkey, 0, 16);
            randomkey[16] = (byte)RandomNumberGenerator.GetInt32(256);
            randomkey[17] = (byte)RandomNumberGenerator.GetInt32(256);
            string key = Convert.ToBase64String(randomkey);
            key = key.Replace('/', '_');
            key = key.Replace('+', '-');
            return key;
        }

        internal static void UpdateWebMeetingForDN(string dnNumber)
        {
            // Adding and signalling happen inside one lock, so the loop's copy-and-clear cannot
            // slip between them and leave a number with no pending signal.
            lock (_updates)
            {
                _updates.Add(dnNumber);
                _wakeupQueue.Set();
            }
        }

        /// <summary>
        /// Runs on the background loop for extensions only. With no key on the DN it creates a new
        /// quick meeting; otherwise it rewrites every record this extension organizes whose
        /// organizer or room settings differ from the DN, and it requeues the DN when its quick
        /// meeting record is missing.
        /// </summary>
        private void DoUpdateWebMeetingForDN(string dnNumber)
        {
            using var dn = SOLLAVEX.Configuration.PhoneSystem.Root.GetDNByNumber(dnNumber);
            string email = "";
            string name = "";
            if (dn is Extension ext)
            {
                email = ext.EmailAddress;
                name = (ext.FirstName + " " + ext.LastName).Trim();
            }
            else return;

            string? quickMeetingKey = dn.GetPropertyValue(QuickMeetingKeyName);
            string? quickMeetingOpenLink = dn.GetPropertyValue(QuickMeetingOpenLinkName);
            if (quickMeetingKey == null || string.IsNullOrEmpty(quickMeetingKey))
            {
                // Start is five minutes after now in UTC, so start minus one hour is already past:
                // at 10:00 the start is 10:05 and the reminder time 09:05, for which GetNextTime
                // returns null and no reminder is ever scheduled.
                var startTime = DateTime.UtcNow.AddMinutes(5);

                if (string.IsNullOrWhiteSpace(quickMeetingKey))
                {
                    quickMeetingKey = GenerateWebMeetingParticipantKey(email, name, startTime.ToString("yyyy-MM-dd HH\\:mm\\:ss"));
                }

                CreateQuickMeeting(dn, email, name, startTime, quickMeetingKey);
                return;
            }

            var friendlyname = dn.GetPropertyValue("WM_FRIENDLYNAME");
            // Private rooms are always 0 here, so the comparison below forces any record with
            // another value back to 0.
            int privaterooms = 0;
            // A missing or non-numeric property value counts as 0.
            int moderateParticipants = int.TryParse(dn.GetPropertyValue("WM_MODERATEPARTICIPANTS") ?? "0", out var mp) ? mp : 0;
            int clickToCall = int.TryParse(dn.GetPropertyValue("WEBMEETING_CLICK_TO_CALL") ?? "0", out var ctc) ? ctc : 0;

            // All cached records targeting this DN, so scheduled meetings organized by the
            // extension are checked as well as its quick meeting.
            var otherStats = SyncGetStatistics((_, y) => y["target"] == dnNumber);

            // Stays true only if none of those records is the quick meeting, which means the DN
            // holds a key with no record behind it.
            bool addMissingStat = true;

            foreach (var stat in otherStats)
            {
                try
                {
                    if (stat["name"] == "quick meeting" && stat["pv_meeting_type"] == "1")
                    {
                        addMissingStat = false;
                    }

                    var pv_meeting_objects = stat["pv_meeting_objects"];
                    if (!string.IsNullOrEmpty(pv_meeting_objects))
                    {
                        var meetingObj = MeetingSerializer.Deserialize(pv_meeting_objects);
                        // Only records whose organizer is this extension are rewritten; records
                        // that merely target it are left alone.
                        if (meetingObj.Organizer.Extension == dnNumber)
                        {
                            var isQuickMeeting = meetingObj.MeetingParams.QuickMeeting == 1;

                            // Organizer name and email are compared for every meeting, while
                            // friendly name, click-to-call, private rooms and moderation only
                            // matter when the meeting is a quick meeting.
                            if (meetingObj.Organizer.Name == name && meetingObj.Organizer.Email == email &&
                                (!isQuickMeeting || (meetingObj.MeetingParams.ClickToCall == clickToCall && meetingObj.FriendlyName == friendlyname &&
                                meetingObj.MeetingParams.PrivateRooms == privaterooms &&
                                meetingObj.MeetingParams.ModerateParticipants == moderateParticipants)))
                            {
                                //record is up to date, nothing to do
                                continue;
                            }

                            meetingObj.Organizer.Name = name;
                            meetingObj.Organizer.Email = email;
                            if (isQuickMeeting)
                            {
                                meetingObj.FriendlyName = friendlyname;
                                meetingObj.MeetingParams.PrivateRooms = privaterooms;
                                meetingObj.MeetingParams.ModerateParticipants = moderateParticipants;
                                meetingObj.MeetingParams.ClickToCall = clickToCall;
                                // The organizer is required only when both click-to-call and
                                // private rooms are 0: clickToCall 1 gives NeedOrganizer 0,
                                // clickToCall 0 gives 1.
                                meetingObj.MeetingParams.NeedOrganizer = (clickToCall == 0 && privaterooms == 0) ? 1 : 0;
                            }

                            // The record is cleared and only the serialized meeting object is
                            // written back before update.
                            stat.clearall();
                            stat["pv_meeting_objects"] = MeetingSerializer.Serialize(meetingObj);
                            stat.update();
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            }

            // Blanking the key and link, then queueing again, makes the next pass take the
            // creation path: extension 101 with a key but no "*101" record gets a new quick
            // meeting on that pass.
            if (addMissingStat)
            {
                dn.SetProperty(QuickMeetingKeyName, "");
                dn.SetProperty(QuickMeetingOpenLinkName, "");
                dn.Save();

                if (dn is Extension)
                {
                    UpdateWebMeetingForDN(dnNumber);
                }
            }
        }

        /// <summary>
        /// An empty or null name falls back to logo/logo.png under the provisioning folders; an
        /// existing file gives the hash from Utility.LogoHashFromLocalFile, or "" when that returns
        /// null, and a missing file gives "".
        /// </summary>
        private void SetLogo(string? fullName)
        {
            if (string.IsNullOrEmpty(fullName))
            {
                fullName = Path.Combine(SOLLAVEX.Configuration.PhoneSystem.Root.GetParameterValue("PROVISIONING_FOLDER_ROOT"),
                    SOLLAVEX.Configuration.PhoneSystem.Root.GetParameterValue("PROVISIONING_FOLDER"), "logo", "logo.png");
            }

            if (File.Exists(fullName))
            {
                _logo = Utility.LogoHashFromLocalFile(fullName) ?? "";
            }
            else
            {
                _logo = "";
            }
        }

        /// <summary>
        /// Builds a 60-minute quick meeting object for the extension with itself as moderator and
        /// no participants, replaces any record named "*" plus its number, stores the new record
        /// and then writes the key and open link onto the DN.
        /// </summary>
        private void CreateQuickMeeting(DN dn, string email, string name, DateTime mStart, string key)
        {
            int privaterooms = 0;
            int moderateParticipants = int.TryParse(dn.GetPropertyValue("WM_MODERATEPARTICIPANTS") ?? "0", out var w) ? w : 0;
            var friendlyname = dn.GetPropertyValue("WM_FRIENDLYNAME");

            int clickToCall = int.TryParse(dn.GetPropertyValue("WEBMEETING_CLICK_TO_CALL") ?? "0", out var ctc) ? ctc : 0;

            Log.Trace("Started task to create QuickMeeting for DN {0}", dn.Number);

            var meetingObj = new MeetingObj
            {
                MeetingParams = new MeetingParams
                {
                    MeetingTitle = "quick meeting",
                    Note = "",
                    MeetingStart = mStart,
                    MeetingDuration = 60,
                    Mcu = _wmBestMcu ?? "",
                    HideParticipants = 0,
                    ForceModerator = 0,
                    CanChangeMedia = 1,
                    NeedOrganizer = (clickToCall == 0 && privaterooms == 0) ? 1 : 0,
                    BitrateData = 0,
                    BitrateVideo = 0,
                    VideoFormat = null,
                    QuickMeeting = 1,
                    OrganizerProperties = "AVT",
                    ParticipantsProperties = "AVT",
                    ModerateParticipants = moderateParticipants,
                    PrivateRooms = privaterooms,
                    ClickToCall = clickToCall,
                },
                Organizer = new ParticipantDetails
                {
                    Name = name,
                    Email = email,
                    Extension = dn.Number,
                    Moderator = 1,
                    Key = key,
                },
                FriendlyName = friendlyname
            };
            // MeetingId and OpenLink start empty before Utility.FillMeetingData runs with the key;
            // the link saved to the DN below is whatever the object holds after that call.
            meetingObj.MeetingId = "";
            meetingObj.OpenLink = "";
            Utility.FillMeetingData(meetingObj, key);

            meetingObj.Logo = _logo;
            meetingObj.Theme = _wmTheme ?? "";
            meetingObj.MeetingProfile = "0";
            meetingObj.Participants = new ParticipantDetails[0];

            // An existing "*number" record is dropped from the scheduler and the cache before a
            // record with the same name is created, so neither keeps the old one.
            var stat = SyncGetStatistics((x, y) => x == "*" + dn.Number).FirstOrDefault();
            if (stat != null)
            {
                _scheduler.RemoveEntity(stat.GetName());
                lock (_stats)
                {
                    _stats.Remove(stat.GetName());
                }
            }

            // Reuses the variable for the record created under the name "*" plus the number; the
            // record is disposed once update has written it.
            using (stat = SOLLAVEX.Configuration.PhoneSystem.Root.CreateStatistics("S_SCHEDULEDCONF", "*" + dn.Number))
            {
                stat["name"] = meetingObj.MeetingParams.MeetingTitle;
                stat["idstat"] = Guid.NewGuid().ToString("B");
                stat["pin"] = "*" + dn.Number;
                stat["interaction"] = "0";
                // Start and end both get the start time in the "yyyy-MM-dd HH:mm:ss" form that
                // GetNextTime, GetAllEntities and Trigger parse back as UTC.
                stat["endat"] = stat["startat"] = meetingObj.MeetingParams.MeetingStart.ToString("yyyy-MM-dd HH\\:mm\\:ss");
                stat["target"] = meetingObj.Organizer.Extension;
                stat["internalparticipants"] = "";
                stat["numbertocall"] = "";
                stat["email"] = "";
                stat["description"] = "";
                stat["emailtext"] = "";
                stat["pv_sequence"] = "0";
                stat["pv_meeting_objects"] = MeetingSerializer.Serialize(meetingObj);
                // Type "1" is what the startup checks, DeleteQuickMeeting and
                // DoUpdateWebMeetingForDN look for to find quick meetings.
                stat["pv_meeting_type"] = "1";
                stat.update();
            }

            // When saving fails once, the DN is refreshed and the same values are written again; a
            // second failure propagates to the update loop, which logs it.
            try
            {
                dn.SetProperty(QuickMeetingKeyName, key);
                dn.SetProperty(QuickMeetingOpenLinkName, meetingObj.OpenLink);
                dn.Save();
            }
            catch (Exception e)
            {
                Log.Exception(e);
                dn.Refresh();

                dn.SetProperty(QuickMeetingKeyName, key);
                dn.SetProperty(QuickMeetingOpenLinkName, meetingObj.OpenLink);
                dn.Save();
            }

            Log.Trace("QuickMeeting has been created for DN {0}", dn.Number);
        }

        /// <summary>
        /// Handles S_SCHEDULEDCONF records only. A delete removes the record from the scheduler and
        /// the cache and deletes the S_WEBSITELINK record named by its pv_audio_link; any other
        /// operation stores the new record and tells the scheduler.
        /// </summary>
        private void Instance_StatisticsChanged(NotificationEventArgs args, UpdateOperation op)
        {
            if (args.EntityName == "S_SCHEDULEDCONF")
            {
                var stat = args.ConfObject as Statistics;
                var entity = stat.GetName();
                if (op == UpdateOperation.Delete)
                {
                    _scheduler.RemoveEntity(entity);
                    lock (_stats)
                    {
                        _stats.Remove(entity);
                    }

                    if (stat.Content.TryGetValue("pv_audio_link", out var link))
                    {
                        using (var s = SOLLAVEX.Configuration.PhoneSystem.Root.CreateStatistics("S_WEBSITELINK", link))
                        {
                            // Only deleted when ID is non-zero; with ID 0 no stored S_WEBSITELINK
                            // record is deleted.
                            if (s.ID != 0)
                            {
                                s.Delete();
                            }
                        }
                    }
                }
                else
                {
                    lock (_stats)
                    {
                        // The cache is updated before the scheduler is told, so GetNextTime reads
                        // the new startat.
                        _stats[entity] = stat;
                    }

                    _scheduler.UpdateOrInsert(entity);
                }
            }
        }

        /// <summary>
        /// Returns start minus one hour in UTC when that is still ahead, otherwise null. For a
        /// 15:00 UTC start, now 13:30 gives 14:00, while now 14:30 gives null and the meeting gets
        /// no reminder. A record no longer cached also gives null.
        /// </summary>
        private DateTime? GetNextTime(string entity, DateTime now)
        {
            //this is our concept of now
            var utcNow = now.ToUniversalTime();

            Statistics? stat;
            lock (_stats)
            {
                if (!_stats.TryGetValue(entity, out stat))
                {
                    return null;
                }
            }

            //this is meeting start as stored in the database
            var meetingStartTimeString = stat["startat"];
            // AssumeUniversal reads the text as UTC but returns local time, so ToUniversalTime
            // brings it back to UTC for comparison with utcNow.
            var meetingStartTime = DateTime.ParseExact(meetingStartTimeString, "yyyy-MM-dd HH\\:mm\\:ss", DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AssumeUniversal).ToUniversalTime();
            //this is meeting start where we apply our logic of when to start sending out email
            var nextMeetingReminder = meetingStartTime.AddHours(-1);
            if (nextMeetingReminder > utcNow)
            {
                // The log shows the trigger time in server local time, while the returned value is
                // UTC.
                if (logger.IsEnabled(LogLevel.Information)) logger.LogInformation("Next WM reminder trigger for {Value} at {StartsAt}", entity, nextMeetingReminder.ToLocalTime().ToString("yyyy-MM-dd HH-mm-ss"));
                return nextMeetingReminder;
            }

            return null;
        }

        /// <summary>
        /// Gives the scheduler its starting entity list: records of type 1 or 2 whose reminder time
        /// is still ahead, excluding those whose serialized object says QuickMeeting 1. Records
        /// that fail to parse are logged and left out.
        /// </summary>
        private static List<string> GetAllEntities()
        {
            var res = new List<string>();
            foreach (var stat in SyncGetStatistics((x, y) => y["pv_meeting_type"] == "1" || y["pv_meeting_type"] == "2"))//1 - QuickMeeting, 2 - Scheduled meeting
            {
                try
                {
                    var meetingStartTimeString = stat["startat"];
                    var meetingStartTime = DateTime.ParseExact(meetingStartTimeString, "yyyy-MM-dd HH\\:mm\\:ss", DateTimeFormatInfo.InvariantInfo,
                        DateTimeStyles.AssumeUniversal).ToUniversalTime();

                    // Exclusion rests on the QuickMeeting flag inside pv_meeting_objects, not on
                    // pv_meeting_type.
                    if (meetingStartTime.AddHours(-1) > DateTime.UtcNow && MeetingSerializer.Deserialize(stat["pv_meeting_objects"]).MeetingParams.QuickMeeting != 1)
                        res.Add(stat.GetName());
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            }

            return res;
        }

        /// <summary>
        /// Reads the record again from the cache when fired; a removed record or a reminder time
        /// still ahead ends the call. Otherwise the organizer is mailed first, then each
        /// participant in turn.
        /// </summary>
        private void Trigger(string entity)
        {
            try
            {
                Statistics? stat;
                lock (_stats)
                {
                    if (!_stats.TryGetValue(entity, out stat))
                    {
                        return;
                    }
                }

                var meetingStartTimeString = stat["startat"];
                var meetingStartTime = DateTime.ParseExact(meetingStartTimeString, "yyyy-MM-dd HH\\:mm\\:ss", DateTimeFormatInfo.InvariantInfo,
                    DateTimeStyles.AssumeUniversal);

                meetingStartTime = meetingStartTime.ToUniversalTime();
                if (meetingStartTime.AddHours(-1) > DateTime.UtcNow)
                {
                    //server time changed?
                    //we should not really get it here - just trying to be on the safe side
                    return;
                }

                logger.LogInformation("Triggered WM reminder event for {Value}", entity);

                var meetingObjectString = stat["pv_meeting_objects"];
                if (!string.IsNullOrEmpty(meetingObjectString))
                {
                    var meetingDetails = MeetingSerializer.Deserialize(meetingObjectString);

                    // Wait blocks until each mail is sent; a failure surfaces as an exception
                    // caught below, which also ends the mailing to everyone after that point.
                    SendReminderToParticipant(meetingDetails, stat, meetingDetails.Organizer).Wait();

                    foreach (var p in meetingDetails.Participants)
                    {
                        SendReminderToParticipant(meetingDetails, stat, p).Wait();
                    }
                }
                else
                {
                    logger.LogWarning("'pv_meeting_objects' is empty for meeting: name={Name}, type={Type}, entity={Value}", stat["name"], stat["pv_meeting_type"], entity);
                }

            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Mail only goes to people whose Extension number resolves to an extension DN; anyone else
        /// is skipped without a log entry.
        /// </summary>
        private async Task SendReminderToParticipant(MeetingObj meeting, Statistics stat, ParticipantDetails participant)
        {
            using var targetDN = SOLLAVEX.Configuration.PhoneSystem.Root.GetDNByNumber(participant.Extension);

            if (targetDN is Extension ext)
            {
                
                await SendReminderToParticipant(meeting, stat, participant, participant.Email, ext);
            }
        }

        /// <summary>
        /// With an extension, the template, language override and primary group come from it and
        /// the address becomes its EmailAddress instead of emailToSend; without one, the
        /// system-wide template and the given address are used.
        /// </summary>
        private async Task SendReminderToParticipant(MeetingObj meeting, Statistics stat, ParticipantDetails participant, string emailToSend, Extension? ext)
        {

            logger.LogInformation("Sending WM reminder email to participant {Email}", participant.Email);

            string? lang = null;
            string? grpNumber = null;
            string tpl;
            if (ext != null)
            {
                tpl = _BRIVOLIA.Mail.MailTemplateFuncs.GetMailTemplate(ext, "WEBMEETINGREMINDER");
                emailToSend = ext.EmailAddress;
                lang = ext.GetPropertyValue("LANGUAGE_OVERRIDE");
                grpNumber = ext.GetPrimaryGroup()?.Number;
            }
            else
            {
                tpl = _BRIVOLIA.Mail.MailTemplateFuncs.GetMailTemplate(SOLLAVEX.Configuration.PhoneSystem.Root, "WEBMEETINGREMINDER");
            }

            // Reference comparison: only the very Organizer object keeps the organizer block,
            // which holds for the call made with meetingDetails.Organizer.
            if (meeting.Organizer != participant)
            {
                tpl = _BRIVOLIA.Mail.MailTemplateSender.RemoveMarkedBlock(tpl, "%%IF_ORGANIZER_START%%", "%%IF_ORGANIZER_END%%");
            }

            // Quick meetings drop the mixed block; other meeting types keep it.
            if (stat["pv_meeting_type"] == "1")
            {
                tpl = _BRIVOLIA.Mail.MailTemplateSender.RemoveMarkedBlock(tpl, "%%IF_MIXED_START%%", "%%IF_MIXED_END%%");
            }

            if (string.IsNullOrEmpty(stat["numbertocall"]))
            {
                tpl = MailTemplateSender.RemoveMarkedBlock(tpl, "%%IF_EXTERNALNUMBER_PRESENT_START%%", "%%IF_EXTERNALNUMBER_PRESENT_END%%");
            }

            if (string.IsNullOrEmpty(meeting.MeetingParams.Note))
            {
                tpl = MailTemplateSender.RemoveMarkedBlock(tpl, "%%IF_MEETING_NOTES_START%%", "%%IF_MEETING_NOTES_END%%");
            }

            if (!string.IsNullOrEmpty(participant.Extension))
            {
                var url = GetWebMeetingUrls(stat, "join", participant.Key);
            }

            // The two-links block is always removed.
            tpl = MailTemplateSender.RemoveMarkedBlock(tpl, "%%IF_TWO_LINKS_START%%", "%%IF_TWO_LINKS_END%%");

            string dummy = "";
            // Placeholders are resolved through GetParameter; the ref value is not used
            // afterwards.
            var m = _BRIVOLIA.Mail.MailTemplateSender.PrepareMessage(SafeXDocument.Parse(tpl), x => GetParameter(x, meeting, stat, participant, lang), emailToSend, out dummy);
            m.GroupNumber = grpNumber;

            await mailSenderService.SendMailAsync(m);
        }

        /// <summary>
        /// Maps a template placeholder to its value for this meeting and recipient; unknown
        /// placeholders and any exception give "". The start time uses the full date and time
        /// pattern "F" in the culture chosen for lang.
        /// </summary>
        private static string GetParameter(string prm, MeetingObj meeting, Statistics stat, ParticipantDetails participant, string? lang)
        {
            try
            {
                if (prm == "%%MEETINGTITLE%%") return meeting.MeetingParams.MeetingTitle;
                if (prm == "%%STARTTIME%%") return meeting.MeetingParams.MeetingStart.ToString("F", _BRIVOLIA.Mail.MailTemplateFuncs.GetMyCulture(lang));
                if (prm == "%%NOTES%%") return meeting.MeetingParams.Note;
                if (prm == "%%DURATION%%") return meeting.MeetingParams.MeetingDuration.ToString();
                if (prm == "%%ORGANIZERNAME%%") return meeting.Organizer.Name;
                if (prm == "%%ORGANIZEREMAIL%%") return meeting.Organizer.Email;
                if (prm == "%%OPENLINK%%") return GetWebMeetingUrls(stat, "open", meeting.OpenLink).Item1;
                if (prm == "%%PARTICIPANTNAME%%") return participant.Name;
                if (prm == "%%JOINURL%%") return GetWebMeetingUrls(stat, "join", participant.Key).Item1;
                if (prm == "%%JOINURL2%%") return GetWebMeetingUrls(stat, "join", participant.Key).Item2;
                if (prm == "%%CONFERENCEID%%") return stat["pin"];
                if (prm == "%%EXTERNALNUMBER%%") return stat["numbertocall"];
                if (prm == "%%INTERNALNUMBER%%")
                {
                    // Number of the first conference place extension, or "" when there is none.
                    using var cp = SOLLAVEX.Configuration.PhoneSystem.Root.GetConferencePlaceExtensions().ExtractFirstOrDefault();
                    return cp?.Number ?? "";
                }
            }
            catch
            {
            }

            return "";
        }


        public static (string, string) GetWebMeetingUrls(Statistics? stat, string method, string key)
        {
            var version = SOLLAVEX.Configuration.PhoneSystem.Root.GetParameterValue("WEBMEETING_VERSION");
            if (stat != null)
            {
                stat.Content.TryGetValue("pv_version", out version);
            }

            if (version != null && int.TryParse(version, out var v) && v >= 12)
            {
                // The method is not part of the path in this branch: open and join links differ
                // only by the key passed in.
                var extAddress = SOLLAVEX.Configuration.PhoneSystem.Root.GetParameterValue("WEB_ROOT_EXT_SEC")+ $"meet/{key}";
                var locAddress = SOLLAVEX.Configuration.PhoneSystem.Root.GetParameterValue("WEB_ROOT_LOCAL_SEC") + $"meet/{key}";

                if (extAddress == locAddress)
                {
                    return (extAddress, null);
                }

                return (extAddress, locAddress);
            }
            else
            {
                return ($"https://{WebMeetingFqdn}/{method}/{key}", null);
            }
        }

        /// <summary>
        /// Read fresh on every access; a missing parameter logs an error each time and returns
        /// null, which then shows up inside the old-style link.
        /// </summary>
        public static string? WebMeetingFqdn
        {
            get
            {
                var fqdn = SOLLAVEX.Configuration.PhoneSystem.Root.GetParameterValue("WEBMEETING_FQDN");
                if (fqdn == null)
                {
                    Log.Error("WEBMEETING_FQDN parameter is not specified");
                }

                return fqdn;
            }
        }

        
    }
}
