/*
 * Holds one border controller's stored settings and its live connection in a single object guarded
 * by SyncRoot. Load fills the settings from a stored record using the F_ field keys. Edit writes a
 * model back to that record and copies it into memory only after the store accepts it.
 * GenerateConfig combines the current settings with phone-system parameters to produce the
 * controller's config text. RunTimeData holds the latest SBCConnection, and its presence alone
 * decides HasConnection and Status. Pack takes a snapshot for the management screens, and
 * DelayedNotification and CancelNotification share one CancellationTokenSource so a pending action
 * can be called off before its delay ends.
 */
using ExtensionUtils;
using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.SBC
{
    /// <summary>
    /// Pairs a value as it was before a change with the value after it; both are typed as object,
    /// so one pair type can carry any kind of setting.
    /// </summary>
    public class Setting
    {
        public readonly object OldValue;
        public readonly object NewValue;


        public Setting(object ov, object nv)
        {
            OldValue = ov;
            NewValue = nv;
        }
    }
    /// <summary>
    /// One instance per controller; the private setters are written only in the constructors, or
    /// under SyncRoot in Load and Edit.
    /// </summary>
    public class SBC
    {
        /// <summary>
        /// Key of the stored record, read from the "__name" field; it also forms the last segment
        /// of ProvisionLink.
        /// </summary>
        public string Name { get; private set; } = string.Empty;
        /// <summary>
        /// Read from the "link" field of the record, not from "__name".
        /// </summary>
        public string DisplayName { get; private set; } = "";

        public int ID { get; private set; }
        public string Description { get; private set; }
        public string Password { get; private set; }
        public int AudioPort { get; private set; }

        public int LogFileSize { get; private set; }

        public SbcConfig.Security Security { get; private set; }
        public SbcConfig.LogLevel LogLevel { get; private set; }
        public bool PassiveServerIsEnabled { get; private set; }
        public string PassiveServer { get; private set; }
        /// <summary>
        /// Read from the phone-system parameter on every access, so a changed web root shows up
        /// without reloading the controller.
        /// </summary>
        public string Link { get { return SOLLAVEX.Configuration.PhoneSystem.Root.GetParameterValue("WEB_ROOT_EXT_SEC"); } }
        /// <summary>
        /// Built fresh on each access; for example, a Name of branch1 gives Link followed by
        /// "sbc/branch1".
        /// </summary>
        public string ProvisionLink { get { return Link + "sbc/" + Name; } }
        public bool Legacy { get; private set; }
        public string Host { get; private set; }
        public bool SecureOnly { get; private set; }
        /// <summary>
        /// True only while RunTimeData is non-null; Status and PackStatus take their up/down state
        /// from this alone.
        /// </summary>
        public bool HasConnection { get { return RunTimeData != null; } }
        public DateTime? LastActivityChange { get; private set; }
        public DateTime? LastConnect { get; private set; }
        public DateTime? LastDisconnect { get; private set; }

        public IPAddress PublicIP { get; private set; }
        public IPAddress LocalIP { get; private set; }
        public string LocalIPv4 => LocalIP?.MapToIPv4().ToString();
        public string PublicIPv4 => PublicIP?.MapToIPv4().ToString();

        public bool IsOutOfDate { get; set; }

        // Connection info runtime data
        private SBCConnection Connection;
        /// <summary>
        /// Source for the pending delayed notification; each DelayedNotification call replaces it,
        /// and its continuation sets it back to null.
        /// </summary>
        private CancellationTokenSource Token;
        /// <summary>
        /// The lock makes each swap of the connection exclusive with Pack and ToString, which read
        /// it under the same lock; Monitor is re-entrant, so reading it inside those locked methods
        /// does not deadlock.
        /// </summary>
        public SBCConnection RunTimeData
        {
            get
            {
                lock (SyncRoot)
                {
                    return Connection;
                }
            }

            set
            {
                lock (SyncRoot)
                {
                    Connection = value;
                }
            }
        }

        public string Status
        {
            get
            {
                if (!HasConnection)
                    return "Down";
                return "Up";
            }
        }

        public Group Group { get; set; }

        /// <summary>The controller's stored record with its group field set from Group, to be saved in a batch.</summary>
        public Statistics Record()
        {
            var stat = PhoneSystem.Root.CreateStatistics("S_SBC", Name);
            stat[F_GROUP] = ((DN)Group)?.Number;
            return stat;
        }

        public string PhoneMAC { get; set; }

        public string PhoneUser { get; set; }

        public bool IsRouterPhone { get { return !string.IsNullOrEmpty(PhoneMAC); } }

        /// <summary>
        /// Builds the anonymous object shown on the management screens; devices is passed straight
        /// to PackStatus as the agent count. Holding SyncRoot keeps the settings and the connection
        /// from changing while the object is built.
        /// </summary>
        public object Pack(uint devices)
        {
            lock (SyncRoot)
            {
                // The connection is read once, so every connection-based field below comes from
                // the same SBCConnection.
                var c = RunTimeData;
                return new
                {
                    Id = Name,
                    Name = DisplayName,
                    Host = PublicIPv4 ?? "",
                    Type = "SBC",
                    RegisterOkTime = LastConnect.HasValue ? LastConnect.Value.ToString("o") : "",
                    RegisterFailedTime = LastDisconnect.HasValue ? LastDisconnect.Value.ToString("o") : "",
                    CanBeDeleted = true,
                    Number = c?.Version?.ToString() ?? "",
                    SimCalls = c?.Calls ?? 0,
                    RegisterSentTime = "",
                    ExternalNumber = "",
                    AudioPort,
                    LogFileSize,
                    Security,
                    LogLevel,
                    PassiveServerIsEnabled,
                    PassiveServer,
                    SbcId = ID,
                    Password,
                    Description,
                    Link,
                    ProvisionLink,
                    PublicIP = PublicIPv4 ?? "",
                    LocalIP = LocalIP?.ToString() ?? "",
                    Version = c?.GetVersion() ?? "",
                    Secure = (c != null && c.TcpSecure && c.UdpSecure),
                    OS = c?.OS  ?? "",
                    OutOfDate = IsOutOfDate,
                    Status = SBCConnection.PackStatus(this, c, devices),
                    Legacy,
                    Group = ((DN)Group)?.Number,
                    PhoneMac = PhoneMAC
                };
            }
        }

        /// <summary>
        /// Returns "-" when no time is known, otherwise the time since from; 1 day 2 h 3 min 4 s
        /// gives "1.02:03:04". It subtracts from UtcNow, so from must be UTC, which ToDatetime
        /// produces.
        /// </summary>
        public static string CalcElapsed(DateTime? from)
        {
            if (!from.HasValue)
                return "-";
            return (DateTime.UtcNow - from.Value).ToString(@"d\.hh\:mm\:ss");
        }

        /// <summary>
        /// Builds the INI-style text the controller reads. Passing false for password leaves out
        /// the Password line. Phone-system parameters are read at call time, so the text follows
        /// the current system settings.
        /// </summary>
        public string GenerateConfig(bool password = true)
        {
            var b = new StringBuilder(2048);
            b.AppendLinuxLine("# Automatically generated SBC config file.");
            b.AppendLinuxLine("# This file is rewritten on every restart so don't try to edit it.");
            b.AppendLinuxLine();

            b.AppendLinuxLine("[General]");
            b.AppendLinuxLine("ReconnectInterval=5 # seconds");
            b.AppendLinuxLine("PrintStatsInterval=60 # seconds");
            b.AppendLinuxLine("FailoverInterval=120 # seconds");
            b.AppendLinuxLine("GiveupTimeout=300 # seconds");
            b.AppendLinuxLine("Hash=1");
            b.AppendLinuxLine();

            b.AppendLinuxLine("[Log]");
            b.AppendLinuxLine("#Type=file\t# optional: cout, cerr, file (default), syslog (only for Linux)");
            // Written with the same names StringToLogLevel reads back; for example, Medium becomes
            // DEBUG.
            b.AppendLinuxLine("Level=" + SbcConfig.ConfigToString(LogLevel) + "\t# optional: NONE, CRIT, ERR, WARNING, NOTICE, INFO, DEBUG, STACK, VERBOSE");
            b.AppendLinuxLine("#Resip=ERR\t# optional: same as Level");
            b.AppendLinuxLine("#File=");
            // LogFileSize is written in megabytes, so a stored 100 gives "Size=100M".
            b.AppendLinuxLine($"Size={LogFileSize}M      # limit file size (up to 4G): 0 - no limit, nU - n units (G for gigabytes, M for megabytes, K for kilobytes)");
            b.AppendLinuxLine();
            b.AppendLinuxLine("[Bridge/123456]");
            b.AppendLinuxLine("ID=123456");
            if (password)
                b.AppendLinuxLine("Password=\"" + Password + "\"     # must match SBC's password set in the MC");
            b.AppendLinuxLine("SecurityMode=" + SbcConfig.ConfigToString(Security) + " # 0 - TCP, 1 - TLS");
            b.AppendLinuxLine("TunnelAddr=" + SOLLAVEX.Configuration.PhoneSystem.Root.GetParameterValue(ParameterDefinitions.PbxPublicIp.Name) + " # remote BRIVOLIA Tunnel TCP address");
            // A second tunnel address appears only when the passive server is enabled; otherwise
            // the controller gets a single TunnelAddr.
            if (PassiveServerIsEnabled)
                b.AppendLinuxLine("TunnelAddr2=" + PassiveServer + " # remote BRIVOLIA Tunnel TCP address");
            // GetSetting falls back to 5090 here, and to 5060 for the SIP port below, when those
            // parameters are unset or empty.
            b.AppendLinuxLine("TunnelPort=" + GetSetting("TNL_CLIENT_LISTEN_PORT", "5090") + " # remote TCP port (default: 5090)");
            b.AppendLinuxLine("PbxSipIP=" + SOLLAVEX.Configuration.PhoneSystem.Root.GetParameterValue("SIPDOMAIN"));
            b.AppendLinuxLine("PbxSipPort=" + GetSetting("SIPPORT", "5060"));
            b.AppendLinuxLine("LocalSipAddr=0.0.0.0    # 0.0.0.0 to auto detect on start");
            b.AppendLinuxLine("LocalSipPort=5060");
            // The RTP range starts at AudioPort, and its count is written as the fixed value 64.
            b.AppendLinuxLine($"FirstRtpPort={AudioPort}");
            b.AppendLinuxLine("NumRtpPorts=64");
            b.AppendLinuxLine("ProvLink=" + ProvisionLink);
            b.AppendLinuxLine();
            b.AppendLinuxLine("# End of BRIVOLIA SBC config file");
            return b.ToString();
        }

        /// <summary>
        /// A null value and an empty value both give default_value; for example, an unset SIPPORT
        /// gives "5060".
        /// </summary>
        internal static string GetSetting(string name, string default_value)
        {
            var v = SOLLAVEX.Configuration.PhoneSystem.Root.GetParameterValue(name);
            if (string.IsNullOrEmpty(v))
                return default_value;
            return v;
        }

        /// <summary>
        /// Field keys of the stored controller record used by Load and Edit; DisplayName is stored
        /// under "link", while Name is stored under "__name".
        /// </summary>
        public const string F_ID = "id";
        public const string F_NAME = "__name";
        public const string F_DISPLAY = "link";
        public const string F_LINK = "__name";
        public const string F_DESC = "description";
        public const string F_PASS = "password";
        public const string F_LEGACY = "legacy";
        public const string F_CONFIG = "pv_pushcfg";
        public const string F_GROUP = "pv_owner_group";
        public const string F_PHONE = "pv_phone_mac";
        public const string F_USER = "pv_phone_user";
        public const string F_LOGGING = "pv_log_level";
        public const string F_LOG_SIZE = "pv_log_size";
        public const string F_SEC = "pv_sec_mode";
        public const string F_AUDIO_PORT = "pv_rtp_first";
        public const string F_RTP_PORTS = "Pv_rtp_num";
        public const string F_PASSIVE_ENABLE = "pv_failover_enable";
        public const string F_PASSIVE_SERVER = "pv_failover_ip";
        public const string F_ACTIVE = "active";
        public const string F_CHANGED = "changed";
        public const string F_PUBLIC = "public";
        public const string F_LOCAL = "local";
        public const string F_DISCONNECTED = "pv_last_disconnect";
        public const string F_CONNECTED = "pv_last_connect";
        public const string F_HOST = "host";
        public const string F_SECONLY = "secure";

        /// <summary>
        /// Guards the settings, Connection and Token; it is taken re-entrantly by the property
        /// accessors inside Pack, Load and ToString.
        /// </summary>
        private readonly object SyncRoot = new object();
        private readonly ILogger logger;

        /// <summary>
        /// Loads the stored settings first; a null conn leaves Connection null, so the controller
        /// starts as Down.
        /// </summary>
        public SBC(ILogger logger, Statistics sbc, SbcRuntimeData conn)
        {
            this.logger = logger;
            Load(sbc);

            if (conn != null)
                Connection = new SBCConnection(conn, this);
        }

        /// <summary>
        /// The link argument becomes Name and name becomes DisplayName, matching how Load maps
        /// "__name" and "link". Ports, security and addresses keep their type defaults (0, TCP,
        /// null) until Load runs.
        /// </summary>
        public SBC(ILogger logger, int id, string name, string description, string password, string link, Group group, string phoneMac, string phoneOwner)
        {
            this.logger = logger;
            ID = id;
            Name = link;
            DisplayName = name;
            Description = description;
            Password = password;
            Group = group;
            PhoneMAC = phoneMac;
            PhoneUser = phoneOwner;
        }

        /// <summary>
        /// Replaces every setting from the record under SyncRoot, so readers never see a
        /// half-loaded controller. Empty numeric fields fall back to the SbcConfig defaults, but a
        /// non-numeric value makes int.Parse throw.
        /// </summary>
        internal void Load(Statistics s)
        {
            lock (SyncRoot)
            {
                // ID comes from the record object's hash code, not from a stored field.
                ID = s.GetHashCode();
                Name = s[F_NAME];
                DisplayName = s[F_DISPLAY];
                Description = s[F_DESC];
                Password = s[F_PASS];
                Group = GetGroupByNumber(s[F_GROUP]);
                PhoneMAC = s[F_PHONE];
                PhoneUser = s[F_USER];

                // For example, an empty audio-port field uses "20000" and gives 20000.
                AudioPort = int.Parse(string.IsNullOrEmpty(s[F_AUDIO_PORT]) ? SbcConfig.DefaultAudioPort : s[F_AUDIO_PORT]);
                LogFileSize = int.Parse(string.IsNullOrEmpty(s[F_LOG_SIZE]) ? SbcConfig.DefaultLogFileSize : s[F_LOG_SIZE]);
                Security = (SbcConfig.Security)int.Parse(string.IsNullOrEmpty(s[F_SEC]) ? SbcConfig.DefaultSecurity : s[F_SEC]);
                LogLevel = SbcConfig.StringToLogLevel(string.IsNullOrEmpty(s[F_LOGGING]) ? SbcConfig.DefaultLogLevel : s[F_LOGGING]);
                // Only the exact string "1" enables the passive server; "0", "true" or empty leave
                // it off.
                PassiveServerIsEnabled = !string.IsNullOrEmpty(s[F_PASSIVE_ENABLE]) && s[F_PASSIVE_ENABLE] == "1";
                PassiveServer = s[F_PASSIVE_SERVER];

                Host = s[F_HOST];
                SecureOnly = s[F_SECONLY] == "1";
                Legacy = s[F_LEGACY] == "1";

                LastActivityChange = ToDatetime(s[F_CHANGED]);
                LastConnect = ToDatetime(s[F_CONNECTED]);
                LastDisconnect = ToDatetime(s[F_DISCONNECTED]);

                // An empty or unparseable address leaves the previous value in place, so a reload
                // never clears a known IP.
                if (IPAddress.TryParse(s[F_PUBLIC], out IPAddress ip))
                    PublicIP = ip;
                if (IPAddress.TryParse(s[F_LOCAL], out ip))
                    LocalIP = ip;

                // Formatting this object calls ToString, which takes SyncRoot again; re-entrancy
                // lets that happen while the lock is held here.
                logger.LogDebug("Init SBC: {State}", this);
            }
        }
        /// <summary>
        /// Null or empty gives null. A number that resolves to a DN other than a Group also gives
        /// null, through the as cast.
        /// </summary>
        public static Group GetGroupByNumber(string groupdn)
        {
            if (string.IsNullOrEmpty(groupdn))
                return null;
            else
                return PhoneSystem.Root.GetDNByNumber(groupdn) as Group;
        }

        /// <summary>
        /// Writes the model into the record and commits it with update(). Only a successful commit
        /// changes the in-memory settings, so after a failed save this object still shows the old
        /// values. Name, PhoneMAC and PhoneUser are not touched.
        /// </summary>
        internal bool Edit(Statistics stat, ISbcUpdateModel model)
        {
            stat[F_DISPLAY] = model.Name;
            stat[F_DESC] = model.Description;
            stat[F_PASS] = model.Password;
            stat[F_GROUP] = model.Group;
            stat[F_LOGGING] = SbcConfig.ConfigToString(model.Log);
            stat[F_LOG_SIZE] = model.LogFileSize.ToString();
            stat[F_SEC] = SbcConfig.ConfigToString(model.Security);
            stat[F_AUDIO_PORT] = model.AudioPort.ToString();
            // Booleans and enums are stored as "1"/"0" and numeric strings, the forms Load parses
            // back.
            stat[F_PASSIVE_ENABLE] = SbcConfig.ConfigToString(model.PassiveServerIsEnabled);
            stat[F_PASSIVE_SERVER] = model.PassiveServer;

            if (!stat.update())
                return false;

            lock (SyncRoot)
            {
                // An unknown group number gives a null Group here, even though the number itself
                // was stored.
                this.Group = GetGroupByNumber(model.Group);
                DisplayName = model.Name;
                Description = model.Description;
                Password = model.Password;
                AudioPort = model.AudioPort;
                LogFileSize = model.LogFileSize;
                Security = model.Security;
                LogLevel = model.Log;
                PassiveServerIsEnabled = model.PassiveServerIsEnabled;
                PassiveServer = model.PassiveServer;
            }
            return true;
        }

        /// <summary>
        /// Runs action after delay unless CancelNotification is called first; each call replaces
        /// Token with a new source.
        /// </summary>
        internal void DelayedNotification(TimeSpan delay, Action action)
        {
            lock (SyncRoot)
            {
                Token?.Cancel();
                var cts = new CancellationTokenSource();
                Token = cts;
                // ContinueWith without options runs even when the delay is cancelled, so the
                // IsCancellationRequested check is what keeps a cancelled action from running. The
                // continuation runs on the thread pool through TaskScheduler.Default.
                Task.Delay(delay, cts.Token).ContinueWith(_ =>
                {
                    using (cts)
                    {
                        if (!cts.IsCancellationRequested)
                            action();
                        // Clearing Token before disposal tells CancelNotification that nothing is
                        // pending.
                        lock (SyncRoot)
                        {
                            if (Token == cts)
                                Token = null;
                        }
                    }
                }, TaskScheduler.Default);
            }
        }

        /// <summary>
        /// Cancels the pending delay if there is one that is not already cancelled. The
        /// continuation clears Token under SyncRoot before it disposes the source; a disposed
        /// source is still ignored.
        /// </summary>
        internal void CancelNotification()
        {
            lock (SyncRoot)
            {
                if (Token != null && !Token.IsCancellationRequested)
                {
                    try
                    {
                        Token.Cancel();
                    }
                    catch (ObjectDisposedException)
                    {
                        // nothing to be done here
                    }
                }
            }
        }

        // Helper method to convert timestamp
        public static DateTime? ToDatetime(string timestamp)
        {
            // Reads Unix seconds as UTC; for example, "86400" gives exactly one day after EPOCH.
            // Null or empty gives null, and a non-numeric value makes long.Parse throw.
            if (string.IsNullOrEmpty(timestamp))
                return null;

            long result = long.Parse(timestamp);
            return EPOCH.AddSeconds(result);
        }

        /// <summary>
        /// Start of Unix time with Kind Utc; AddSeconds keeps that Kind, so ToDatetime results are
        /// UTC.
        /// </summary>
        private static readonly DateTime EPOCH = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// The reverse of ToDatetime; the cast drops fractional seconds, so a time 90.7 seconds
        /// after EPOCH gives 90.
        /// </summary>
        private static UInt64 FromDatetime(DateTime utc)
        {
            return (UInt64)(utc - EPOCH).TotalSeconds;
        }

        /// <summary>
        /// Used by the debug log in Load. Holding SyncRoot makes the fields and the UP/DOWN part
        /// come from one consistent moment.
        /// </summary>
        public override string ToString()
        {
            lock (SyncRoot)
            {
                StringBuilder str = new StringBuilder();

                str.Append($"|ID: {ID}|");
                str.Append($"Name: {Name}|");
                str.Append($"DisplayName: {DisplayName}|");
                str.Append($"Group: {Group?.Name}");
                str.Append($"Host: {Host}|");
                str.Append($"SecureOnly: {SecureOnly};");
                str.Append($"LastActivityChange: {LastActivityChange}|");
                str.Append($"LastConnect: {LastConnect}|");
                str.Append($"LastDisconnect: {LastDisconnect}|");

                str.Append($"PublicIP: {PublicIP}|");
                str.Append($"LocalIP: {LocalIP}|");
                if (HasConnection)
                {
                    str.Append("RunTimeConnection: UP|");
                    str.Append($"Version: {RunTimeData?.Version?.ToString() ?? ""}|");
                }
                else
                {
                    str.Append("RunTimeConnection: DOWN|");
                }

                return str.ToString();
            }
        }
    }
}
