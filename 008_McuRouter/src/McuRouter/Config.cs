/*
 * Exposes the bridge's settings as static properties filled from a string-keyed parameter table.
 * Init fixes the platform paths and the extension-to-MIME map and builds the logger, so it must
 * run before Load. Load rebuilds the logger and takes a snapshot of most values, falling back to
 * built-in defaults when a parameter is missing or unparseable. Expression-bodied properties
 * instead re-read the table on every access, so they see updates without a reload.
 * WritePbxConfigAsync updates the local table first and then pushes the change through
 * MyPhoneConnector.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using NLog;
using GenericUtilsNet;

namespace McuRouter
{
    public static class Config
    {
        public static readonly string GatewayServiceName = "BRIVOLIAGatewayService";

        private const bool DEBUG_MYPHONE = false;
        /// <summary>
        /// Static logger, created when the type first loads. It only writes anywhere once
        /// InitLogger has installed a configuration.
        /// </summary>
        private static readonly NLog.Logger MyLog = NLog.LogManager.GetCurrentClassLogger() ;
        public static readonly int HTTP_TIMEOUT = 30; // In Seconds

        public static SaltString PortalSaltString { get; private set; } = new SaltString("<PORTAL_SALT>");
        public static SaltString MeetingIdSaltString { get; private set; } = new SaltString("<MEETING_ID_SALT>");
        public static SaltString SessionIdSaltString { get; private set; } = new SaltString("<SESSION_ID_SALT>");
        
        /// <summary>
        /// The two NLog targets are rebuilt and replaced on every InitLogger call. Each call
        /// installs a whole new configuration, so a second call never stacks duplicate targets.
        /// </summary>
        private static NLog.Targets.ColoredConsoleTarget LogConsoleTarget;

        private static NLog.Targets.FileTarget LogFileTarget;

        /// <summary>
        /// Maps the numeric SYSTEMLOGGINGLEVEL onto NLog levels. Values 4 to 6 all become Trace.
        /// Any value outside 0 to 6 falls to Debug, so 9 or -1 both give Debug.
        /// </summary>
        private static NLog.LogLevel GetNLogLevel() => LogLevel switch
        {
            6 => NLog.LogLevel.Trace,
            5 => NLog.LogLevel.Trace,
            4 => NLog.LogLevel.Trace,
            3 => NLog.LogLevel.Debug,
            2 => NLog.LogLevel.Info,
            1 => NLog.LogLevel.Warn,
            0 => NLog.LogLevel.Off,
            _ => NLog.LogLevel.Debug,
        };

        /// <summary>
        /// Builds a complete logging configuration and swaps it in. It depends on LogDirectory
        /// already being set, which is why Init assigns the paths before calling it. Load calls it
        /// again so that a changed logging level takes effect.
        /// </summary>
        private static void InitLogger()
        {
            // The level is read once per call, so later changes to the parameter need another
            // InitLogger call to apply.
            NLog.LogLevel level = GetNLogLevel();
            var NLogConfig = new NLog.Config.LoggingConfiguration();
            // Create console target
            LogConsoleTarget = new NLog.Targets.ColoredConsoleTarget()
            {
                Name = "console",
                Layout = "${longdate}|${level:uppercase=true}|${logger}|${message} ${exception:format=Message,StackTrace}"
            };
            // Create file target
            LogFileTarget = new NLog.Targets.FileTarget
            {
                Name = "file",
                Layout = LogConsoleTarget.Layout,
                FileName = LogDirectory + "BRIVOLIAWebMeeting.log",
                ArchiveFileName = LogDirectory + "Backup" + Path.DirectorySeparatorChar + "${date:yyyyMMdd}" +
                                  Path.DirectorySeparatorChar + "BRIVOLIAWebMeeting.{#}.log",
                ArchiveEvery = NLog.Targets.FileArchivePeriod.Day,
                ArchiveNumbering = NLog.Targets.ArchiveNumberingMode.Date,
                MaxArchiveFiles = 7,
                ArchiveDateFormat = "yyyy-MM-dd.HHmmss"
            };
            // Rules for mapping loggers to targets            
            NLogConfig.AddTarget(LogConsoleTarget);
            // Each AddRule below appends one rule. The Filters.Add calls that follow it use
            // LoggingRules.Last() to reach the rule just added, so the filters must stay directly
            // after their AddRule.
            NLogConfig.AddTarget(LogFileTarget);

            // CONSOLE RULES

            NLogConfig.AddRule(level, NLog.LogLevel.Fatal, LogConsoleTarget, "*");

            var filter1 = new NLog.Filters.ConditionBasedFilter()
            {
                Action = NLog.Filters.FilterResult.Ignore,
                Condition = "equals('${logger}','MyPhoneClient')",
            };
            // Messages from the logger named MyPhoneClient are dropped from the console output.
            NLogConfig.LoggingRules.Last().Filters.Add(filter1); // The first rule will be the console rule
            // Any logger whose name contains the ASP.NET Core namespace prefix is also dropped,
            // which keeps framework chatter out of the console.
            var filter2 = new NLog.Filters.ConditionBasedFilter()
            {
                Action = NLog.Filters.FilterResult.Ignore,
                Condition = "contains('${logger}', 'Microsoft.AspNetCore.')",
            };
            NLogConfig.LoggingRules.Last().Filters.Add(filter2); // The first rule will be the console rule



            // FILE RULES

            NLogConfig.AddRule(level, NLog.LogLevel.Fatal, LogFileTarget, "*");

            // MyPhone Client is just TOOO noisy, so we suppress all its messages
            var filter11 = new NLog.Filters.ConditionBasedFilter()
            {
                Action = NLog.Filters.FilterResult.Ignore,
                Condition = "equals('${logger}','MyPhoneClient')",
            };
            // The file rule gets the same two Ignore filters as the console rule, so both outputs
            // suppress the same loggers.
            NLogConfig.LoggingRules.Last().Filters.Add(filter11);
            var filter12 = new NLog.Filters.ConditionBasedFilter()
            {
                Action = NLog.Filters.FilterResult.Ignore,
                Condition = "contains('${logger}', 'Microsoft.AspNetCore.')",
            };
            NLogConfig.LoggingRules.Last().Filters.Add(filter12);

            // Setting the default action to Log means a message that no Ignore filter matches is
            // still written, rather than being decided by the library's default.
            foreach (var nconfig in NLogConfig.LoggingRules)
            {
                nconfig.FilterDefaultAction = NLog.Filters.FilterResult.Log;
            }

            // Assigning the configuration activates it for every logger, including MyLog.
            NLog.LogManager.Configuration = NLogConfig;

            MyLog.Info("LogFile={0} Level={1}", LogDirectory, level);
        }


        public static JObject Json { get; private set; }
        public static List<string> SupportedLanguages { get; private set; }

        /// <summary>
        /// Read on every access. An empty stored value yields the empty default, so the result is
        /// never null here.
        /// </summary>
        public static string PbxFacilityId => ReadPbxConfigNotEmpty("FACILITYID", "");
        public static string PbxVersion => GenericUtilsNet.StaticVersion.FileVersion.ToString();
        public static string PbxErrorEmail => ReadPbxConfig("PBXERRORMAIL", "");

        public static string RecordingFileServer { get; private set; }
        public static int MaxMeetingDurationHours { get; private set; }
        public static int RecordingDaysToKeep { get; private set; }

        public static string SmtpHost { get; private set; }
        public static string SmtpMailFrom { get; private set; }
        public static bool SmtpSecure { get; private set; }
        public static string SmtpUsername { get; private set; }
        public static string SmtpPassword { get; private set; }

        public static int McuMonitorRefresh { get; private set; }

        public static int BitrateDefault { get; private set; }
        public static string[] VideoFormat { get; private set; }
        public static string VideoFormatDefault { get; private set; }

        public static JArray EmptyDocuments { get; private set; }
        public static string DefaultTimezone { get; private set; }

        public static string CompanyName { get; private set; }
        /// <summary>
        /// Read on every access. GetLogoUrl uses it and treats an empty string as no custom logo.
        /// </summary>
        public static string CompanyLogo => ReadPbxConfig("COMPANY_LOGO", "");
        public static int PortalDaysDelete { get; private set; }

        public static string BaseDirectory { get; private set; }
        public static string GCloudAuthFile { get; private set; }
        public static string SetupDirectory { get; private set; }

        /// <summary>
        /// Both LogLevel and LogLevelClient read the same parameter. A stored 0 counts as unset
        /// under the NotEmpty rule, so it yields 3.
        /// </summary>
        public static int LogLevel => ReadPbxConfigNotEmpty("SYSTEMLOGGINGLEVEL", 3);
        public static int LogLevelClient => ReadPbxConfigNotEmpty("SYSTEMLOGGINGLEVEL", 3);
        public static int LogDays => ReadPbxConfig("WMCM_LOG_DAYS", 7);
        public static bool IsWindows { get; private set; }
        public static bool IsLinux { get; private set; }

        public static int WebSocketTimeout { get; private set; }
        public static int WebSocketKeepAlive { get; private set; }
        public static int WebSocketReconnectDelay { get; private set; }
        public static int WebSocketServiceTimeout { get; private set; }

        /// <summary>
        /// Like the other expression-bodied settings, this reads the parameter table on each access
        /// instead of being cached by Load.
        /// </summary>
        public static int McuConnectionMaxTimeout => ReadPbxConfigNotEmpty("WMCM_MCU_CONNECTION_MAX_TIMEOUT", 30);

        public static string McuPassword => ReadPbxConfigNotEmpty("WMCM_MCU_PASSWORD", "");

        public static int McuManagerPort { get; private set; }

        public static string Version { get; set; }
        public static string McuManagerPassword { get; private set; }

        public static JObject DbConfig { get; private set; }

        public static int ERPRequestTimeout { get; private set; }

        public static string ConverterPassword { get; private set; }
        public static int ConverterMaxTries { get; private set; }
        public static string ConverterProfileLow { get; private set; }
        public static string ConverterProfileMedium { get; private set; }
        public static string ConverterProfileHigh { get; private set; }
        public static int ConverterPort { get; private set; }
        public static int ConverterTimeout { get; private set; }
        public static JArray ConverterErrorNotify { get; private set; }

        public static string LogDirectory { get; private set; }
        public static string DefaultLogoUrl { get; private set; }
        public static int MaxUploadSize { get; set; }
        public static string MainIp { get; private set; }
        public static int StatsDaysToKeep { get; private set; }
        public static int EventsDaysToKeep { get; private set; }
        public static bool ErpEnabled { get; private set; }
        public static int ConverterDistanceMultiplier { get; private set; }
        public static int ConverterFreeSlotsMultiplier { get; private set; }

        public static bool TestKite { get; private set; }

        public static int KiteRoomSize { get; private set; }
        public static string AppStoreIos { get; private set; }
        public static string PlayStoreAndroid { get; private set; }
        public static int WebMeetingVersion => ReadPbxConfigNotEmpty("WEBMEETING_VERSION", 12);
        public static string PdfFqdn { get; private set; }
        public static bool EnableMcuManager { get; private set; }
        public static bool EnableScheduler { get; private set; }

        public static string StorageUrl { get; private set; }
        public static int StorageRequestTimeout { get; private set; }
        public static string ErpBaseUrl { get; private set; }
        public static string ErpPassword { get; private set; }
        public static string ErpUserName { get; private set; }

        public static string RecordingsGoogleBucketName { get; set; }
        public static string DocumentsGoogleBucketName { get; set; }

        public static double McuScoreMultiplierSelected { get; private set; }
        public static double McuScoreMultiplierDistance { get; private set; }
        public static double McuScoreMultiplierParticipants { get; private set; }
        public static double McuScoreMultiplierNetworkLoad { get; private set; }
        public static double McuScoreMultiplierCpu { get; private set; }
        public static double McuScoreHealthMax { get; private set; }
        public static double McuScoreLocationMax { get; private set; }
        public static bool EventDbLogging { get; private set; }
        public static bool RedirectToApp { get; private set; }
        public static string MeetingNotFoundRedirectUrl { get; private set; }
        public static string DocumentsFileServer { get; private set; }
        public static string UnsupportedBrowserRedirectUrl { get; private set; }
        public static bool ModerateParticipantsAllMeetings { get; private set; }
        public static Dictionary<string, string> AllowedContentType { get; private set; }
        public static List<string> BlockedExtensions { get; private set; }

        /// <summary>
        /// The int literal selects the int overload, so the stored value is parsed as an integer
        /// and then widened to double.
        /// </summary>
        public static double UrlCloakingCookieDuration => ReadPbxConfigNotEmpty("WMCM_URL_CLOAKING_COOKIE_DURATION", 43200);
        public static string UrlCloakingPbxMinVersion => ReadPbxConfigNotEmpty("WMCM_URL_CLOAKING_PBX_MIN_VERSION", "16.0.6.0");

        public static int McuStatusInterval { get; private set; }

        public static bool StackDriverEnable { get; private set; }

        public static Dictionary<int, JObject> BitrateProfiles { get; private set; }
        public static int BitrateProfilesDefault { get; private set; }
        public static Dictionary<int, string> BitrateProfilesMcu { get; private set; }
        public static int ChatServerSessionDuration { get; private set; }

        public static bool IsCloud { get; private set; }

        public static string StoragePassword { get; private set; }
        public static string StorageServerUrl { get; private set; }
        public static bool UploadDocumentsToStorageServer { get; private set; }

        /// <summary>
        /// The WebMeeting Router used to connect the WebMeeting users with their meetings in different MCUs.
        /// Only hosts in the vendor's domain are accepted; anything else falls back to the default router.
        /// </summary>
        public static string McuRouterFqdn => Check3CXDomain(ReadPbxConfigNotEmpty("WEBMEETING_ROUTER", "wmr.vendor.example"));
        /// <summary>
        /// Compares the lower-cased name against the expected domain suffix with an ordinal match.
        /// Any other host logs an error and returns the built-in router name. A matching value is
        /// returned with its original casing.
        /// </summary>
        private static string Check3CXDomain(string fqdn)
        {
            if (!fqdn.ToLowerInvariant().EndsWith(".vendor.example", StringComparison.Ordinal))
            {
                Config.MyLog.Error("Invalid WebMeeting Router detected, use default");
                return "wmr.vendor.example";
            }
            return fqdn;
        }

        public static string McuOnBoardPsk => ReadPbxConfigNotEmpty("WEBMEETING_MCU_PSK", "");

        /// <summary>
        /// Without the NotEmpty rule, a stored 0 and a missing value both give 0.
        /// </summary>
        public static int McuOnBoardConfiguration => ReadPbxConfig("WEBMEETING_ONBOARD", 0);

        /// <summary>
        /// WEBMEETING_ONBOARD values: Manual (0) uses the router's media servers of the zone.
        /// </summary>
        public static class OnBoardMcuConfiguation
        {
            public const int Manual = 0;
        }

        public static MyPhoneConnector MyPhoneConnector { get; set; }

        public static string OnBoardMcuCommand => ReadPbxConfig("WMCM_MCU_REQUEST", "");
        /// <summary>
        /// When the parameter is absent or unreadable, a minimal placeholder HTML page is served as
        /// the fallback.
        /// </summary>
        public static string ClientIndexHtml => ReadPbxConfig("WEBMEETING_INDEX", "<!doctype html><html><head></head><h2><body>WebMeeting Not Available</h2></body></html>");
        public static string ClientIndexHtmlDebug => ReadPbxConfig("WEBMEETING_INDEX_DEBUG", "");
        public static JObject ClientIndexHtmlOnBoard => ReadPbxConfig("WEBMEETING_INDEX_ONBOARD", new JObject());
        public static int WebSocketReadTimeout { get; private set; }
        public static int OfflineMcuRestartAfterSeconds { get; private set; }
        public static int DataWriterFlushTime { get; private set; }

        public static string WebMeetingZone => ReadPbxConfigNotEmpty("WEBMEETING_ZONE", "");
        public static string ApiChallenge => ReadPbxConfig("WMCM_MCU_CHALLENGE", "");
        public static string ApiKey => ReadPbxConfig("WEBMEETING_APIKEY", "");
        public static bool WebMeetingDebug => ReadPbxConfig("WEBMEETING_DEBUG", false);
        public static string ConferenceMainNumber => ReadPbxConfig("CONFERENCEMAINNUMBER", "");
        public static string DialCodeConfGateway => ReadPbxConfig("DIALCODECONFGATEWAY", "");
        public static string OnBoardMcuVersionUrl { get; set; }
        public static string TempAudioFilesDirectory { get; internal set; }
        /// <summary>
        /// These call limits come from the table on every read. Units follow the parameter names,
        /// for example 10800 seconds.
        /// </summary>
        public static int MaxCallDurationSeconds => ReadPbxConfig("MAXCALLDURATION", 10800);
        public static int MinCallDurationSeconds => ReadPbxConfig("MINCALLDURATION", 7);
        public static int MaxTranscriptLength => ReadPbxConfig("MAXTRANSCRIPTLENGTH", 1000000);

        /// <summary>
        /// Turns the stored logo file path into a site-relative URL. Example: a logo at the path
        /// C:\app\wwwroot\img\my logo.png gives a directory split on wwwroot into C:\app\ and \img.
        /// That becomes /img, plus my%20logo.png, for /img/my%20logo.png.
        /// </summary>
        public static string GetLogoUrl()
        {
            // An empty parameter means no custom logo, so control falls through to DefaultLogoUrl.
            if (CompanyLogo != "")
            {
                try
                {
                    // The path is used only to separate the directory from the file name. Nothing
                    // here checks that the file exists.
                    FileInfo f = new FileInfo(CompanyLogo);
                    // Check if we are in dev or production
                    string rootFolder = CompanyLogo.Contains("Interface") ? "Interface" : "wwwroot";
                    // Relative
                    return f.DirectoryName.Split(rootFolder)[1].Replace(@"\", "/") + "/" + System.Net.WebUtility.UrlEncode(f.Name).Replace("+", "%20");

                }
                catch { }
            }
            return DefaultLogoUrl;
        }

        /// <summary>
        /// Each ReadPbxConfig overload is chosen by the static type of its default argument, and
        /// every one swallows exceptions and returns that default instead of throwing.
        /// </summary>
        public static JArray ReadPbxConfig(string paramName, JArray defaultValue = null)
        {
            try { return JArray.Parse(PbxParametersTable.Get(paramName)); }
            catch { }
            return defaultValue;
        }

        /// <summary>
        /// Parses only the exact pattern year-month-day hour:minute:second in invariant culture.
        /// AssumeUniversal on its own returns a local-kind time, so ToUniversalTime converts it
        /// back to a UTC-kind value. Any other format gives defaultValue.
        /// </summary>
        public static DateTime ReadPbxConfig(string paramName, DateTime defaultValue = default)
        {
            DateTime ret;
            try
            {
                ret = DateTime.ParseExact(PbxParametersTable.Get(paramName), "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal);
                ret = ret.ToUniversalTime();
            }
            catch { return defaultValue; }
            return ret;
        }

        /// <summary>
        /// A null or zero-length array counts as unset. So the stored text "[]" and a parse failure
        /// both return defaultValue.
        /// </summary>
        public static JArray ReadPbxConfigNotEmpty(string paramName, JArray defaultValue = null)
        {
            JArray ret = ReadPbxConfig(paramName, defaultValue);
            if (ret == null || ret.Count == 0) return defaultValue;
            return ret;
        }

        public static JObject ReadPbxConfig(string paramName, JObject defaultValue = null)
        {
            try { return JObject.Parse(PbxParametersTable.Get(paramName)); }
            catch { }
            return defaultValue;
        }

        /// <summary>
        /// An object with no properties, such as the stored text "{}", counts as unset and yields
        /// defaultValue.
        /// </summary>
        public static JObject ReadPbxConfigNotEmpty(string paramName, JObject defaultValue = null)
        {
            JObject ret = ReadPbxConfig(paramName, defaultValue);
            if (ret == null || ret.Count == 0) return defaultValue;
            return ret;
        }

        /// <summary>
        /// Turns a JSON object with numeric keys into an int-keyed map. For example, a key of
        /// "1000" whose value is an object becomes entry 1000. One non-numeric key or one
        /// non-object value throws and replaces the whole result with defaultValue, so a partial
        /// map is never returned.
        /// </summary>
        public static Dictionary<int, JObject> ReadPbxConfig(string paramName, Dictionary<int, JObject> defaultValue = null)
        {
            Dictionary<int, JObject> ret = new Dictionary<int, JObject>();
            try
            {
                JObject j = JObject.Parse(PbxParametersTable.Get(paramName));
                foreach (var pairs in j)
                {
                    // The explicit cast to JObject throws when a value is a string or a number.
                    // Indexer assignment keeps the last value if two keys convert to the same int.
                    ret[Convert.ToInt32(pairs.Key)] = (JObject)pairs.Value;
                }
            }
            catch
            {
                ret = defaultValue;
            }
            return ret;
        }

        public static Dictionary<int, JObject> ReadPbxConfigNotEmpty(string paramName, Dictionary<int, JObject> defaultValue = null)
        {
            Dictionary<int, JObject> ret = ReadPbxConfig(paramName, defaultValue);
            if (ret == null || ret.Count == 0) return defaultValue;
            return ret;
        }

        /// <summary>
        /// Same shape as the JObject map reader. Each value is cast to string, so the stored text
        /// {"1000":"low"} gives entry 1000 mapped to "low". Scalar numbers become their text, and
        /// an object or array value makes the whole read fall back to defaultValue.
        /// </summary>
        public static Dictionary<int, string> ReadPbxConfig(string paramName, Dictionary<int, string> defaultValue = null)
        {
            Dictionary<int, string> ret = new Dictionary<int, string>();
            try
            {
                JObject j = JObject.Parse(PbxParametersTable.Get(paramName));
                foreach (var pairs in j)
                {
                    ret[Convert.ToInt32(pairs.Key)] = (string)pairs.Value;
                }
            }
            catch
            {
                ret = defaultValue;
            }
            return ret;
        }

        public static Dictionary<int, string> ReadPbxConfigNotEmpty(string paramName, Dictionary<int, string> defaultValue = null)
        {
            Dictionary<int, string> ret = ReadPbxConfig(paramName, defaultValue);
            if (ret == null || ret.Count == 0) return defaultValue;
            return ret;
        }

        /// <summary>
        /// Empty text returns the default before conversion. Non-numeric text such as "12abc", or a
        /// number outside the int range, makes Convert throw and also yields defaultValue.
        /// </summary>
        public static int ReadPbxConfig(string paramName, int defaultValue = 0)
        {
            try
            {
                if (string.IsNullOrEmpty(PbxParametersTable.Get(paramName))) return defaultValue;

                return Convert.ToInt32(PbxParametersTable.Get(paramName));
            }
            catch { }
            return defaultValue;
        }

        /// <summary>
        /// Zero is treated as unset. So a parameter read through this variant can never be set to
        /// 0: a stored "0" returns defaultValue.
        /// </summary>
        public static int ReadPbxConfigNotEmpty(string paramName, int defaultValue = 0)
        {
            int ret = ReadPbxConfig(paramName, defaultValue);
            if (ret == 0) return defaultValue;
            return ret;
        }

        public static double ReadPbxConfig(string paramName, double defaultValue = 0)
        {
            try { return Convert.ToDouble(PbxParametersTable.Get(paramName)); }
            catch { }
            return defaultValue;
        }

        /// <summary>
        /// As with the int variant, a stored 0 or 0.0 is replaced by defaultValue.
        /// </summary>
        public static double ReadPbxConfigNotEmpty(string paramName, double defaultValue = 0)
        {
            double ret = ReadPbxConfig(paramName, defaultValue);
            if (ret == 0) return defaultValue;
            return ret;
        }

        /// <summary>
        /// Returns the table's value unchanged, so an empty stored string stays empty. An
        /// exception from the table, or a value held as null, yields defaultValue.
        /// </summary>
        public static string ReadPbxConfig(string paramName, string defaultValue = "")
        {
            // a parameter the phone system holds without a value reads as the default
            try { return PbxParametersTable.Get(paramName) ?? defaultValue; }
            catch { }
            return defaultValue;
        }

        /// <summary>
        /// Both null and the empty string count as unset.
        /// </summary>
        public static string ReadPbxConfigNotEmpty(string paramName, string defaultValue = "")
        {
            string ret = ReadPbxConfig(paramName, defaultValue);
            if (string.IsNullOrEmpty(ret)) return defaultValue;
            return ret;
        }

        /// <summary>
        /// Accepts the words true and false in any letter case first, then integers, where 0 is
        /// false and any other number is true. For example, "yes" fails both and returns
        /// defaultValue. If the table lookup throws, x stays empty, so both conversions fail and
        /// defaultValue is returned.
        /// </summary>
        public static bool ReadPbxConfig(string paramName, bool defaultValue = false)
        {
            string x = "";
            try { x = PbxParametersTable.Get(paramName); }
            catch (Exception)
            { }
            try
            {
                // A null string from the table converts to false here, not to defaultValue.
                return Convert.ToBoolean(x);
            }
            catch { }
            try
            {
                return Convert.ToBoolean(Convert.ToInt32(x));
            }
            catch { }

            return defaultValue;
        }

        /// <summary>
        /// Reads a JSON array as integers. For example, the text "[1,2]" gives {1,2}, while
        /// "[1,\"a\"]" fails on the second element and returns the whole defaultValue.
        /// </summary>
        public static int[] ReadPbxConfig(string paramName, int[] defaultValue)
        {
            try
            {
                return JArray.Parse(PbxParametersTable.Get(paramName)).Select(jv => (int)jv).ToArray();
            }
            catch { }
            return defaultValue;
        }

        /// <summary>
        /// Each element is cast to string, so numbers in the array become their text. A nested
        /// object or array element makes the whole read fall back to defaultValue.
        /// </summary>
        public static string[] ReadPbxConfig(string paramName, string[] defaultValue)
        {
            try
            {
                return JArray.Parse(PbxParametersTable.Get(paramName)).Select(jv => (string)jv).ToArray();
            }
            catch { }
            return defaultValue;
        }


        /// <summary>
        /// The local table is updated before the notification is sent. If Send fails, the local
        /// value has already changed. MyPhoneConnector must be assigned before this is called.
        /// </summary>
        public static async Task WritePbxConfigAsync(string paramName, string value)
        {
            PbxParametersTable.Update(paramName, value);
            MyPhone.Notifications.WmBridgeParameters p = new MyPhone.Notifications.WmBridgeParameters();
            // The message carries exactly one name/value pair per call.
            p.Parameters.Add(new MyPhone.Notifications.Param { Name = paramName, Value = value });
            var result = await MyPhoneConnector.Send(p);
            MyLog.Debug(result);
        }

        public static async Task WritePbxConfigAsync(string paramName, JObject value)
        {
            // The JSON is serialized compactly with Formatting.None, then passed through the
            // string overload, so it reaches the table as text that ReadPbxConfig can parse back.
            string v = value.ToString(Newtonsoft.Json.Formatting.None);
            await WritePbxConfigAsync(paramName, v);
        }

        public static async Task WritePbxConfigAsync(string paramName, JArray value)
        {
            string v = value.ToString(Newtonsoft.Json.Formatting.None);
            await WritePbxConfigAsync(paramName, v);

        }

        /// <summary>
        /// Must run before Load. It fixes the platform and every path and creates the logger, which
        /// needs LogDirectory.
        /// </summary>
        public static void Init()
        {
            IsLinux = RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
            IsWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
            // On Windows, the trailing separator is trimmed so that the joins below do not produce
            // doubled separators. Other platforms use the Bin folder of the app data root.
            BaseDirectory = IsWindows ? AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) : PathUtils.GetAppDataBinPath();
            // GetFullPath resolves the ".." segment, so the setup folder becomes a sibling of Bin.
            // For example, C:\App\Bin gives C:\App\setup.
            SetupDirectory = Path.GetFullPath(BaseDirectory + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + "setup");
            GCloudAuthFile = SetupDirectory + Path.DirectorySeparatorChar + "gcloud-webmeeting.json";
            DefaultLogoUrl = "https://wmr-cdn.vendor.example/static/img/logo.png";
            LogDirectory = Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Logs") + Path.DirectorySeparatorChar;
            TempAudioFilesDirectory = "/tmp/wmb";
            // The Linux defaults above are assigned first. The check runs before InitLogger, so an
            // unsupported platform throws before any logging is set up.
            if (!IsWindows && !IsLinux)
                throw new Exception("Unsupported Operative System");

            if (IsWindows)
            {
                // Windows overrides the Linux defaults using environment variables. The log path
                // keeps its trailing backslash, which InitLogger's concatenation relies on.
                LogDirectory = Environment.GetEnvironmentVariable("ProgramData") + "\\BRIVOLIA\\Instance1\\Data\\Logs\\";
                TempAudioFilesDirectory = Environment.GetEnvironmentVariable("TEMP") + Path.DirectorySeparatorChar + "wmb";
            }
            InitLogger();

            Version = "1.0.0.0";

            // Keys are lower-case extensions without the dot. The default string comparer is
            // case-sensitive, so a lookup with "PDF" does not match.
            AllowedContentType = new Dictionary<string, string>()
            {
                { "pdf", "application/pdf" },
                { "png",  "image/png" },
                { "gif", "image/gif" },
                { "jpg", "image/jpeg" },
                { "jpeg", "image/jpeg" },
                { "bmp", "image/bmp" }
            };
        }


        /// <summary>
        /// Re-reads most settings into the cached properties. Each assignment keeps its built-in
        /// default when the parameter is missing, unparseable, or empty or zero under the NotEmpty
        /// rule.
        /// </summary>
        public static void Load()
        {
            // Load log levels
            InitLogger();
            // Timeouts in this group use NotEmpty reads, so 0 cannot be configured and falls back
            // to the default shown.
            WebSocketTimeout = ReadPbxConfigNotEmpty("WMCM_WEBSOCKET_TIMEOUT", 10000);
            WebSocketKeepAlive = ReadPbxConfigNotEmpty("WMCM_WEBSOCKET_KEEPALIVE", 5000);
            WebSocketReconnectDelay = ReadPbxConfigNotEmpty("WMCM_WEBSOCKET_RECONNECTDELAY", 10000);
            WebSocketServiceTimeout = ReadPbxConfigNotEmpty("WMCM_WEBSOCKET_SERVICE_TIMEOUT", 60000);
            WebSocketReadTimeout = ReadPbxConfigNotEmpty("WMCM_WEBSOCKET_READ_TIMEOUT", 30000);
            // A stored 0 and a missing value both end up as 0 here.
            OfflineMcuRestartAfterSeconds = ReadPbxConfigNotEmpty("WMCM_OFFLINE_MCU_RESTART_AFTER_SECONDS", 0);
            // Always reset to empty on every Load. It is not read from the table.
            RecordingFileServer = "";
            MaxMeetingDurationHours = ReadPbxConfigNotEmpty("WMCM_MEETING_MAX_DURATION_HOURS", 20);
            RecordingDaysToKeep = ReadPbxConfigNotEmpty("WMCM_RECORDING_DAYSTOKEEP", 7);
            StatsDaysToKeep = ReadPbxConfigNotEmpty("WMCM_STATS_DAYSTOKEEP", 7);
            EventsDaysToKeep = ReadPbxConfigNotEmpty("WMCM_EVENTS_DAYSTOKEEP", 7);

            McuMonitorRefresh = ReadPbxConfigNotEmpty("WMCM_MCU_MONITOR_REFRESH", 1);
            // The parameter is in megabytes, with a default of 64.
            MaxUploadSize = ReadPbxConfigNotEmpty("WMCM_MAX_UPLOAD_SIZE_MB", 64);

            // Rebuilt on every Load as three fixed whiteboard documents, each with a file name, a
            // hash name, a URL and a byte size.
            EmptyDocuments = new JArray(
                new JObject(
                    new JProperty("filename", "Empty document.pdf"),
                    new JProperty("hashname", "bba0ea747e3c8572ed4ac5ca02efb420.pdf"),
                    new JProperty("url_whiteboard", "https://wmr-cdn.vendor.example/static/whiteboard/bba0ea747e3c8572ed4ac5ca02efb420.pdf"),
                    new JProperty("size", 1349)),
                new JObject(
                    new JProperty("filename", "Empty dotted document.pdf"),
                    new JProperty("hashname", "a8564839c3168641cce8193b4be05f71.pdf"),
                    new JProperty("url_whiteboard", "https://wmr-cdn.vendor.example/static/whiteboard/a8564839c3168641cce8193b4be05f71.pdf"),
                    new JProperty("size", 5521)),
                new JObject(
                    new JProperty("filename", "Chalk Board.pdf"),
                    new JProperty("hashname", "54b80fc0c31198bb143d13a259470437.pdf"),
                    new JProperty("url_whiteboard", "https://wmr-cdn.vendor.example/static/whiteboard/54b80fc0c31198bb143d13a259470437.pdf"),
                    new JProperty("size", 1003872))
                );

            // The built-in profiles are keyed by bitrate code, with exactly one marked as the
            // default. They are assigned first so that the reads below can use them as fallbacks.
            BitrateProfiles = new Dictionary<int, JObject> {
                { 1000, new JObject( new JProperty("label", "Low Bandwidth"), new JProperty("res", "LowVideoBandwidth"), new JProperty("default", false) ) },
                { 1100, new JObject( new JProperty("label", "Balanced"), new JProperty("res", "BalancedVideoBandwidth"), new JProperty("default", true) ) },
                { 1200, new JObject( new JProperty("label", "Quality"), new JProperty("res", "QualityVideoBandwidth"), new JProperty("default", false) ) }
            };

            BitrateProfilesDefault = 1100;

            // Maps the same bitrate codes onto the quality names used by the MCU. The keys must
            // match those in BitrateProfiles.
            BitrateProfilesMcu = new Dictionary<int, string>
            {
                { 1000, "low" },
                { 1100, "med" },
                { 1200, "high" }
            };

            SupportedLanguages = new List<string>() { "en", "it", "es", "fr", "de", "ru", "pt", "zh", "el", "pl" };
            // A stored profile object replaces the built-in map entirely. The two are not merged.
            BitrateProfiles = ReadPbxConfigNotEmpty("WMCM_BITRATE_PROFILES", BitrateProfiles);
            BitrateProfilesDefault = BitrateProfiles.Where(kv => kv.Value["default"]?.Type == JTokenType.Boolean && (bool)kv.Value["default"]).Select(kv => kv.Key).DefaultIfEmpty(BitrateProfilesDefault).First();
            BitrateProfilesMcu = ReadPbxConfigNotEmpty("WMCM_BITRATE_PROFILES_MCU", BitrateProfilesMcu);
            // The built-in list is converted to a JArray so it can serve as the array fallback,
            // and the result is converted back to a list of strings.
            SupportedLanguages = ReadPbxConfigNotEmpty("WMCM_SUPPORTED_LANGUAGES", JArray.FromObject(SupportedLanguages.ToArray())).ToObject<List<string>>();
            MeetingNotFoundRedirectUrl = ReadPbxConfigNotEmpty("WMCM_MEETING_NOT_FOUND_REDIRECT_URL", "");
            UnsupportedBrowserRedirectUrl = ReadPbxConfigNotEmpty("WMCM_UNSUPPORTED_BROWSER_REDIRECT_URL", "https://wmr-cdn.vendor.example/static/notsupported/202005201636/index.html");
            McuScoreMultiplierSelected = ReadPbxConfigNotEmpty("WMCM_MCU_SCORE_MULTIPLIER_SELECTED", 1.0);
            McuScoreMultiplierDistance = ReadPbxConfigNotEmpty("WMCM_MCU_SCORE_MULTIPLIER_DISTANCE", 5.0);
            McuScoreMultiplierParticipants = ReadPbxConfigNotEmpty("WMCM_MCU_SCORE_MULTIPLIER_PARTICIPANTS", 1);
            McuScoreMultiplierNetworkLoad = ReadPbxConfigNotEmpty("WMCM_MCU_SCORE_MULTIPLIER_NETWORKLOAD", 2);
            McuScoreMultiplierCpu = ReadPbxConfigNotEmpty("WMCM_MCU_SCORE_MULTIPLIER_CPU", 3);
            // These three secrets fall back to fixed built-in strings when their parameters are
            // empty.
            ConverterPassword = ReadPbxConfigNotEmpty("WMCM_CONVERTER_PASSWORD", "<CONVERTER_PASSWORD>");
            McuManagerPassword = ReadPbxConfigNotEmpty("WMCM_MCUMANAGER_PASSWORD", "<MCUMANAGER_PASSWORD>");
            StoragePassword = ReadPbxConfigNotEmpty("WMCM_STORAGE_PASSWORD", "<STORAGE_PASSWORD>");
            // Must run after the multipliers are read. With the defaults 3, 2 and 1, the result is
            // 66*3 + 66*2 + 66*1 = 396.
            McuScoreHealthMax = 66.0 * McuScoreMultiplierCpu + 66.0 * McuScoreMultiplierNetworkLoad + 66.0 * McuScoreMultiplierParticipants;
            // With the defaults 1 and 5, this gives 100*1 + 100*5 = 600.
            McuScoreLocationMax = 100.0 * McuScoreMultiplierSelected + 100.0 * McuScoreMultiplierDistance;
            ConverterMaxTries = ReadPbxConfigNotEmpty("WMCM_CONVERTER_MAX_TRIES", 3);
            ConverterPort = ReadPbxConfigNotEmpty("WMCM_CONVERTER_PORT", 61443);
            ConverterTimeout = ReadPbxConfigNotEmpty("WMCM_CONVERTER_TIMEOUT", 30);
            ConverterProfileLow = ReadPbxConfigNotEmpty("WMCM_CONVERTER_PROFILE_LOW", "atsc_480p_30");
            ConverterProfileMedium = ReadPbxConfigNotEmpty("WMCM_CONVERTER_PROFILE_MEDIUM", "atsc_720p_30");
            ConverterProfileHigh = ReadPbxConfigNotEmpty("WMCM_CONVERTER_PROFILE_HIGH", "atsc_1080p_30");
            // Reset to an empty array on every Load, so any earlier contents are discarded.
            ConverterErrorNotify = new JArray();
            ConverterDistanceMultiplier = ReadPbxConfigNotEmpty("WMCM_CONVERTER_DISTANCE_MULTIPLIER", 3);
            ConverterFreeSlotsMultiplier = ReadPbxConfigNotEmpty("WMCM_CONVERTER_FREESLOTS_MULTIPLIER", 1);

            McuManagerPort = ReadPbxConfigNotEmpty("WMCM_MCUMANAGER_PORT", 60443);
            McuStatusInterval = ReadPbxConfigNotEmpty("WMCM_MCU_STATUS_INTERVAL", 10000);
            AppStoreIos = ReadPbxConfigNotEmpty("WMCM_APPSTORE_IOS", "https://itunes.apple.com/app/brivolia-webmeeting/id1039756959");
            PlayStoreAndroid = ReadPbxConfigNotEmpty("WMCM_PLAYSTORE_ANDROID", "https://play.google.com/store/apps/details?id=org.sollavex.webmeeting");
            // This is the plain bool reader, so unparseable text keeps the default true. A stored
            // 0 or false turns the feature off.
            EnableMcuManager = ReadPbxConfig("WMCM_ENABLE_MCUMANAGER", true);
            EnableScheduler = ReadPbxConfig("WMCM_ENABLE_SCHEDULER", true);


            DataWriterFlushTime = ReadPbxConfigNotEmpty("WMCM_DATA_WRITER_FLUSH_TIME", 500);
            UploadDocumentsToStorageServer = ReadPbxConfig("WMCM_UPLOAD_DOCUMENTS_TO_STORAGE", false);
            // This is the plain string reader, so a stored empty string stays empty instead of
            // taking a default.
            StorageServerUrl = ReadPbxConfig("WMCM_STORAGE_SERVER_URL", "");
            StorageRequestTimeout = ReadPbxConfigNotEmpty("WMCM_STORAGE_REQUEST_TIMEOUT", 30000);
            // The built-in list holds lower-case extensions without dots. A non-empty stored array
            // replaces it completely.
            BlockedExtensions = ReadPbxConfigNotEmpty("WMCM_BLOCKED_EXTENSIONS", new JArray("ade", "adp", "apk", "bat", "cab", "chm", "cmd", "com", "cpl", "dll", "dmg", "exe", "hta", "ins", "isp", "jar", "js", "jse", "lib", "lnk", "mde", "msc", "msi", "msp", "mst", "nsh", "pif", "scr", "sct", "shb", "sys", "vb", "vbe", "vbs", "vxd", "wsc", "wsf", "wsh", "php")).ToObject<List<String>>();
            // Writes the whole parameter table to the log at Trace level after every reload.
            MyLog.Trace(PbxParametersTable.Dump());
        }
    }
}
