/*
 * The phone system's settings that the configuration helpers and the programs read and write by
 * name: parameter objects (a stored name, a description and a typed default) and typed getters and
 * setters over the system parameters, the folders derived from them and a few composite values
 * (address:port pairs, comma-separated lists). Settings that ParameterDefinitions already declares
 * are the same objects here.
 */
using System.Text.Json;
using ExtensionUtils;
using GenericUtilsNet;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;

namespace ConfigurationManagementModel
{
    /// <summary>
    /// Extension methods for typed access to the phone system's stored parameters. Each getter or
    /// setter hands a parameter object (name, description, default) or a bare name to
    /// IPhoneSystem.GetParameter or SetParameter. A few of them turn the stored text into folders,
    /// port numbers, arrays or enum values. Setters that take an IOMTransaction pass it on, so
    /// several changes can be written together.
    /// </summary>
    public static class CustomProperties
    {
        /// <summary>Group property: when the group's subscription ends (a date text).</summary>
        public const string SUBSCRIPTION_EXPIRE_DATE = "SUBSCRIPTION_EXPIRE_DATE";

        /// <summary>DN property: the language that replaces the system language for the DN.</summary>
        public const string LANGUAGE_OVERRIDE = "LANGUAGE_OVERRIDE";

        // hotel services (PMS integration)
        public static readonly StringParameterObj PsHotelServicesGroups = new("HOTELGROUPS", "Extension Groups to consider as hotel rooms", string.Empty);
        /// <summary>
        /// Hotel room services cover the PMS connection (protocol, address, port) and the wake-up
        /// call handling. The port and the timeout default to 0, and the texts default to empty.
        /// </summary>
        public static readonly StringParameterObj PsHotelServicesIntegrationType = new("HOTEL_MODULE_PMS_PROTOCOL", "The PMS Protocol", string.Empty);
        public static readonly StringParameterObj PsHotelServicesIpAddress = new("HOTEL_MODULE_PMS_IP", "The PMS IP address (client or server)", string.Empty);
        public static readonly IntParameterObj PsHotelServicesPort = new("HOTEL_MODULE_PMS_PORT", "The PMS port (client or server)", 0);
        public static readonly IntParameterObj PsHotelServicesNoAnswerTimeout = new("HOTEL_MODULE_WAKE_UP_NO_ANSWER_TIMEOUT", "Seconds to wait for the answer before we treat the call as unsuccessful", 0);
        public static readonly StringParameterObj PsHotelServicesNoAnswerForwarding = new("HOTEL_MODULE_WAKE_UP_NO_ANSWER_FORWARD_EXTENSION", "If guest does not answer the wake-up call, send call to this extension.", string.Empty);

        public static readonly BoolParameterObj PhoneAllowMultiFirmwares = ParameterDefinitions.PhoneAllowMultiFirmwares;

        // backup contents
        public static readonly BoolParameterObj PsBackupBackupPrompts = new("BACKUP_PROMPTS", "Backup prompts", false);
        public static readonly BoolParameterObj PsBackupBackupVoiceMails = new("BACKUP_VOICEMAILS", "Backup voicemails", false);
        public static readonly BoolParameterObj PsBackupBackupRecordings = new("BACKUP_RECORDINGS", "Backup recordings", false);
        public static readonly BoolParameterObj PsBackupBackupCallHistory = new("BACKUP_CALLHISTORY", "Backup call history", false);
        public static readonly BoolParameterObj PsBackupBackupPhoneFirmwares = new("BACKUP_PHONE_FIRMWARES", "Backup phone provisioning and firmwares", false);
        /// <summary>
        /// These three are the backup encryption and rotation settings. BackupRestoreNow writes the
        /// encryption pair through the same shared definitions.
        /// </summary>
        public static readonly BoolParameterObj PsBackupEncryptEnabled = ParameterDefinitions.PsBackupEncryptEnabled;
        public static readonly StringParameterObj PsBackupEncryptPassword = ParameterDefinitions.PsBackupEncryptPassword;
        public static readonly IntParameterObj PsBackupBackupRotationCount = ParameterDefinitions.PsBackupBackupRotationCount;

        // anti hacking
        public static readonly BoolParameterObj PsSecurityDefenseProgram = new("SEC_DEFENSE_PROGRAM", "A list of Blacklisted IP's are downloaded and imported to protect your installation from Malicious Attacks", false);
        /// <summary>
        /// The anti-hacking limits reuse the shared definitions under other names. The green, amber
        /// and red barriers are the security time, retry and barrier settings, in that order.
        /// </summary>
        public static readonly IntParameterObj PsHackAuthRequests = ParameterDefinitions.HackFailedAuth;
        public static readonly IntParameterObj PsHackChallengeRequests = ParameterDefinitions.HackChallengeRequest;
        public static readonly IntParameterObj PsHackBlacklistDuration = ParameterDefinitions.HackBlackList;
        public static readonly IntParameterObj PsHackBarrierGreen = ParameterDefinitions.HackSecurityTime;
        public static readonly IntParameterObj PsHackBarrierAmber = ParameterDefinitions.HackSecurityRetry;
        public static readonly IntParameterObj PsHackBarrierRed = ParameterDefinitions.HackSecurityBarrier;

        // click to call throttling: at most MaxRequestPerPeriod requests in ThrottlePeriodLength seconds
        public static readonly IntParameterObj PsC2cMaxRequestPerPeriod = new("C2C_MAX_REQUEST_PER_PERIOD", "Click to call requests allowed per period", 5);
        /// <summary>
        /// With the defaults, a sixth request within 10 seconds goes over the limit of 5. The
        /// per-session pair below has the same defaults but is private, so it is read only through
        /// its getters.
        /// </summary>
        public static readonly IntParameterObj PsC2cThrottlePeriodLength = new("C2C_THROTTLE_PERIOD_LENGTH", "Click to call throttle period in seconds", 10);
        private static readonly IntParameterObj PsC2cMaxSessionRequestPerPeriod = new("C2C_MAX_SESSION_REQUEST_PER_PERIOD", "Click to call requests allowed per period and session", 5);
        private static readonly IntParameterObj PsC2cSessionThrottlePeriodLength = new("C2C_SESSION_THROTTLE_PERIOD_LENGTH", "Click to call session throttle period in seconds", 10);

        // company directory
        public static readonly StringParameterObj PsCDMExchangeFolders = ParameterDefinitions.CDMExchangeFolders;
        public static readonly StringParameterObj PsCDMExchangeEmailAddresses = ParameterDefinitions.CDMExchangeEmailAddresses;
        public static readonly BoolParameterObj PsCDMLdapReset = new("CDM_LDAP_RESET", "Reload the company directory from LDAP", false);
        public static readonly BoolParameterObj PsCDMSQLReset = new("CDM_SQL_RESET", "Reload the company directory from SQL", false);

        public static readonly StringParameterObj PsDirectSIPLocalDomain = ParameterDefinitions.SipDomain;

        // external line (trunk and bridge) properties
        public static readonly BoolParameterObj GatewayDisableVideo = ParameterDefinitions.DisableVideoCalls;
        public static readonly BoolParameterObj BridgeLineTunnelEnabled = new("REMOTEPBX_TUNNEL", "Reach the remote PBX through its tunnel", false);
        public static readonly StringParameterObj BridgeLineTunnelRemoteAddr = ParameterDefinitions.RemotePbxIP;
        /// <summary>
        /// The remote tunnel port defaults to 5090 when unset. The remote address comes from the
        /// shared remote PBX IP setting.
        /// </summary>
        public static readonly IntParameterObj BridgeLineTunnelRemotePort = new("REMOTEPBX_TUNNEL_PORT", "Tunnel port of the remote PBX", 5090);
        public static readonly StringParameterObj BridgeRemotePbxPrefix = ParameterDefinitions.RemotePbxPrefix;
        public static readonly BoolParameterObj BridgePublish = ParameterDefinitions.RemotePbxPublishInfo;
        public static readonly BoolParameterObj BridgeReceive = ParameterDefinitions.RemotePbxReceiveInfo;
        public static readonly StringParameterObj BridgeReceiveURI = ParameterDefinitions.RemotePbxUri;
        public static readonly StringParameterObj BridgeReceiveExtensions = ParameterDefinitions.RemotePbxUsers;

        /// <summary>
        /// Recordings are kept 30 days by default, and 3 password restore requests are allowed per
        /// 60 minutes. These private settings are reached only through the methods below.
        /// </summary>
        private static readonly IntParameterObj RecordingAutoDeleteDays = new("DELETE_RECS_OLDER_THEN", "Delete recordings older than this amount of days", 30);
        /// <summary>
        /// This is kept as one "address:port" text, so the getter and setter pass it whole, without
        /// splitting.
        /// </summary>
        private static readonly StringParameterObj CDRAddressPort = new("CDR_TCP_SOCKET", "Address:port the call records are sent to", string.Empty);
        private static readonly IntParameterObj RestorePasswordRequestCount = new("RESTORE_PASSWORD_REQUEST_COUNT", "Password restore requests allowed per period", 3);
        private static readonly IntParameterObj RestorePasswordRequestPeriodInMinutes = new("RESTORE_PASSWORD_REQUEST_PERIOD_IN_MINUTES", "Password restore request period in minutes", 60);
        /// <summary>
        /// It is read through DisableValidations below. The default, false, keeps the validations
        /// on.
        /// </summary>
        private static readonly BoolParameterObj DisableValidationsParameter = new("DISABLE_VALIDATIONS", "Skip the validations of imported data", false);
        /// <summary>
        /// This is a bare parameter name, not a parameter object, so it has no default or
        /// description. Only BackupRestoreNow writes it.
        /// </summary>
        private const string RestoreNow = "RESTORE_NOW";

        /// <summary>HIDE_DN_BY_TYPE value (a set of DN types) that hides the system extensions.</summary>
        private const int HiddenSystemDnTypes = 542;

        // network
        public static string GetPublicInterface(this IPhoneSystem ps) => ps.GetParameter(ParameterDefinitions.CMExtInterface);
        public static void SetPublicInterface(this IPhoneSystem ps, string value) => ps.SetParameter(ParameterDefinitions.CMExtInterface, value);
        public static string GetPublicIP(this IPhoneSystem ps) => ps.GetParameter(ParameterDefinitions.DefaultConfiguredPublicIP);
        public static void SetPublicIP(this IPhoneSystem ps, string value) => ps.SetParameter(ParameterDefinitions.DefaultConfiguredPublicIP, value);
        /// <summary>
        /// The STUN switch is stored as a bool. IsStaticIP below reads the same flag.
        /// </summary>
        public static bool GetSTUNDisabled(this IPhoneSystem ps) => ps.GetParameter(ParameterDefinitions.StunDisabled);
        public static void SetSTUNDisabled(this IPhoneSystem ps, bool value) => ps.SetParameter(ParameterDefinitions.StunDisabled, value);

        /// <summary>Without STUN the public address is the configured static one.</summary>
        public static bool IsStaticIP(this IPhoneSystem ps) => ps.GetSTUNDisabled();

        /// <summary>
        /// There are three STUN servers, and each keeps its host and its port in separate settings.
        /// </summary>
        public static string GetSTUNPrimaryHost(this IPhoneSystem ps) => ps.GetParameter(ParameterDefinitions.StunServer);
        public static void SetSTUNPrimaryHost(this IPhoneSystem ps, string value) => ps.SetParameter(ParameterDefinitions.StunServer, value);
        /// <summary>
        /// An unset or non-numeric port reads back as the fallback given in GetPort.
        /// </summary>
        public static int GetSTUNPrimaryPort(this IPhoneSystem ps) => GetPort(ps, ParameterDefinitions.StunPort);
        /// <summary>
        /// The STUN ports are StringParameterObj settings. So the setters write the number as text,
        /// and reading goes through GetPort.
        /// </summary>
        public static void SetSTUNPrimaryPort(this IPhoneSystem ps, int value) => ps.SetParameter(ParameterDefinitions.StunPort, value.ToString());
        public static string GetSTUNSecondaryHost(this IPhoneSystem ps) => ps.GetParameter(ParameterDefinitions.SecondStunServer);
        public static void SetSTUNSecondaryHost(this IPhoneSystem ps, string value) => ps.SetParameter(ParameterDefinitions.SecondStunServer, value);
        public static int GetSTUNSecondaryPort(this IPhoneSystem ps) => GetPort(ps, ParameterDefinitions.SecondStunPort);
        public static void SetSTUNSecondaryPort(this IPhoneSystem ps, int value) => ps.SetParameter(ParameterDefinitions.SecondStunPort, value.ToString());
        public static string GetSTUNThirdHost(this IPhoneSystem ps) => ps.GetParameter(ParameterDefinitions.ThirdStunServer);
        public static void SetSTUNThirdHost(this IPhoneSystem ps, string value) => ps.SetParameter(ParameterDefinitions.ThirdStunServer, value);
        public static int GetSTUNThirdPort(this IPhoneSystem ps) => GetPort(ps, ParameterDefinitions.ThirdStunPort);
        public static void SetSTUNThirdPort(this IPhoneSystem ps, int value) => ps.SetParameter(ParameterDefinitions.ThirdStunPort, value.ToString());

        /// <summary>A STUN port is stored as text; an unset or unreadable one is the standard STUN port 3478.</summary>
        private static int GetPort(IPhoneSystem ps, StringParameterObj port) => int.TryParse(ps.GetParameter(port), out var value) ? value : 3478;

        public static string GetPBXPublicFQDN(this IPhoneSystem ps) => ps.GetParameter(ParameterDefinitions.PbxPublicIp);
        public static void SetPBXPublicFQDN(this IPhoneSystem ps, string value) => ps.SetParameter(ParameterDefinitions.PbxPublicIp, value);
        public static bool GetDirectSIPAllowExternal(this IPhoneSystem ps) => ps.GetParameter(ParameterDefinitions.AllowExtSip);
        public static void SetDirectSIPAllowExternal(this IPhoneSystem ps, bool value) => ps.SetParameter(ParameterDefinitions.AllowExtSip, value);
        /// <summary>
        /// The local SIP domain is read through the PsDirectSIPLocalDomain alias, which is the
        /// shared SipDomain definition.
        /// </summary>
        public static string GetDirectSIPLocalDomain(this IPhoneSystem ps) => ps.GetParameter(PsDirectSIPLocalDomain);
        public static void SetDirectSIPLocalDomain(this IPhoneSystem ps, string value) => ps.SetParameter(PsDirectSIPLocalDomain, value);
        public static int GetSIPPort(this IPhoneSystem ps) => ps.GetParameter(ParameterDefinitions.SipPort);
        public static void SetSIPPort(this IPhoneSystem ps, int value) => ps.SetParameter(ParameterDefinitions.SipPort, value);
        public static int GetTunnelPort(this IPhoneSystem ps) => ps.GetParameter(ParameterDefinitions.TunneClientListenlPort);
        public static void SetTunnelPort(this IPhoneSystem ps, int value) => ps.SetParameter(ParameterDefinitions.TunneClientListenlPort, value);
        public static bool GetAllowSourceAsOutbound(this IPhoneSystem ps) => ps.GetParameter(ParameterDefinitions.AllowSourceAsOutbound);
        public static void SetAllowSourceAsOutbound(this IPhoneSystem ps, bool value) => ps.SetParameter(ParameterDefinitions.AllowSourceAsOutbound, value);

        /// <summary>The "address:port" the call records are sent to; empty when not set.</summary>
        public static string GetCDRAddressPort(this IPhoneSystem ps) => ps.GetParameter(CDRAddressPort);
        public static void SetCDRAddressPort(this IPhoneSystem ps, string value) => ps.SetParameter(CDRAddressPort, value);

        // console access
        /// <summary>The addresses or CIDR ranges allowed to reach the management console.</summary>
        public static string[] GetIpWhitelist(this IPhoneSystem ps) =>
            ps.GetParameter(ParameterDefinitions.IpWhiteList).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        public static void SetIpWhitelist(this IPhoneSystem ps, string[] whitelist, IOMTransaction transaction = null) =>
            ps.SetParameter(ParameterDefinitions.IpWhiteList, string.Join(",", whitelist), transaction);

        /// <summary>
        /// Whether access is restricted lives in its own setting, apart from the list itself.
        /// </summary>
        public static bool GetAccessRestricted(this IPhoneSystem ps) => ps.GetParameter(ParameterDefinitions.IpWhiteListRestricted);

        public static void SetAccessRestricted(this IPhoneSystem ps, bool restricted, IOMTransaction transaction = null) =>
            ps.SetParameter(ParameterDefinitions.IpWhiteListRestricted, restricted, transaction);

        /// <summary>
        /// These return the rate limits for click to call and for password restores. The session
        /// values and the restore values can only be read here, because their parameter objects are
        /// private.
        /// </summary>
        public static int GetC2cMaxRequestPerPeriod(this IPhoneSystem ps) => ps.GetParameter(PsC2cMaxRequestPerPeriod);
        public static int GetC2cThrottlePeriodLength(this IPhoneSystem ps) => ps.GetParameter(PsC2cThrottlePeriodLength);
        public static int GetC2cMaxSessionRequestPerPeriod(this IPhoneSystem ps) => ps.GetParameter(PsC2cMaxSessionRequestPerPeriod);
        public static int GetC2cSessionThrottlePeriodLength(this IPhoneSystem ps) => ps.GetParameter(PsC2cSessionThrottlePeriodLength);
        public static int GetRestorePasswordRequestCount(this IPhoneSystem ps) => ps.GetParameter(RestorePasswordRequestCount);
        public static int GetRestorePasswordRequestPeriodInMinutes(this IPhoneSystem ps) => ps.GetParameter(RestorePasswordRequestPeriodInMinutes);
        /// <summary>
        /// This returns the setting and changes nothing. True means imported data is not validated.
        /// </summary>
        public static bool DisableValidations(this IPhoneSystem ps) => ps.GetParameter(DisableValidationsParameter);

        // notifications
        /// <summary>The event codes the administrators are mailed about (PBXERRORCODES, comma-separated numbers).</summary>
        public static NotifyCodes[] GetNotifyErrorCodes(this IPhoneSystem ps) =>
            ps.GetParameter(ParameterDefinitions.PBXErrorCodes).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(code => int.TryParse(code, out var value) ? (NotifyCodes?)value : null).OfType<NotifyCodes>().ToArray();

        /// <summary>
        /// Stores the numeric values of the codes, so codes 3 and 7 become "3,7". The getter reads
        /// " 3, x,7" back as [3, 7]. It skips entries that are not whole numbers and does not check
        /// the rest against the defined NotifyCodes values.
        /// </summary>
        public static void SetNotifyErrorCodes(this IPhoneSystem ps, IEnumerable<NotifyCodes> codes, IOMTransaction transaction = null) =>
            ps.SetParameter(ParameterDefinitions.PBXErrorCodes, string.Join(",", codes.Select(code => (int)code)), transaction);

        public static string GetEmergencyPrompt(this IPhoneSystem ps) => ps.GetParameter(ParameterDefinitions.EmergencyPlayPrompt);
        public static void SetEmergencyPrompt(this IPhoneSystem ps, string value) => ps.SetParameter(ParameterDefinitions.EmergencyPlayPrompt, value);
        public static string GetEmergencyCallTo(this IPhoneSystem ps) => ps.GetParameter(ParameterDefinitions.EmergencyCallTo);
        public static void SetEmergencyCallTo(this IPhoneSystem ps, string number) => ps.SetParameter(ParameterDefinitions.EmergencyCallTo, number);
        public static string GetEmergencyEmailAddresses(this IPhoneSystem ps) => ps.GetParameter(ParameterDefinitions.EmergencyExternalEmails);
        public static void SetEmergencyEmailAddresses(this IPhoneSystem ps, string value) => ps.SetParameter(ParameterDefinitions.EmergencyExternalEmails, value);
        /// <summary>
        /// The stored integer is cast straight to TypeOfChatRecipients.
        /// </summary>
        public static TypeOfChatRecipients GetEmergencyChatRecipients(this IPhoneSystem ps) => (TypeOfChatRecipients)ps.GetParameter(ParameterDefinitions.EmergencyChatRecipients);

        // numbers
        public static string GetOperatorExtension(this IPhoneSystem ps) => ps.GetParameter(ParameterDefinitions.OperatorExt);
        public static string GetFaxOverEmailGateway(this IPhoneSystem ps) => ps.GetParameter(ParameterDefinitions.FaxOverEmailGateway);

        /// <summary>Whether the system extensions are hidden from the users' lists (any hidden DN type counts).</summary>
        public static bool GetHideSystemExtensions(this IPhoneSystem ps) => ps.GetParameter(ParameterDefinitions.HideSystemExtensions) != 0;

        /// <summary>
        /// Writes either the fixed set HiddenSystemDnTypes or 0, so switching on replaces any other
        /// stored set. The getter treats any nonzero value as hidden.
        /// </summary>
        public static void SetHideSystemExtensions(this IPhoneSystem ps, bool hide, IOMTransaction transaction = null) =>
            ps.SetParameter(ParameterDefinitions.HideSystemExtensions, hide ? HiddenSystemDnTypes : 0, transaction);

        /// <summary>
        /// Where a shared parking slot sends a call nobody picked up (DN property PARK_TIMEOUT_DESTINATION):
        /// "PO" or nothing back to who parked it, "V" and a number to that DN's voicemail, the number of
        /// a DN to the DN, any other text to that external number. Returns the number (null for back).
        /// </summary>
        public static string GetSPAutoPickupDestination(this DN park, IPhoneSystem ps, out TypeOfAutoPickupForward type)
        {
            // Reads the DN's own property, not a system parameter.
            var destination = park.GetProperty(DNExtension.DnSPAutoPickupDestination);
            // The type is set before any return, so the early exit reports TransferBack through
            // the out value.
            type = TypeOfAutoPickupForward.TransferBack;
            // Null, empty and "PO" all mean the call goes back to whoever parked it, and the
            // method returns null as the number.
            if (string.IsNullOrEmpty(destination) || destination == "PO")
                return null;
            // The V prefix counts only when the rest is a DN number. "V100" with DN 100 gives
            // ExtensionVoiceMail and "100". If 100 is not a DN, the whole text "V100" goes on to
            // the lookup below.
            if (destination.StartsWith('V') && ps.GetDNByNumber(destination[1..]) != null)
            {
                type = TypeOfAutoPickupForward.ExtensionVoiceMail;
                return destination[1..];
            }
            // The order of the patterns matters. No DN means an external number, a RoutePoint DN
            // gets its own type, and any other DN is a DN. In all three cases the text is returned
            // unchanged.
            type = ps.GetDNByNumber(destination) switch
            {
                null => TypeOfAutoPickupForward.ExternalNumber,
                RoutePoint => TypeOfAutoPickupForward.RoutePoint,
                _ => TypeOfAutoPickupForward.DN,
            };
            return destination;
        }

        // recordings
        public static int GetRecordingsQuota(this IPhoneSystem ps) => ps.GetParameter(ParameterDefinitions.RecordingsQuota);
        public static void SetRecordingsQuota(this IPhoneSystem ps, int value) => ps.SetParameter(ParameterDefinitions.RecordingsQuota, value);
        /// <summary>
        /// The recordings folder is returned as stored. Unlike the prompts and voicemail folders,
        /// no default folder is filled in.
        /// </summary>
        public static string GetRecordingPath(this IPhoneSystem ps) => ps.GetParameter(ParameterDefinitions.RecPath);
        public static void SetRecordingPath(this IPhoneSystem ps, string path) => ps.SetParameter(ParameterDefinitions.RecPath, path);
        public static int GetRecordingAutoDeleteDays(this IPhoneSystem ps) => ps.GetParameter(RecordingAutoDeleteDays);
        public static void SetRecordingAutoDeleteDays(this IPhoneSystem ps, int days) => ps.SetParameter(RecordingAutoDeleteDays, days);

        // folders
        /// <summary>The prompts folder (IVRPROMPTPATH; by default Data/Ivr/Prompts of the instance).</summary>
        public static string GetPromptsPath(this IPhoneSystem ps) =>
            ps.GetParameter(ParameterDefinitions.IvrPromptPath) is { Length: > 0 } path ? path : Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Ivr", "Prompts");

        /// <summary>The folder of a prompt set: Sets/&lt;folder&gt; in the prompts folder.</summary>
        public static string GetPromptSetDir(this IPhoneSystem ps, string folder) => Path.Combine(ps.GetPromptsPath(), "Sets", folder);

        /// <summary>The folder of the prompt set in use.</summary>
        public static string GetDefaultPromptSetFolder(this IPhoneSystem ps) => ps.GetParameter(ParameterDefinitions.CurrPromptName);

        /// <summary>The folder with the greetings (greetings.xml) of an extension's voicemail box: Data/&lt;number&gt; in the voicemail folder.</summary>
        public static string GetGreetingsPath(this IPhoneSystem ps, string number)
        {
            // An unset or empty voicemail path falls back to Data/Ivr/Voicemail of the instance.
            // With that default, number "100" gives <instance>/Data/Ivr/Voicemail/Data/100.
            var voicemail = ps.GetParameter(ParameterDefinitions.VoicemailBoxPath) is { Length: > 0 } path ? path : Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Ivr", "Voicemail");
            return Path.Combine(voicemail, "Data", number);
        }

        public static string GetTemplatesFolder(this IPhoneSystem ps) => Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Http", "Templates");

        /// <summary>The templates the administrators added, in the provisioning folder.</summary>
        public static string GetCustomTemplatesFolder(this IPhoneSystem ps) =>
            Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Http", "Interface", "provisioning", TemplatesFactory.GetProvSubDir(ps), "CustomTemplates");

        /// <summary>The folder with the certificates of the instance.</summary>
        public static string GetCertPath(this IPhoneSystem ps) => Path.Combine(PathUtils.GetAppDataInstancePath(), "Bin", "Cert");

        /// <summary>The languages voicemails can be transcribed in (VMAIL_TRANSCRIBE_LANGUAGES, a JSON list); none when unset or unreadable.</summary>
        public static LanguageItem[] GetTranscribeLanguages(this IPhoneSystem ps)
        {
            // Empty text or malformed JSON throws JsonException, and the method then returns an
            // empty array.
            try
            {
                // The JSON literal null deserializes to null, and the ?? turns that into an empty
                // array too.
                return JsonSerializer.Deserialize<LanguageItem[]>(ps.GetParameter(ParameterDefinitions.VoicemailTranscribeLanguages)) ?? [];
            }
            catch (JsonException)
            {
                return [];
            }
        }

        /// <summary>
        /// Asks the backup service to restore <paramref name="fileName"/> now (RESTORE_NOW); the restore
        /// reads the password of an encrypted backup from the backup password settings.
        /// </summary>
        public static void BackupRestoreNow(this IPhoneSystem ps, string fileName, string password)
        {
            // All writes go through one batch named "Restore now" and are committed together at
            // the end. So the password settings land in the same commit that sets RESTORE_NOW.
            using var batch = ps.CreateBatch("Restore now");
            // Without a password, the encryption settings keep whatever they held before, and the
            // restore reads those.
            if (!string.IsNullOrEmpty(password))
            {
                // An explicit password also turns encryption on, because the restore reads both
                // settings.
                ps.SetParameter(ParameterDefinitions.PsBackupEncryptEnabled, true, batch);
                ps.SetParameter(ParameterDefinitions.PsBackupEncryptPassword, password, batch);
            }
            // This is written last in the batch, and the file name becomes the value of the bare
            // RESTORE_NOW name.
            ps.SetParameter(RestoreNow, fileName, batch);
            batch.Commit();
        }
    }
}
