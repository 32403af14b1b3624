/*
 * Builds the process-wide shared state at startup and exposes it through static properties. These
 * cover persisted lists for media servers, meetings, converters, routing, storage, usage,
 * schedules, server tables and uploaded files, plus managers for the media, converter and storage
 * channels. InitAsync must run first: it wires each list to the phone system's config store
 * through SMLoad and SMSaveAsync, loads most of them, and starts the API handler and the audio
 * transcode queue. It ends with ResetAsync, which closes every meeting and clears the runtime
 * lists. LoadRemoteServicesAsync is the data source each manager calls to learn which remote
 * servers it should hold.
 */
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Threading;
using System.Threading.Tasks;
using WebMeetingBridge.ClusterManager;

namespace McuRouter
{
    public static class SM
    {
        public static CancellationTokenSource TokenSource { get; private set; } = new CancellationTokenSource();
        private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();

        public static SharedMemoryMcu Mcus { get; private set; }
        public static SharedMemoryMeeting Meetings { get; private set; }
        public static SharedMemoryDiagnosticMeeting DiagnosticMeetings { get; private set; }
        public static SharedMemoryConverter Converters { get; private set; }
        public static SharedMemoryRouter Router { get; private set; }
        public static SharedMemoryStorage Storages { get; private set; }
        public static SharedMemoryMeetingUsage MeetingUsage { get; private set; }
        public static SharedMemoryConverterSchedule ConverterSchedule { get; private set; }
        public static SharedMemoryUploadedFile UploadedFiles { get; private set; }
        public static OpenLinkCounter OpenLinkCounter { get; private set; }
        public static McuManager McuManager { get; private set; }
        public static ConverterManager ConverterManager { get; private set; }
        public static StorageManager StorageManager { get; private set; }
        public static McuTable McuTable { get; private set; }
        public static McuTable McuOnBoardTable { get; private set; }

        private static JObject SMLoad(string name) 
        {
            // The list name doubles as the config key. A missing key yields an empty object, so
            // the first start loads an empty list.
            return Config.ReadPbxConfig(name, new JObject());
        }

        private async static Task<bool> SMSaveAsync(string name, JObject jo)
        {
            // Returns true whenever the awaited write finishes without throwing.
            await Config.WritePbxConfigAsync(name, jo);
            return true;
        }

        public static async Task InitAsync()
        {
            // Create a shared memory datastore to hold all MCU and Meeting status

            Mcus = new SharedMemoryMcu("WMCM_SM_MCUS")
            {
                SaveOverride = SMSaveAsync,
                LoadOverride = SMLoad
            };

            // Mcus above is not loaded here, so it starts empty on every run. The lists below are
            // loaded and then saved straight back, which writes the loaded state to the store
            // again.
            Meetings = new SharedMemoryMeeting("WMCM_SM_MEETINGS")
            {
                SaveOverride = SMSaveAsync,
                LoadOverride = SMLoad
            };

            await Meetings.LoadFromFile();
            Meetings.SaveToFile();

            Converters = new SharedMemoryConverter("WMCM_SM_CONVERTERS")
            {
                SaveOverride = SMSaveAsync,
                LoadOverride = SMLoad
            };

            await Converters.LoadFromFile();
            Converters.SaveToFile();

            Storages = new SharedMemoryStorage("WMCM_SM_STORAGE")
            {
                SaveOverride = SMSaveAsync,
                LoadOverride = SMLoad
            };

            // Storages is created without loading, and Router is loaded without the save-back.
            // ResetAsync clears Router before startup ends.
            Router = new SharedMemoryRouter("WMCM_SM_ROUTER")
            {
                SaveOverride = SMSaveAsync,
                LoadOverride = SMLoad
            };
            await Router.LoadFromFile();

            MeetingUsage = new SharedMemoryMeetingUsage("WMCM_SM_MEETINGUSAGE")
            {
                SaveOverride = SMSaveAsync,
                LoadOverride = SMLoad
            };
            await MeetingUsage.LoadFromFile();
            MeetingUsage.SaveToFile();

            ConverterSchedule = new SharedMemoryConverterSchedule("WMCM_SM_CONVERTERSCHEDULE")
            {
                SaveOverride = SMSaveAsync,
                LoadOverride = SMLoad
            };
            await ConverterSchedule.LoadFromFile();
            ConverterSchedule.SaveToFile();

            McuTable = new McuTable("WMCM_MCU_LIST")
            {
                SaveOverride = SMSaveAsync,
                LoadOverride = SMLoad
            };
            await McuTable.LoadFromFile();
            McuTable.SaveToFile();

            McuOnBoardTable = new McuTable("WMCM_MCU_ONBOARD_LIST")
            {
                SaveOverride = SMSaveAsync,
                LoadOverride = SMLoad
            };
            await McuOnBoardTable.LoadFromFile();
            McuOnBoardTable.SaveToFile();

            UploadedFiles = new SharedMemoryUploadedFile("WMCM_SM_UPLOADEDFILE")
            {
                SaveOverride = SMSaveAsync,
                LoadOverride = SMLoad
            };
            await UploadedFiles.LoadFromFile();
            UploadedFiles.SaveToFile();

            // These objects do not need to be saved in the config file

            DiagnosticMeetings = new SharedMemoryDiagnosticMeeting("");

            // DiagnosticMeetings, which has an empty name and no load or save hooks, and this
            // counter live only in memory.
            OpenLinkCounter = new OpenLinkCounter();

            // Initialize remote service managers that monitor changes in shared memory

            McuManager = new McuManager("mcu", "/meetingchannel/v2", Mcu.GetMcuUrl)
            {
                DataProviderOverride = LoadRemoteServicesAsync
            };

            // The managers do not read the lists themselves. Each one calls
            // LoadRemoteServicesAsync with its service name ("mcu", "converter" or "storage") to
            // get the set of servers it should hold.
            ConverterManager = new ConverterManager("converter", "/converterchannel")
            {
                DataProviderOverride = LoadRemoteServicesAsync
            };

            StorageManager = new StorageManager("storage", "/storagechannel")
            {
                DataProviderOverride = LoadRemoteServicesAsync
            };

            // Resets the stored MCU request to an empty value.
            await Config.WritePbxConfigAsync("WMCM_MCU_REQUEST", "");

            // Generates the on-board pre-shared key only when none is configured, so an existing
            // key survives restarts. LoadRemoteServicesAsync hands this key to on-board servers as
            // their secret.
            if (string.IsNullOrEmpty(Config.McuOnBoardPsk))
                await Config.WritePbxConfigAsync("WEBMEETING_MCU_PSK", CMUtils.GeneratePsk());

            ApiHandler.Start();

            AudioTranscodeQueue.Start();

            // Reset runs last, after the managers exist and the services have started, because it
            // calls McuManager.UpdateAsync and sends a notification to the phone system.
            await ResetAsync();
        }

        /// <summary>
        /// A callback function for the remote service manager that will monitor the changes in 
        /// shared memory and create/destroy the remote service object
        /// </summary>
        private static async Task<JObject> LoadRemoteServicesAsync(string svcName)
        {
            switch (svcName)
            {
                case "mcu":
                    JObject jo;
                    // Mode 1 uses only on-board servers. Each enabled row from the on-board table
                    // gets the shared key as "secret" and "cloud" set to false, and disabled rows
                    // are left out. Any other mode passes the whole McuTable unchanged.
                    if (Config.McuOnBoardConfiguration == 1) // no cloud, only onboard TP
                    {
                        jo = new JObject();
                        var onBoardTable = await McuOnBoardTable.ToJsonConvertibleAsync();
                        foreach (var item in onBoardTable)
                        {
                            McuRow mcuR = new McuRow((JObject)item.Value);

                            if (mcuR.Enabled)
                            {
                                item.Value["secret"] = Config.McuOnBoardPsk;
                                item.Value["cloud"] = false;
                                jo[item.Key] = item.Value;
                            }
                        }
                    }
                    else
                        jo = await McuTable.ToJsonConvertibleAsync();
                    return jo;
                case "converter":
                    return Config.ReadPbxConfig("WMCM_CONVERTER_LIST", new JObject());
                case "storage":
                    // Storage is a single built entry taken from the configured URL, keyed by its
                    // host, with id 1 and enabled set to true. The URL is forced to https first,
                    // so a URL without a port yields port 443. With uploads to a storage server
                    // turned off, the manager gets an empty set of storage servers.
                    if (Config.UploadDocumentsToStorageServer)
                    {
                        Uri uri = new Uri(CMUtils.ForceUrlWithHttps(Config.StorageServerUrl));
                        JObject jos = new JObject();
                        jos.Add(uri.Host, new JObject {
                            {"id", 1 },
                            {"host",uri.Host },
                            {"port", uri.Port },
                            {"name", "Storage Server" },
                            { "enabled", true },
                            { "country", "" },
                            { "countryname", "" },
                            { "cityname", "" },
                            { "latitude", null },
                            { "longitude", null },
                            { "ip", "" },
                            { "version", "" },
                            { "manualgeo", false },
                            { "zone", Config.WebMeetingZone }
                        });
                        return jos;
                    }
                    else
                        return new JObject();
                default:
                    // return an empty dictionary
                    return new JObject();
            }
        }

        /// <summary>
        /// Clears all known MCUs and all known meetings
        /// </summary>
        public static async Task ResetAsync()
        {
            // Every stored meeting is force-closed first, while the meeting list still holds it,
            // and only then are the lists cleared.
            var activeMeetings = await Meetings.GetAll();
            if (activeMeetings.Count > 0)
            {
                foreach (MeetingData meetingData in activeMeetings)
                {
                    await Meetings.ForceCloseMeeting(meetingData, null, default(DateTime));
                }
            }
            // The server list, the meetings and McuTable are all cleared before the McuManager
            // refresh, so the refresh runs on emptied tables. The refresh is skipped if the
            // manager has not started.
            await Mcus.Clear(true);
            await Meetings.Clear();
            await McuTable.Clear();

            if (McuManager.Started)
                await McuManager.UpdateAsync();

            // Routing entries that point meetings at servers are dropped as well.
            await Router.Clear();

            MyPhone.Notifications.MeetingStateNotifications notification = new MyPhone.Notifications.MeetingStateNotifications();
            // Sends a meeting-state notification to the phone system once the reset is done; the
            // reply is only logged.
            var rsp = await Config.MyPhoneConnector.Send(notification);
            MyLog.Info(rsp);
        }
    }
}
