/*
 * Declares one static catalogue of typed descriptors for stored settings. Each descriptor pairs a
 * storage key with readable text and a default of the matching type: string, bool, integer, string
 * list or enum. Every entry is a public static readonly field, set once in declaration order when
 * the class is first used. No entry refers to another, so that order has no effect on any value.
 * The class has no methods and reads or writes no stored value, so there is no call order to keep;
 * it only exposes the descriptor objects. A few entries adjust their descriptor after construction
 * through object initialisers.
 */
using _BRIVOLIA.ExtensionUtils.Models;
using System;
using System.Collections.Generic;

namespace GenericUtilsNet
{
    /// <summary>
    /// Being static, the class cannot be instantiated, and each descriptor is one shared instance
    /// for the process, reached as ParameterDefinitions.Name. The readonly modifier stops a field
    /// from being pointed at another descriptor after type initialisation. It does not freeze the
    /// descriptor itself, whose BoolStrings and SplitType properties are shown being assigned
    /// below. The section comments only group entries and do not change behaviour.
    /// </summary>
    public static class ParameterDefinitions
    {
        /// <summary>
        /// Constructor arguments are positional throughout the class: first the storage key, then
        /// the description, then the default. The default's C# type is fixed by the descriptor
        /// class, so this entry can only default to a string.
        /// </summary>
        public static readonly StringParameterObj RemoteStorage = new("REMOTE_STORAGE", "Common remote storage location", "");
        /// <summary>
        /// A BoolParameterObj takes a bool default, here false. Field names and keys differ freely
        /// across the class, so to find a setting by its stored name, search the first argument,
        /// not the field name.
        /// </summary>
        public static readonly BoolParameterObj RemoteConfigurationRequired = new("REMOTE_CONF_REQUIRED", "The user needs to manually adjust remote config", false);
        public static readonly BoolParameterObj MultiCompanyMode = new("MULTICOMPANYMODE", "Enable multi company mode", false);
        /// <summary>
        /// The whole failover configuration is one string holding XML, as the description says.
        /// Nothing in this class parses or validates it, so malformed XML is not caught at this
        /// level.
        /// </summary>
        public static readonly StringParameterObj FailoverOptions = new("INST_FAILOVER_OPTIONS", "Failover options xml", string.Empty);
        /// <summary>
        /// The recordings quota defaults to 5, and this class does not state its unit. Auto
        /// deletion is switched by the flag on the next line, which defaults to off. The percentage
        /// that triggers the warning e-mail is a separate entry, RecordingSendEmailQuota.
        /// </summary>
        public static readonly IntParameterObj RecordingsQuota = new("INST_QUOTA_RECORDINGS", "Recordings quota", 5);
        public static readonly BoolParameterObj RecordingAutoDeleteEnabled = new("INST_AUTODELETE_RECORDINGS", "Enable recordings auto deletion", false);

        // chat
        public static readonly BoolParameterObj EnableChatLogs = new("ENABLE_CHAT_LOGS", "Enable chat logs", false);
        /// <summary>
        /// Chat retention periods are strings whose default is the digit text "0", not
        /// IntParameterObj values, so a reader has to convert the text itself. The unit is days
        /// here but months for the purge entry that follows.
        /// </summary>
        public static readonly StringParameterObj AutoCloseChatParam = new("CLOSE_CHAT_AFTER_DAYS", "Scheduled autoclose param days", "0");
        public static readonly StringParameterObj AutoPurgeChatParam = new("PURGE_CHAT_OLDER_MONTHS", "Scheduled autoclear param months", "0");

        /// <summary>
        /// 5060 is the well-known SIP port. This port is an integer descriptor, while the SMTP,
        /// STUN and remote PBX ports below are strings, so they do not share one type-checked
        /// representation.
        /// </summary>
        public static readonly IntParameterObj SipPort = new("SIPPORT", "Sip Port", 5060);

        // mail
        public static readonly StringParameterObj MailServerType = new("MAIL_SERVER_TYPE", "Mail server type: Custom, BRIVOLIA, MS365, GoogleWorkspace", string.Empty);
        /// <summary>
        /// Holds only the SMTP host. The port, sender address, user name, password and TLS switch
        /// are separate keys on the following lines, and nothing here ties them together, so each
        /// can change without the others.
        /// </summary>
        public static readonly StringParameterObj MailServer = new("MLSRVADDR", "SMTP server address", string.Empty);
        /// <summary>
        /// The port is text with an empty default, so a port such as 587 arrives as the string
        /// "587" and the reader must parse it. This declaration enforces no numeric range.
        /// </summary>
        public static readonly StringParameterObj MailPort = new("MLSRVPORT", "SMTP server port", string.Empty);
        public static readonly StringParameterObj ReplyAddr = new("MLFROMADDR", "Senders e-mail address for notifications", string.Empty);
        public static readonly StringParameterObj MailSvUser = new("MLSRVUSER", "Username for accessing SMTP server", string.Empty);
        public static readonly StringParameterObj MailSvPass = new("MLSRVPASSWORD", "Password for accessing SMTP server", string.Empty);
        /// <summary>
        /// The object initialiser runs after the constructor and sets BoolParameterObj.BoolStrings
        /// to true. This is the only boolean entry in the class configured that way, so every other
        /// bool keeps whatever BoolStrings value its constructor leaves. The description speaks of
        /// 0 and 1, while the default passed is the bool false.
        /// </summary>
        public static readonly BoolParameterObj MailSrvTls = new("MLSRVTLS", "Enables SSL/TLS to send email notifications. Available values are 0 OFF and 1 ON. Default value is 0. Values 0 = OFF(unchecked) 1 = ON (Checked)", false)
        {
            BoolStrings = true
        };
        /// <summary>
        /// Several addresses fit in one value, separated by commas, but the entry is a plain
        /// StringParameterObj, not a StringListParameterObj. Splitting the text is therefore left
        /// to the reader, unlike the codec lists, which use a list descriptor.
        /// </summary>
        public static readonly StringParameterObj EmailErrorCodes = new("PBXERRORMAIL", "Specifies emails for error notifications (addresses are separated by comma)", string.Empty);
        public static readonly BoolParameterObj NotifyExtensionAdded = new("EXTCRNOTIFY", "Notify the User when Extension is Added", false);
        public static readonly BoolParameterObj NotifyServicesDown = new("NOTIFY_SERVICES_DOWN", "Send email to admin in case some services stopped", false);
        public static readonly BoolParameterObj NotifySystemOwners = new("NOTIFY_SYSTEM_OWNERS", "1 sends email notifications to system owners. Default 0 off", false);
        public static readonly BoolParameterObj IcsPutAttendee = new("ICS_PUT_ATTENDEE", "Put ICS Attendee", false);
        /// <summary>
        /// Among the mail notification switches this is the only one that defaults to true; the
        /// others in this group all start as false.
        /// </summary>
        public static readonly BoolParameterObj NewUpdatesAvailableNotification = new("NOTIFY_NEW_UPDATES_AVAILABLE", "Notify when new updates are available ", true);
        /// <summary>
        /// Success notices for scheduled backups default to off. They are independent of the
        /// general service-down and update notices above.
        /// </summary>
        public static readonly BoolParameterObj NotifySuccessScheduledBackup = new("NOTIFY_SCHEDULED_BACKUP_SUCCESS", "Send email notification about successful creation of scheduled backup.", false);

        // stun
        public static readonly StringParameterObj StunServer = new("STUNSRV", "Default STUN server address/port", "stun.voip.example");
        /// <summary>
        /// The three STUN servers are parallel sets, each with an address key, a port key and a
        /// temporary address variant. The sets share no storage, so changing the second server's
        /// address leaves its port and temporary entries as they were.
        /// </summary>
        public static readonly StringParameterObj SecondStunServer = new("STUNSRV2", "Default second STUN server address/port", "stun2.voip.example");
        public static readonly StringParameterObj ThirdStunServer = new("STUNSRV3", "Default third STUN server address/port", "stun3.voip.example");
        /// <summary>
        /// The first two STUN ports default to empty even though their address entries have
        /// defaults. The address descriptions allow "address/port", so a port can also travel
        /// inside the address text.
        /// </summary>
        public static readonly StringParameterObj StunPort = new("STUNSRVPORT", "Default STUN server port", string.Empty);
        public static readonly StringParameterObj SecondStunPort = new("STUNSRV2PORT", "Default second STUN server port", string.Empty);
        /// <summary>
        /// This is the only STUN port with a non-empty default, 3478, the well-known STUN port
        /// number. Like the other two ports it is stored as text.
        /// </summary>
        public static readonly StringParameterObj ThirdStunPort = new("STUNSRV3PORT", "Default third STUN server port", "3478");
        /// <summary>
        /// The timeout is in milliseconds and the recheck interval on the next line is in seconds,
        /// so the same number means very different delays. For example, 2000 here is two seconds,
        /// while 2000 in StunCheck is about 33 minutes (2000 / 60). Both default to 0.
        /// </summary>
        public static readonly IntParameterObj StunTimeout = new("STUNTOUT", "Timeout time for STUN response, ms", 0);
        public static readonly IntParameterObj StunCheck = new("STUNTCHECK", "Recheck external IP every, sec", 0);
        /// <summary>
        /// The temporary variants mirror the three server addresses under keys ending in TMP, and
        /// all default to empty. They are separate descriptors, so writing one does not alter the
        /// matching permanent address.
        /// </summary>
        public static readonly StringParameterObj TMPStunServer = new("STUNSRVTMP", "Default Temporary STUN server address/port", string.Empty);
        public static readonly StringParameterObj TMPSecondStunServer = new("STUNSRV2TMP", "Default Temporary second STUN server address/port", string.Empty);
        public static readonly StringParameterObj TMPThirdStunServer = new("STUNSRV3TMP", "Default Temporary third STUN server address/port", string.Empty);
        public static readonly BoolParameterObj StunDisabled = new("STUNDISABLED", "Flag used to inform PBX about the Stun disabled status", false);
        /// <summary>
        /// The public IP set by hand and the one resolved through STUN on the next line are kept
        /// under separate keys. Both default to empty, and neither descriptor is derived from the
        /// other.
        /// </summary>
        public static readonly StringParameterObj DefaultConfiguredPublicIP = new("DEFAULT_CONFIGURED_PUBLIC_IP", "Default configured Public IP", string.Empty);
        public static readonly StringParameterObj StunResolvedPublicIP = new("STUN_RESOLVED_PUBLIC_IP", "Stun Resolved Public IP", string.Empty);

        // firewall
        public static readonly BoolParameterObj FirewallKeepAlive = new("KEEPALIVEENABLED", "Allow BRIVOLIA to send keep alives to a VoIP provider and is used in situations were static port mappings are not possible.", false);
        /// <summary>
        /// The interval defaults to 30 seconds, but the keep-alive on/off flag just above is a
        /// separate key defaulting to false. The interval value is stored whether or not that flag
        /// is on.
        /// </summary>
        public static readonly IntParameterObj FirewallKeepAliveInterval = new("KEEPALIVE_TIME_UDP", "Controls interval in seconds that keepalives will be sent. Useful to keep firewall port mappings open. Default is 30 seconds.", 30);

        // sip
        public static readonly BoolParameterObj AllowExtSip = new("ALLOWOUTBOUNDSIP", "Allow calls to external SIP URIs", false);
        public static readonly StringParameterObj SipDomain = new("SIPDOMAIN", "Sip Domain name", string.Empty);

        // Logging level
        public static readonly StringParameterObj LoggingLevel = new("LogLevel", "Allows you to decide the amount of detail to report into the log files", string.Empty);

        // Prompts
        public static readonly StringParameterObj IvrPromptPath = new("IVRPROMPTPATH", "Path for the ivr prompt file", string.Empty);

        // Tunnel
        public static readonly StringParameterObj TunnelClientPassword = new("TNL_CLIENT_PASSWORD", string.Empty, string.Empty);
        /// <summary>
        /// The three tunnel client entries have an empty description, so the key is the only label
        /// this class gives them. The listen port defaults to the integer 5090, while the password
        /// and interface are text.
        /// </summary>
        public static readonly StringParameterObj TunnelClientListenInterface = new("TNL_CLIENT_LISTEN_INTERFACE", string.Empty, string.Empty);
        public static readonly IntParameterObj TunneClientListenlPort = new("TNL_CLIENT_LISTEN_PORT", string.Empty, 5090);

        // E.164
        public static readonly BoolParameterObj E164Enabled = new("E164", "Enable E164 number processing", true);
        /// <summary>
        /// The country code and the related area code and prefixes are strings defaulting to empty,
        /// although E164Enabled just above defaults to true. Each removal switch below pairs with
        /// one of these code values.
        /// </summary>
        public static readonly StringParameterObj CountryCode = new("COUNTRYCODE", "Country index for e164 Number processing", string.Empty);
        public static readonly StringParameterObj CountryIndexName = new("COUNTRYINDEXNAME", "Country name for the country index", string.Empty);
        /// <summary>
        /// This flag and RemoveAreaCode each pair with a code entry, CountryCode and AreaCode
        /// respectively, and both default to false.
        /// </summary>
        public static readonly BoolParameterObj RemoveCountryCode = new("REMOVECOUNTRYCODE", "Remove if same Country", false);
        /// <summary>
        /// The area code is text, so leading zeros survive; an integer descriptor would drop them.
        /// The same holds for the country code and the prefixes.
        /// </summary>
        public static readonly StringParameterObj AreaCode = new("AREACODE", "Area Code", string.Empty);
        public static readonly BoolParameterObj RemoveAreaCode = new("REMOVEAREACODE", "Remove if same Area Code", false);
        /// <summary>
        /// The generic, international and national prefixes are three separate text values with
        /// empty defaults. Nothing in this class combines or orders them.
        /// </summary>
        public static readonly StringParameterObj Prefix = new("PREFIX", "Add Prefix", string.Empty);
        public static readonly StringParameterObj InternationalPrefix = new("INTERNATIONALPREFIX", "International Prefix", string.Empty);
        public static readonly StringParameterObj NationalPrefix = new("NATIONALPREFIX", "National prefix", string.Empty);

        // Media Server - Codecs
        // List of all provided codecs
        public static readonly StringListParameterObj MsLocalCodecList = new("MS_LOCAL_CODEC_LIST", "Codec priority for Local/Internal calls", Array.Empty<string>())
        {
            SplitType = StringListSplitType.Space
        };
        /// <summary>
        /// SplitType is set to StringListSplitType.Space, as on the local codec list above, so both
        /// codec priority lists use the same separator setting. The default
        /// Array.Empty&lt;string&gt;() returns the shared cached empty array, so no array is
        /// allocated per field. NotAllowedCountryCodes further down sets no SplitType and keeps
        /// whatever its constructor chooses.
        /// </summary>
        public static readonly StringListParameterObj MsExternalCodecList = new("MS_EXTERNAL_CODEC_LIST", "Codec priority for External calls", Array.Empty<string>())
        {
            SplitType = StringListSplitType.Space
        };

        // Media Server - RTP
        public static readonly IntParameterObj AllowNonSequentialPorts = new("MSALLOWNONSEQUENTIALPORTS", "Allow non-sequental RTP port", 0);

        // Call Processing/Media Processing
        public static readonly StringParameterObj MusicOnHoldFile = new("MUSICONHOLDFILE", "Music file for music on hold", string.Empty);
        /// <summary>
        /// Music on hold has ten file slots: MusicOnHoldFile without a number, then
        /// MusicOnHoldFile1 to MusicOnHoldFile9. Each is an independent string with an empty
        /// default. Nothing here enumerates them, so an eleventh slot would need its own field.
        /// </summary>
        public static readonly StringParameterObj MusicOnHoldFile1 = new("MUSICONHOLDFILE1", "Music file 1 for music on hold", string.Empty);
        public static readonly StringParameterObj MusicOnHoldFile2 = new("MUSICONHOLDFILE2", "Music file 2 for music on hold", string.Empty);
        public static readonly StringParameterObj MusicOnHoldFile3 = new("MUSICONHOLDFILE3", "Music file 3 for music on hold", string.Empty);
        public static readonly StringParameterObj MusicOnHoldFile4 = new("MUSICONHOLDFILE4", "Music file 4 for music on hold", string.Empty);
        public static readonly StringParameterObj MusicOnHoldFile5 = new("MUSICONHOLDFILE5", "Music file 5 for music on hold", string.Empty);
        public static readonly StringParameterObj MusicOnHoldFile6 = new("MUSICONHOLDFILE6", "Music file 6 for music on hold", string.Empty);
        public static readonly StringParameterObj MusicOnHoldFile7 = new("MUSICONHOLDFILE7", "Music file 7 for music on hold", string.Empty);
        public static readonly StringParameterObj MusicOnHoldFile8 = new("MUSICONHOLDFILE8", "Music file 8 for music on hold", string.Empty);
        public static readonly StringParameterObj MusicOnHoldFile9 = new("MUSICONHOLDFILE9", "Music file 9 for music on hold", string.Empty);
        /// <summary>
        /// Although the key speaks of behaviour, the descriptor is a bool defaulting to false, so
        /// it holds only two states. Per-call randomising is a separate flag on the next line.
        /// </summary>
        public static readonly BoolParameterObj MusicOnHoldRandomize = new("MUSICONHOLDBEHAVIOUR", "Control behaviour for music on hold", false);
        public static readonly BoolParameterObj RandomMusicPerCall = new("RANDOMMUSICPERCALL", "Randomize music on hold per call", false);
        public static readonly StringParameterObj ShowExtWeakPass = new("SHOWEXTWEAKPASS", "Show extensions which have weak password", string.Empty);

        /// <summary>
        /// The key is the bare word Password in mixed case, unlike the upper-case keys around it.
        /// It is a different entry from TunnelClientPassword, whose key is TNL_CLIENT_PASSWORD.
        /// </summary>
        public static readonly StringParameterObj TunnelPwd = new("Password", "Password for tunnel", string.Empty);

        // Dial codes
        public static readonly StringParameterObj DialCodePark = new("PARK", "Park dial code", "*0");
        /// <summary>
        /// Dial code defaults are short strings starting with an asterisk, and no two defaults in
        /// this group are equal. Park and unpark use *0 and *1, and queue login, queue logout and
        /// out-of-office use *62, *63 and *64.
        /// </summary>
        public static readonly StringParameterObj DialCodeUnpark = new("UNPARK", "Unpark dial code", "*1");
        /// <summary>
        /// The pickup and hot desking defaults, *20* and *77*, end with a second asterisk, unlike
        /// most codes here. Being strings, the defaults keep that trailing character exactly.
        /// </summary>
        public static readonly StringParameterObj DialCodePickup = new("PICKUP", "Pickup dial code", "*20*");
        public static readonly StringParameterObj DialCodeProfileStatus = new("DIALCODEPROFILE", "Change Profile Status", "*3");
        public static readonly StringParameterObj DialCodeVMail = new("VMAIL", "VMail dial code", "*4");
        public static readonly StringParameterObj DialCodeLoggedInQueue = new("LOGGEDINQUEUE", "LoggedInQueue dial code", "*62");
        public static readonly StringParameterObj DialCodeLoggedOutQueue = new("LOGGEDOUTQUEUE", "LoggedOutQueue dial code", "*63");
        public static readonly StringParameterObj DialCodeIntercom = new("INTERCOM", "Intercom dial code", "*9");
        /// <summary>
        /// The billing code default is two asterisks with no digit.
        /// </summary>
        public static readonly StringParameterObj DialCodeBillingCode = new("BILLINGCODE", "BillingCode dial code", "**");
        public static readonly StringParameterObj DialCodeOutOffice = new("DIALCODEOUTOFFICE", "Out of Office dial code", "*64");
        public static readonly StringParameterObj DialCodeHideCallerID = new("HIDECALLERID", "Block Outbound Caller ID", "*5");
        /// <summary>
        /// Hotel access is the only dial code in this group with an empty default.
        /// </summary>
        public static readonly StringParameterObj DialCodeHotelAccess = new("HOTELACCESSCODE", "The dial codes used to dial the maid and minibar codes", string.Empty);
        /// <summary>
        /// The hot desking auto logout switch and time live near the end of the class under HDM
        /// keys. They are separate from this dial code.
        /// </summary>
        public static readonly StringParameterObj DialCodeHotdesking = new("HOTDESKING_DIALCODE", "The dial codes used for hotdesking", "*77*");

        // IP Block
        public static readonly BoolParameterObj IpWhiteListRestricted = new("IP_WHITELIST_RESTRICTED", "Restrict access to specific IP whitelist", false);
        /// <summary>
        /// The whitelist text and the restriction flag above share one description, but they are
        /// separate keys. The flag defaults to false and the list to empty, so both values are
        /// needed to know whether access is limited and to what.
        /// </summary>
        public static readonly StringParameterObj IpWhiteList = new("IP_WHITELIST", "Restrict access to specific IP whitelist", string.Empty);
        public static readonly BoolParameterObj DisableIpV6ConsoleRestrictions = new("DISABLE_IPV6_CONSOLE_RESTRICTIONS", "Disable IP v6 Console Restrictions", false);

        // Prompts
        public static readonly StringParameterObj CurrPromptName = new("ACPRMSET", "The name of currently active prompts set", string.Empty);
        /// <summary>
        /// Holds a time as text with an empty default. No date format is fixed by this descriptor,
        /// so reader and writer must agree on one.
        /// </summary>
        public static readonly StringParameterObj PromptDateTime = new("PRMUPDTM", "Time of the last changing within the prompts settings", string.Empty);

        // other codes
        public static readonly IntParameterObj ExtNoLength = new("ENL", "Extension number length", 0);
        public static readonly BoolParameterObj AppCIDQueue = new("APPENDCIDQUEUE", "Adds the queue name to the inbound caller ID so that users can identify on which queue a user called", false);
        public static readonly BoolParameterObj AllowSourceAsOutbound = new("ALLOWSOURCEASOUTBOUND", "Send Media to IP and port of REGISTER", false);

        // External
        public static readonly StringParameterObj MsExtAddress = new("MSEXTERNALADDRESS", "Public IP to specify in Contact and SDP for external entities", string.Empty);
        /// <summary>
        /// The media server and the call manager each get their own external address and interface
        /// entries. The two address entries share an identical description but are distinct keys,
        /// so setting one leaves the other at its empty default.
        /// </summary>
        public static readonly StringParameterObj CMExtAddress = new("CMEXTERNALADDRESS", "Public IP to specify in Contact and SDP for external entities", string.Empty);
        public static readonly StringParameterObj MsExtInterface = new("MSEXTERNALINTERFACE", "Media Server External interface", string.Empty);
        public static readonly StringParameterObj CMExtInterface = new("CMEXTERNALINTERFACE", "Call manager External interface", string.Empty);
        public static readonly StringParameterObj MsBlindExports = new("MS_BLINDEXTPORTS", string.Empty, string.Empty);

        // CDR
        public static readonly BoolParameterObj CDREnable = new("CDRENABLE", "Enabling CDR records output", false);

        public static readonly IntParameterObj CallHistInt = new("CALLHISTITERIVL", "Specify the call history interval", 0);
        /// <summary>
        /// One of the few bool entries in the class that default to true.
        /// </summary>
        public static readonly BoolParameterObj PrependApp = new("PREPENDNAMETOCID", "Set prepend append", true);

        // Call Recorder
        public static readonly StringParameterObj RecPath = new("CALLRECORDSROOT", "Specify the path to the recordings root directory", string.Empty);

        // Other IVC variables
        public static readonly IntParameterObj FaxServHost = new("FAXSERVERHOST", "Specify the fax server host", 0);
        public static readonly IntParameterObj ShowPassw = new("SHOWPASSW", "Specify if the extension password should be shown", 0);
        /// <summary>
        /// Update version numbers are integers defaulting to 0, while SPVersionDescr below is text.
        /// The number and its description are separate keys, and this class does not keep them in
        /// step.
        /// </summary>
        public static readonly BoolParameterObj SwitchSRTP = new("SWITCHSRTP", "Switch on/off SRTP stream", false);
        public static readonly IntParameterObj SP = new("SP_BRIVOLIA", "The installed update version.", 0);

        /// <summary>
        /// The default description text has a leading and a trailing space around "SP.". Code that
        /// compares or displays it sees those spaces unless it trims them.
        /// </summary>
        public static readonly StringParameterObj SPVersionDescr = new("SP_VERSDESC", "The installed update version description.", " SP. ");

        public static readonly IntParameterObj SPSvn = new("SPSVN_VERS", "The installed update major version", 0);
        public static readonly IntParameterObj PhoneDevicesVers = new("PHONEDEVICESVERSION", "The phone devices version", 0);
        /// <summary>
        /// Both update timestamps are text with empty defaults, and no date format is fixed here.
        /// </summary>
        public static readonly StringParameterObj LastCheckForUpdates = new("UPDATESLASTCHECK", "Date of last check for updates", string.Empty);
        public static readonly StringParameterObj LastSuccessfulUpdate = new("UPDATESLASTSUCCESSFUL", "Date of last successful updates", string.Empty);

        public static readonly IntParameterObj ExtTurnOffMyPhone = new("TURNOFFMYPHONE", "Specifies that the extension does not have acces to MyPhone", 0);
        public static readonly IntParameterObj MobileNumber = new("MOBILENUMBER", "The mobile number specified for extension", 0);
        public static readonly IntParameterObj LdapID = new("LDAPGUUID", "Represents the unique identifier that identifies and ldap entry in the active directory", 0);

        // Web meetings
        public static readonly StringParameterObj WebMeetingZone = new("WEBMEETING_ZONE", "WebMeeting zone according to country", string.Empty);
        public static readonly StringParameterObj ConferenceLogo = new("COMPANY_LOGO", "Webmeeting company logo path", string.Empty);

        // Audio Conferencing
        public static readonly StringParameterObj ConferenceExtPin = new("CONFERENCEEXTPIN", "The conference extension pin", string.Empty);
        /// <summary>
        /// Enabling the pin is a bool defaulting to false. The pin itself is text on the line
        /// above, and its length is ConferencePinLength, default 6. These three keys are
        /// independent, so nothing in this class checks that a stored pin has that length.
        /// </summary>
        public static readonly BoolParameterObj EnableConferencePin = new("ENABLECONFERENCEPIN", "Enable the Conference Extension Password Pin", false);
        /// <summary>
        /// The music for waiting conference participants is its own key. It is separate from the
        /// parked-call source PARK_MOH_SOURCE and from the general music on hold files.
        /// </summary>
        public static readonly StringParameterObj MusicOnHoldConference = new("CONFPLACE_MOH_SOURCE", "Music file to be played to conference participants waiting in a conference", string.Empty);
        /// <summary>
        /// Several phone numbers fit in one string, as the description says. As with the error
        /// e-mail list, the descriptor is a single string, not a list type.
        /// </summary>
        public static readonly StringParameterObj ConfMainNumber = new("CONFERENCEMAINNUMBER", "A list of external conference phone numbers, it will be displayed in the email sent to the participants.", string.Empty);
        public static readonly StringParameterObj ConferenceDialCode = new("DIALCODECONFGATEWAY", "Dial code to access conference gateway service", string.Empty);
        public static readonly BoolParameterObj ConfCallParticipants = new("CONFERENCING_CALL_INTERNAL_PARTICIPANTS", "Call internal or any external numbers specified when creating an audio conference", false);

        // OnBoard
        public static readonly StringParameterObj WebMeetingApiKey = new("WEBMEETING_APIKEY", "Web meeting API key", string.Empty);
        public static readonly StringParameterObj WebMeetingFqdn = new("WEBMEETING_FQDN", "Web meeting FQDN", string.Empty);
        public static readonly BoolParameterObj WebMeetingCloudConfiguration = new("WEBMEETING_ONBOARD", "Enable/disable OnBoard MCU. When 0 or not created (default) WebMeeting will use public cloud MCUs. When 1, WebMeeting will use configured on board MCUs", false);

        /// <summary>
        /// These four WMCM entries each hold a JSON document as plain text with an empty default.
        /// One holds active MCUs, one active meetings, one the configured MCU list and one the
        /// request state. Nothing in this class parses or validates them.
        /// </summary>
        public static readonly StringParameterObj OnBoardMcus = new("WMCM_SM_MCUS", "Contains a JSON structure with the status of currently active configured MCUs", string.Empty);
        public static readonly StringParameterObj OnBoardMeetings = new("WMCM_SM_MEETINGS", "Contains a JSON structure with the status of currently active meetings", string.Empty);

        public static readonly StringParameterObj OnBoardMCUList = new("WMCM_MCU_ONBOARD_LIST", "Contains a JSON structure with configured MCUs.", string.Empty);

        public static readonly StringParameterObj OnBoardMCURequest = new("WMCM_MCU_REQUEST", "Contains a JSON structure with MCU Request state", string.Empty);

        // My Phone related parameters
        public static readonly IntParameterObj HideForwardingRulesTab = new("HIDEFORWARDRULESTAB", "Hide extension forwarding rules tab in brivolia My Phone", 0);
        public static readonly StringParameterObj ExternalAgentNumber = new("EXTERNALAGENT_NUMBER", "External Agent Number", string.Empty);
        public static readonly StringParameterObj EmailOnMissedCall = new("EMAILMISSEDCALL", "Send email on missed call to this extension", string.Empty);
        /// <summary>
        /// Access rights for the reporter, wallboard and hotel module are text entries with empty
        /// defaults. Phone system access on the next line is an integer defaulting to 0, so readers
        /// of these rights meet both representations.
        /// </summary>
        public static readonly StringParameterObj AccessToReporter = new("REPORTER_ACCESS", "Specifies if the extension has access to the BRIVOLIA Web Reporter", string.Empty);
        public static readonly IntParameterObj AccessToPhoneSystem = new("PHONESYSUSER_ACCESS", "Specifies if the extension has access to the BRIVOLIA Phone System", 0);
        public static readonly StringParameterObj AccessToWallboard = new("WALLBOARD_ACCESS", "Specifies if the extension has access to the BRIVOLIA Wallboard", string.Empty);
        public static readonly StringParameterObj AccessToHotel = new("HOTELMODULE_ACCESS", "Specifies if the extension has access to the BRIVOLIA Hotel Module", string.Empty);
        /// <summary>
        /// The see and delete rights for recordings are two independent integers, both 0 by
        /// default.
        /// </summary>
        public static readonly IntParameterObj CanSeeRecInMyPhone = new("SEERECORDING", "The 'see' recording rights for corresponding extension", 0);
        public static readonly IntParameterObj CanDeleteRecInMyPhone = new("DELETERECORDING", "The 'delete' recording rights for corresponding extension", 0);
        public static readonly IntParameterObj CaptchaRiskScore = new("CAPTCHA_RISK_SCORE", "Captcha risk score", 50);

        public static readonly IntParameterObj PbxIP = new("PBXIP", "Pbx ip for BRIVOLIA Phone provisioning", 0);

        public static readonly StringParameterObj DefLocalPbxIp = new("DEFAULTLOCALIP", "The default local IP of the PBX", string.Empty);
        /// <summary>
        /// Another true default: IPv6 binding is on unless a stored value says otherwise.
        /// </summary>
        public static readonly BoolParameterObj IPv6BindingEnabled = new("IPV6_BINDING", "Automatically Bind to IPv6 Adapters if present", true);

        /// <summary>
        /// The sent, OK and failed registration moments use three integer keys, all defaulting to
        /// 0. This class does not state their time unit.
        /// </summary>
        public static readonly IntParameterObj RegisterSentTime = new("REGISTER_SENT_TIME", "last time the registration request has been (forcibly) sent", 0);

        public static readonly IntParameterObj RegisterOKTime = new("REGISTER_OK_TIME", "last time the registration has been confirme", 0);
        public static readonly IntParameterObj RegisterFailedTime = new("REGISTER_FAILED_TIME", "last time the registration has been failed", 0);

        public static readonly IntParameterObj OfficeHoursProp = new("OFFICEHOURSPROPERTIES", "Represents the options for office hours on the current extension", 0);

        public static readonly IntParameterObj MaxBLFNumber = new("MAXBLFNUMBER", "Represents the maximum number of allowed blf's", 129);

        /// <summary>
        /// This integer log level is separate from the LogLevel string entry in the logging section
        /// and from CmLogVerbosity further down. The three are distinct descriptors with different
        /// keys and types.
        /// </summary>
        public static readonly IntParameterObj SystemLoggingLevel = new("SYSTEMLOGGINGLEVEL", "This parameter saves the logging level", 0);
        public static readonly IntParameterObj ConferencePinLength = new("CONFPINLENGTH", "Specifies the length of the conference pin, by default is 6", 6);

        // Other parameters
        public static readonly IntParameterObj AnalyseVoipPackets = new("ANALYSEVOIPPACKETS", "If set to 1, PBX will perform various consistency checks on VoIP Packets, and report results in server activity log. Useful when troubleshooting remote extensions", 0);
        public static readonly IntParameterObj UseTunnel = new("USETUNNEL", "Enables Tunnel Connection ", 0);
        public static readonly IntParameterObj ProvTemplateFilePath = new("PHDEVFILENAME", "Extension provisioning template file path", 0);
        /// <summary>
        /// Another public IP entry, text with an empty default. It is distinct from
        /// DefaultConfiguredPublicIP, StunResolvedPublicIP and the media server and call manager
        /// external addresses.
        /// </summary>
        public static readonly StringParameterObj PbxPublicIp = new("PBXPUBLICIP", "Specifies the external public IP Address", string.Empty);

        public static readonly IntParameterObj InboundCallerId = new("INBOUNDCALLERID", "Specifies the inbound caller id formatting", 0);
        public static readonly IntParameterObj OutboundCallerId = new("OUTBOUNDCALLERID", "Specifies the outbound caller id formatting", 0);

        // Hack & Security
        public static readonly IntParameterObj HackFailedAuth = new("SEC_MAX_FAILED_AUTH", "Specifies the amount of failed authentications that the BRIVOLIA Phone System will accept", 50);
        /// <summary>
        /// The blacklist duration defaults to 1800; the description does not state the unit.
        /// </summary>
        public static readonly IntParameterObj HackBlackList = new("SEC_BLACKLIST_TIME", "Specifies the time interval that an abusive IP Address remains in the blacklist", 1800);
        /// <summary>
        /// The default is 1000 milliseconds, one second, since the description gives the unit as
        /// milliseconds.
        /// </summary>
        public static readonly IntParameterObj HackSecurityTime = new("SEC_RATE_TIME_ALLOW", "Specifies the time interval in milliseconds where counting starts but no action is enforced", 1000);
        /// <summary>
        /// The two packet-rate barriers default to 1000 and 2000 packets per second, so at defaults
        /// the first layer sits at half the rate of the final one. Nothing in this class enforces
        /// that the first stays below the second.
        /// </summary>
        public static readonly IntParameterObj HackSecurityRetry = new("SEC_RATE_BARRIER_1", "Specifies the first protection layer counted in packets per second", 1000);
        public static readonly IntParameterObj HackSecurityBarrier = new("SEC_RATE_BARRIER_2", "Specifies the final protection layer counted in packets per second", 2000);
        public static readonly IntParameterObj HackChallengeRequest = new("SEC_MAX_CHALLENGES", "Unanswered challenge requests", 1000);

        public static readonly IntParameterObj ReboundScreening = new("REBOUNDSCREENING", "Specifies the call screening", 0);
        public static readonly IntParameterObj AllowLanOnly = new("ALLOW_LAN_ONLY", "Blocks an extension from being registered outside the network", 0);
        public static readonly IntParameterObj BlockRemoteTunnelConn = new("BLOCKREMOTETUNNEL", "Block Remote extensions registering to the BRIVOLIA Phone System using tunnel connections", 0);
        public static readonly IntParameterObj PickupAnyCall = new("PICKUP_ANY", "Specifies that the extension can pickup any call", 0);
        public static readonly IntParameterObj VoiceMailPinAuth = new("VOICEMAILPINAUTH", "Specifies that the extension can read voice mail without pin authentication.Set to 0 will access the VM menu directly", 0);

        public static readonly BoolParameterObj VoiceMailPinRequiredGen = new("VMPINREQUIRED", "Determines whether VM will ask for pin. By default it is 1. Set to 0 to access the VM menu directly(e.g. Hotel extensions).", true);
        public static readonly BoolParameterObj RecordingNotification = new("REC_NOTIFICATION", "Send email notification for call recordings", false);
        public static readonly IntParameterObj DontShowExtPhBook = new("DONT_SHOW_EXT_IN_PHBK", "Do not show extension in BRIVOLIA company phonebook", 0);
        public static readonly IntParameterObj FirmwareLangStringProp = new("FIRMWARE_LANG_STRING", "Firmware language string (cisco templates use it)", 0);
        public static readonly IntParameterObj FirmwareNameProp = new("FIRMWARE", "Firmware file name", 0);

        /// <summary>
        /// The phone provisioning time settings start here: a DST option, a time server entry and
        /// one integer per phone vendor, all defaulting to 0. The vendor entries are independent,
        /// so this class does not copy one zone value into the others.
        /// </summary>
        public static readonly IntParameterObj DST = new("DST", "DST option", 0);
        public static readonly IntParameterObj TimeNtpServer = new("TIME_NTP_SERVER", "Specifies the time server", 0);
        public static readonly IntParameterObj TimeZoneLinksys = new("TIME_TIMEZONE_LINKSYS", "Specifies the time Zone compatible for Cisco/Linksys Phones", 0);
        public static readonly IntParameterObj TimeZoneGrandstream = new("TIME_TIMEZONE_GRANDSTREAM", "Specifies the time Zone compatible for Grandstream Phones", 0);
        public static readonly IntParameterObj TimeZoneGrandstreamExec = new("TIME_TIMEZONE_GRANDSTREAMEXEC", "Specifies the time Zone compatible for Grandstream executive phone models", 0);
        public static readonly IntParameterObj TimeZoneYealink = new("TIME_TIMEZONE_YEALINK", "Specifies the time Zone compatible for Yealink Phones", 0);
        public static readonly IntParameterObj TimeZoneSnom = new("TIME_TIMEZONE_SNOM", "Specifies the time Zone compatible for Snom Phones", 0);
        public static readonly IntParameterObj TimeZoneAastra = new("TIME_TIMEZONE_AASTRA", "Specifies the time Zone compatible for Aastra Phones", 0);
        /// <summary>
        /// Unlike its neighbours, the Polycom entry's key names an offset in seconds rather than a
        /// vendor zone code. An offset of -8:00 in seconds is -28800 (8 × 3600).
        /// </summary>
        public static readonly IntParameterObj TimeZonePolycom = new("TIME_UTC_OFFSET_SECONDS", "Specifies the time Zone compatible for Polycom Phones", 0);
        public static readonly IntParameterObj TimeZoneFanvil = new("TIME_TIMEZONE_FANVIL", "Specifies the time Zone compatible for Fanvil Phones", 0);

        public static readonly IntParameterObj PhoneBookGenerateFormat = new("PHONEBOOKFORMAT", "Specifies the PhoneBook format in generate file", 0);

        /// <summary>
        /// This offset is in minutes, so the same -8:00 offset is -480 here (8 × 60).
        /// </summary>
        public static readonly IntParameterObj TimeOffsetMinutes = new("TIME_UTC_OFFSET_MINUTES", "Specifies the time offset in minutes", 0);
        /// <summary>
        /// The DST window is six integers, month, day and hour for both start and end, all
        /// defaulting to 0. That default lies outside the calendar ranges of 1 to 12 for months and
        /// 1 to 31 for days.
        /// </summary>
        public static readonly IntParameterObj TimeStartMonth = new("TIME_DST_START_MONTH", "Specifies the start time month update", 0);
        public static readonly IntParameterObj TimeStartDay = new("TIME_DST_START_DAY", "Specifies the start time day update", 0);
        public static readonly IntParameterObj TimeStartHour = new("TIME_DST_START_HOUR", "Specifies the start time hour update", 0);
        public static readonly IntParameterObj TimeEndMonth = new("TIME_DST_END_MONTH", "Specifies the end time month update", 0);
        public static readonly IntParameterObj TimeEndDay = new("TIME_DST_END_DAY", "Specifies the end time day update", 0);
        public static readonly IntParameterObj TimeEndHour = new("TIME_DST_END_HOUR", "Specifies the end time hour update", 0);

        // PhoneBook settings from Provision
        public static readonly IntParameterObj PhonebookMinMatch = new("PHONEBOOK_MIN_MATCH", "Defines phone book match strategy", 0);
        public static readonly BoolParameterObj PhonebookLastFirst = new("PHONEBOOK_LAST_FIRST", "Defines caller’s name replacement format", false);

        // Event notification checkbox
        public static readonly StringParameterObj PBXErrorCodes = new("PBXERRORCODES", "Defines the email notification error codes", string.Empty);
        /// <summary>
        /// Emergency numbers are one string with an empty default, and this descriptor sets no
        /// separator between numbers.
        /// </summary>
        public static readonly StringParameterObj EmailEmergNo = new("EMERGENCY_NUMBERS", "Defines the dialed emergency numbers for email notification", string.Empty);

        // Not allowed country codes for outbound calls
        public static readonly StringListParameterObj NotAllowedCountryCodes = new("NOTALLOWED_COUNTRYCODES", "Specifies the country codes which are not allowed for outbound calls", Array.Empty<string>());

        // Ivr Services
        public static readonly IntParameterObj EnableHolidayServiceIVR = new("ENABLE_HOLIDAYSERVICEIVR", "Specifies if this Ivr has Holiday Service enabled", 0);

        // VoIP Provider Settings
        public static readonly IntParameterObj SeparateAuthID = new("SEPARATEAUTHID", "Used for VoIP Providers that support 3 way authentication.", 0);
        public static readonly IntParameterObj UseSeparateAuthID = new("USESEPARATEAUTHID", "Specify if this VoIP Providers uses 3 way authentication.", 0);

        public static readonly BoolParameterObj DisableVideoCalls = new("DISABLE_VIDEO_CALLS", "Disable video media for calls which are bound to media server", false);

        // CallCenterStrings
        public static readonly IntParameterObj WrapUpTimeCallC = new("WRAPUP_TIME", "Used for Call Center Edition to specify the wrap-up time", 0);
        public static readonly IntParameterObj CallBackPrefixCallC = new("CB_DIAL_PREFIX", "Used for Call Center Edition to specify the Callback Outbound Rule ", 0);
        /// <summary>
        /// -1 is the only negative default in this class, so a range check requiring zero or more
        /// would reject the default.
        /// </summary>
        public static readonly IntParameterObj CallBackEnableTimeCallC = new("CALLBACK_ENABLE_TIME", "Used to enable the Call Back Option for Queue", -1);
        public static readonly IntParameterObj QueueManagerEmailNotif = new("QUEUE_MANAGER_EMAIL", "Specifies the Queue Manager Email Address for Callback Notification", 0);
        public static readonly IntParameterObj QueueTimeoutNotif = new("TOO_LONG_WAIT_NOTIFY_TIME", "Specifies the timeout for Queue Callback Notification", 0);
        public static readonly StringParameterObj QueueErrorCodes = new("QUEUE_ERRORCODES", "Defines the Queue email notification error codes", string.Empty);

        // Queue Edit
        public static readonly StringParameterObj MaxCallersInQueueCCE = new("MAXCALLERSINQUEUE", "Maximum callers in Queue", string.Empty);
        /// <summary>
        /// Queue task scheduling is split into a settings string and an enabled marker. The marker
        /// is also a string, not a bool, and both default to empty.
        /// </summary>
        public static readonly StringParameterObj TaskSchedulerCCE = new("QUEUESCHEDULEDTASKS", "Used to save the task scheduler settings to reset statistics", string.Empty);
        public static readonly StringParameterObj TaskSchedulerEnabledCCE = new("QUEUESCHEDULEDTASKSEN", "Specifies if the queue has task scheduled to reset statistics", string.Empty);
        /// <summary>
        /// The key is the bare word PRIORITY, with no queue prefix, and defaults to 0.
        /// </summary>
        public static readonly IntParameterObj PriorityQueueCCE = new("PRIORITY", "Specifies the queue priority", 0);
        public static readonly IntParameterObj OptOutOfRecordingsCCE = new("OPTOUTREC", "Specifies the queue ability to opt out of recording (DTMF 3)", 0);

        // Holiday Service
        public static readonly StringParameterObj InvalidKeyPress = new("REDIRECT_UNKNOWN_TO", "When an invalid key press is pressed in a digital Receptionist transfer to some destination", string.Empty);

        // Call Parking
        public static readonly StringParameterObj CallParkingMusicOnHold = new("PARK_MOH_SOURCE", "Specify alternative source for the audio provided for parked calls", string.Empty);
        /// <summary>
        /// The park timeout, pickup timeout, timeout destination and auto pickup switch are all
        /// strings with empty defaults. This holds even for values that are a number of seconds or
        /// an on/off choice, so each reader has to convert the text.
        /// </summary>
        public static readonly StringParameterObj CallParkingTimeout = new("PARK_TIMEOUT", "Specifies the amount of seconds to reach timeout for parked calls", string.Empty);
        public static readonly StringParameterObj CallParkingTimeoutPickup = new("PARK_TIMEOUT_PICKUP", "Keeps the timeout value when the automatic pickup is enabled", string.Empty);
        public static readonly StringParameterObj CallParkingTimeoutDest = new("PARK_TIMEOUT_DESTINATION", "Specifies the action when a call is parked and reached the timeout", string.Empty);
        public static readonly StringParameterObj CallParkingAutoPickup = new("PARK_AUTOPICKUP", "Enable Automatic Pickup option to automatically un-park calls that are currently parked", string.Empty);

        // Remote PBX
        public static readonly BoolParameterObj RemotePbxPublishInfo = new("REMOTEPBX_PUBLISH", "Specify if the current PBX can send information to the remote BRIVOLIA PBX", false);
        /// <summary>
        /// Publishing and receiving are separate flags, both false by default, so enabling one
        /// direction of the link does not enable the other.
        /// </summary>
        public static readonly BoolParameterObj RemotePbxReceiveInfo = new("REMOTEPBX_RECEIVE", "Specify if the current PBX can receive information from the remote BRIVOLIA PBX", false);

        public static readonly StringParameterObj RemotePbxIP = new("REMOTEPBX_IP", "Specifies the BRIVOLIA PBX remote IP Address", string.Empty);
        public static readonly StringParameterObj RemotePbxPort = new("REMOTEPBX_PORT", "Specifies the BRIVOLIA PBX HTTP port", string.Empty);
        public static readonly StringParameterObj RemotePbxUsers = new("REMOTEPBX_USERS", "Specifies the extensions that can view this PBX connection", string.Empty);
        public static readonly StringParameterObj RemotePbxPrefix = new("REMOTEPBX_PREFIX", "Specifies the prefix needed to reach the remote PBX", string.Empty);
        public static readonly StringParameterObj RemotePbxUri = new("REMOTEPBX_URI", "Specifies the BRIVOLIA PBX remote URI to MyPhone server", string.Empty);
        public static readonly StringParameterObj DefaultHolidayPrompt = new("DEFAULTHOLIDAYPROMPT", "Contains the path to the default holiday prompt used by the holiday service digital receptionist to play in case the specific holiday does not have a holiday prompt", string.Empty);

        // Billing
        public static readonly StringParameterObj BillingNotificationPrm = new("BILLINGNOTIFIER", "Used to notify other applications when billing changes", "0");

        // Shared parking extensions
        public static readonly StringParameterObj SharedParkingCount = new("SHAREDPARKINGCOUNT", "Specifies the number of shared parking extensions", string.Empty);

        // PIN Protect
        public static readonly StringParameterObj PINProtect = new("PINPROTECTED", "Pin protect feature for extension", "0");
        /// <summary>
        /// The PIN protect switch and its unlock timeout both default to the text "0" rather than a
        /// bool and an integer. The timeout unit is not stated here.
        /// </summary>
        public static readonly StringParameterObj PINProtectTimeout = new("PINPROTECTEDUNLOCKTIMEOUT", "The timeout for PIN protect feature", "0");

        // Profile scheduler
        public static readonly BoolParameterObj AutoSchedulerEnabled = new("PROFILE_AUTOSWITCH", "Auto switch profile enabled", false);
        /// <summary>
        /// Automatic profile switching is a bool defaulting to false. The three target profiles
        /// that follow are strings with empty defaults, one each for the available, away and
        /// do-not-disturb states.
        /// </summary>
        public static readonly StringParameterObj SchedulerProfileAvailable = new("PROFILE_AVAILABLE", "Set profile when available", string.Empty);
        public static readonly StringParameterObj SchedulerProfileAway = new("PROFILE_AWAY", "Set profile when away", string.Empty);
        public static readonly StringParameterObj SchedulerProfileDND = new("PROFILE_DND", "Set profile when dnd", string.Empty);
        /// <summary>
        /// The branding entries hold a logo image, a main image and a URL, each as text with an
        /// empty default.
        /// </summary>
        public static readonly StringParameterObj BrandLogoImage = new("BRAND_LOGO_IMAGE", "Brand logo image", string.Empty);
        public static readonly StringParameterObj BrandMainImage = new("BRAND_MAIN_IMAGE", "Brand main image", string.Empty);
        public static readonly StringParameterObj BrandUrl = new("BRAND_URL", "Brand URL", string.Empty);

        /// <summary>
        /// The two custom profile names default to display text, "Available 2" and "Out of office
        /// 2", which stored values can replace.
        /// </summary>
        public static readonly StringParameterObj Custom1Name = new("CUSTOM1NAME", "The name used for custom1 profile", "Available 2");
        public static readonly StringParameterObj Custom2Name = new("CUSTOM2NAME", "The name used for custom2 profile", "Out of office 2");
        public static readonly BoolParameterObj AllowChangePasswords = new("ALLOW_CHANGE_PASSWORDS", "Allow passwords change for BRIVOLIA Apps", false);
        public static readonly BoolParameterObj HideInteractionHistory = new("HIDE_INTERACTION_HISTORY", "Hide Interaction History", false);
        public static readonly BoolParameterObj HideAbandonedQueueCalls = new("HIDE_QUEUE_CALLS", "Hide Abandoned Queue Calls from Recents to Users and Receptionists", false);
        public static readonly BoolParameterObj ChatIsEnabled = new("CHAT_IS_ENABLED", "Allow Chat", true); // by default is enabled
        public static readonly IntParameterObj HideSystemExtensions = new("HIDE_DN_BY_TYPE", "Hide System Extensions", 0); // by default visible

        public static readonly BoolParameterObj HideCrmContacts = new("HIDE_CRM_CONTACTS", "Hide CRM Contacts from BRIVOLIA Apps Company Phonebook", false);

        /// <summary>
        /// EnumNameParameterObj takes the enum member itself as its default, here
        /// XAvatarStyle.Square. The transcription mode below uses EnumValueParameterObj instead, so
        /// the two enum settings go through different descriptor types.
        /// </summary>
        public static readonly EnumNameParameterObj<XAvatarStyle> AvatarStyle = new("AVATAR_STYLE", "Avatar style: Square / Circle", XAvatarStyle.Square);

        // Switch Board Settings
        public static readonly StringParameterObj OperatorExt = new("OPERATOR", "Operator extension number", string.Empty);
        public static readonly BoolParameterObj AllFWToExtFrmGrp = new("ALLOWFWDTOEXTFROMGRP", "Allows members of ring groups and queue to forward all calls to external numbers. Requires that the gateway must be able to and configured to accept a call ONLY when the calle has answered the call", false);
        public static readonly BoolParameterObj BusyPrompt = new("BUSYPROMPT", "Play Busy prompt when extension is busy", false);
        public static readonly BoolParameterObj EnOutCallsVM = new("VMDIALOUTENABLED", "Enable Outgoing calls in Voicemail Menu", false);
        public static readonly BoolParameterObj LimitPickupToGroup = new("LIMIT_PICKUP_TO_GROUP", "Only extensions from group can pickup the call.", false);
        public static readonly BoolParameterObj DisableOutbInOutHours = new("DISABLE_OUTBOUND_IN_OOH", "Automatically disable Outbound calls on all Ports outside Office hours", false);

        // BusyMonitor
        public static readonly StringParameterObj DialCodeBusyMonitor = new("BUSYMONITOR", "Configure a unique DialCode (Example *3*) to enable this feature", string.Empty);
        /// <summary>
        /// The busy monitor timeout defaults to 2, while its dial code on the line above defaults
        /// to empty. The *3* in that description is an example, not a default.
        /// </summary>
        public static readonly IntParameterObj BusyMonitorTimeout = new("BUSYMONITOR_TIMEOUT", "Configure a timeout that caller will wait for destination to answer", 2);

        /// <summary>
        /// The default 0 disables the minimum, per the description. A value of 1500 would drop
        /// voicemails of 1.5 seconds or less, since the description says less or equal.
        /// </summary>
        public static readonly IntParameterObj VoicemailMinDuration = new("MINVOICEMAILDURATION", "Voice mails that are less or equal to the value specified are not saved. Default value is 0 - disabled. Value is in milliseconds 0", 0);
        /// <summary>
        /// The default is 30 days, but auto deletion is switched by VoicemailAutoDeleteEnabled
        /// further down, which defaults to false. The day count and the switch are therefore set
        /// separately.
        /// </summary>
        public static readonly IntParameterObj VoicemailAutoDeleteAfterDays = new("DELETE_VM_OLDER_THEN", "Delete voicemails older than this amount of days", 30);

        /// <summary>
        /// The default is TranscribeLevel.Inherit. Unlike AvatarStyle, this entry uses
        /// EnumValueParameterObj.
        /// </summary>
        public static readonly EnumValueParameterObj<TranscribeLevel> DNTranscriptionMode = new("TRANSCRIPTION_MODE", "Transcription override mode", TranscribeLevel.Inherit);

        /// <summary>
        /// The engine is stored as its enum name: TranscribeEngine.None.ToString() yields the
        /// member name, so the default is the text "None". Renaming that enum member changes this
        /// default string.
        /// </summary>
        public static readonly StringParameterObj VoicemailTranscribeEngine = new("VMAIL_TRANSCRIBE_ENGINE", "Transcribe engine type", TranscribeEngine.None.ToString());
        public static readonly StringParameterObj VoicemailTranscribeRegion = new("VMAIL_TRANSCRIBE_REGION", "Region for Voicemail Transcription", string.Empty);
        public static readonly StringParameterObj VoicemailTranscribeSecret = new("VMAIL_TRANSCRIBE_SECRET", "Secret key for Voicemail Transcription", string.Empty);
        public static readonly StringParameterObj VoicemailTranscribeLanguage = new("VMAIL_TRANSCRIBE_LANGUAGE", "Language for Voicemail Transcription", string.Empty);
        /// <summary>
        /// The list of languages is a single string with an empty default, not a list descriptor.
        /// </summary>
        public static readonly StringParameterObj VoicemailTranscribeLanguages = new("VMAIL_TRANSCRIBE_LANGUAGES", "List of available languages for Voicemail Transcription", string.Empty);

        /// <summary>
        /// With the default VoicemailQuota of 5 and this default of 75 percent, the notification
        /// point is 3.75 (5 × 0.75) in the quota's unit.
        /// </summary>
        public static readonly IntParameterObj VoicemailSendEmailQuota = new("SEND_EMAIL_WHEN_VMQUOTA_REACHED", "percent of used voicemail quota for sending notification e-mail", 75);

        public static readonly StringParameterObj VoicemailBoxPath = new("VOICEMAILBOX_PATH", "Path to voice mail box", string.Empty);
        public static readonly IntParameterObj VoicemailQuota = new("INST_QUOTA_VMBOX", "Voicemail quota", 5);
        public static readonly BoolParameterObj VoicemailAutoDeleteEnabled = new("INST_AUTODELETE_VOICEMAIL", "Enable voicemail auto deletion", false);
        public static readonly StringParameterObj QueueGreeting = new("GREETING_DEFAULT", "Custom default group voicemail greeting", string.Empty);
        public static readonly BoolParameterObj CrmPhonebookSync = new("CRM_PHONEBOOK_SYNC", string.Empty, false);

        /// <summary>
        /// Keeping log backups is off by default, while the day count defaults to 3 and the binary
        /// log file cap to 2. The counts are stored whether or not keeping is switched on.
        /// </summary>
        public static readonly BoolParameterObj KeepBackupLogs = new("MAINTENANCE_KEEP_LOGS", "Keep backup of log files", false);
        public static readonly IntParameterObj CmLogVerbosity = new("CMLOG_VERBOSITY", "", 2);
        public static readonly IntParameterObj KeepLogsDays = new("MAINTENANCE_KEEP_DAYS", "Number of days to keep backup logs", 3);
        public static readonly IntParameterObj BinLogsMaxFiles = new("MAINTENANCE_CMBINLOG_MAXFILES", "Maximum number of binary log files to keep", 2);
        // 3600 sec.
        public static readonly IntParameterObj DownloadTimeout = new("MC_DOWNLOADTIMEOUT", "File download timeout for updates (seconds)", 3600);

        public static readonly StringParameterObj HotelIvr = new("HOTELIVR", "", string.Empty);

        // backup
        public static readonly StringParameterObj BackupRepositoryPath = new("INST_BACKUP_REPOSITORY", "FTP backup repository for tenant in cloud", "ftp://");
        public static readonly StringParameterObj BackupRepositoryUser = new("INST_BACKUP_REPOSITORY_USER", "FTP backup repository for tenant in cloud", string.Empty);
        public static readonly StringParameterObj BackupRepositoryPassword = new("INST_BACKUP_REPOSITORY_PASS", "FTP backup repository for tenant in cloud", string.Empty);
        public static readonly IntParameterObj BackupRepositoryFileSystem = new("INST_BACKUP_REPOSITORY_FILESYSTEM", "Type of backup file system", 0);
        public static readonly StringParameterObj BackupRepositoryGDrivePath = new("INST_BACKUP_REPOSITORY_GDRIVE_PATH", "Path to backup repository inside GDrive", string.Empty);
        // NS - Network Share
        public static readonly StringParameterObj BackupNSPath = new("INST_BACKUP_NS_PATH", "Network Share path", "smb://");
        public static readonly StringParameterObj BackupNSDomain = new("INST_BACKUP_NS_DOMAIN", "Network Share user domain", string.Empty);
        public static readonly StringParameterObj BackupNSUser = new("INST_BACKUP_NS_USER", "Network Share user", string.Empty);
        public static readonly StringParameterObj BackupNSPassword = new("INST_BACKUP_NS_PASSWORD", "Network Share password", string.Empty);
        public static readonly StringParameterObj BackupNSOptions = new("INST_BACKUP_NS_OPTIONS", "Network Share specific options", string.Empty);
        // SFTP
        public static readonly StringParameterObj BackupSftpPath = new("INST_BACKUP_SFTP_PATH", "SFTP path", "sftp://");
        public static readonly StringParameterObj BackupSftpUser = new("INST_BACKUP_SFTP_USER", "SFTP user", string.Empty);
        public static readonly StringParameterObj BackupSftpPassword = new("INST_BACKUP_SFTP_PASSWORD", "SFTP Password", string.Empty);
        public static readonly StringParameterObj BackupSftpPrivateKey = new("INST_BACKUP_SFTP_PRIVATEKEY", "SFTP PrivateKey", string.Empty);
        public static readonly StringParameterObj BackupSftpPrivateKeyName = new("INST_BACKUP_SFTP_PRIVATEKEY_NAME", "SFTP PrivateKey file name", string.Empty);
        // GB - Google buckets
        public static readonly StringParameterObj BackupGbJson = new("INST_BACKUP_GB_JSON", "Google Bucket json", string.Empty);
        /// <summary>
        /// The bucket set holds the JSON credentials text, its file name and a path inside the
        /// bucket, all defaulting to empty.
        /// </summary>
        public static readonly StringParameterObj BackupGbJsonFileName = new("INST_BACKUP_GB_JSON_NAME", "Google Bucket json file name", string.Empty);
        public static readonly StringParameterObj BackupGbPath = new("INST_BACKUP_GB_PATH", "Path inside Bucket", string.Empty);

        public static readonly StringParameterObj SharePointPath = new("INST_SHAREPOINT_PATH", "Path inside SharePoint", string.Empty);

        // info about last backup
        public static readonly StringParameterObj BackupLastDateTime = new("INST_BACKUP_LAST_DATETIME", "Specifies the end time hour update", string.Empty);

        // Backup (Cloud + On Premise)
        public static readonly BoolParameterObj PsBackupEncryptEnabled = new("BACKUP_PASSWORD_ENABLED", "Backup encryption enabled", false);
        /// <summary>
        /// Encryption is switched by the flag on the line above, which defaults to false, and the
        /// password is a separate string. Nothing in this class checks that a password is set when
        /// encryption is on.
        /// </summary>
        public static readonly StringParameterObj PsBackupEncryptPassword = new("BACKUP_PASSWORD", "Scheduled backup password", string.Empty);
        public static readonly BoolParameterObj PsBackupNoCompression = new("BACKUP_NO_COMPRESSION", "Disable backup compression", false);
        /// <summary>
        /// Three backups are kept by default, as the description's amount to keep.
        /// </summary>
        public static readonly IntParameterObj PsBackupBackupRotationCount = new("BACKUP_HISTORY_COUNT", "Amount of backups to keep", 3);

        // Fax
        public static readonly StringParameterObj FaxOverEmailGateway = new("FAXOVEREMAILGATEWAY", "The brivolia fax extension", string.Empty);
        public static readonly IntParameterObj G711ToT38Failback = new("FAX_PCMU_T38_FALLBACK_TIMEOUT", "Specifies T38 failback timeout for faxes", 0);
        public static readonly BoolParameterObj FaxAutoCleanup = new("FAX_AUTO_CLEANUP", "Cleanup old sent faxes daily", false);
        /// <summary>
        /// Fax cleanup is a daily switch defaulting to false, and the age limit defaults to 7 days.
        /// The age has its own key and is stored even while cleanup is off.
        /// </summary>
        public static readonly IntParameterObj FaxMaxAge = new("FAX_MAX_AGE", "Delete faxes older than this amount of days", 7);

        // Updates
        public static readonly StringParameterObj DownloadsUrl = new("DOWNLOADS_URL", "URL to downloads for this version", string.Empty);

        /// <summary>
        /// The recording and voicemail stop markers are integers defaulting to 0, not bools.
        /// </summary>
        public static readonly IntParameterObj StopRecordings = new("STOP_RECORDINGS", "Is recording stopped", 0);
        public static readonly IntParameterObj StopVMRecordings = new("STOP_VM", "Is voicemail recording stopped", 0);
        /// <summary>
        /// With the default recordings quota of 5 and this default of 75 percent, the notification
        /// point is 3.75 in the quota's unit. The voicemail threshold uses the same 75.
        /// </summary>
        public static readonly IntParameterObj RecordingSendEmailQuota = new("SEND_EMAIL_WHEN_RECQUOTA_REACHED", "percent of used recordings quota for sending notification e-mail", 75);

        public static readonly BoolParameterObj FirewallCheckResult = new("FIREWALL_CHECKER_RESULT", "Last firewall check success", false);

        public static readonly BoolParameterObj FirmwareAutoCleanup = new("FIRMWARE_AUTO_CLEANUP", "Cleanup unused firmwares daily", false);

        public static readonly StringParameterObj CustomDNDProfile = new("DND_PROFILE_NAME", "Change DND for IP Phones to use profile status", string.Empty);

        public static readonly BoolParameterObj PhoneAllowMultiFirmwares = new("IPPHONE_MULTI_FIRMWARES", "Allow alternative firmwares (i.e. localized/3rd party firmware other default BRIVOLIA supported firmware)", false);

        public static readonly BoolParameterObj AllowMultiQueueRingtones = new("CUSTOMIZE_QUEUE_RINGTONES", "Allow multiple ringtones per queue", false);

        public static readonly BoolParameterObj UseRpcForLocalPhones = new("RPS_LOCAL", "use rpc for local phones", false);

        /// <summary>
        /// The Fanvil interval is in minutes: the default 720 is 12 hours, inside the 5 to 9999
        /// range the description gives. That range is description text only, and this declaration
        /// does not check it.
        /// </summary>
        public static readonly IntParameterObj PhonebookUpdateFanvil = new("PHONEBOOK_UPDATE_FANVIL", "Specify Phonebook update interval. Allowed values from 5 to 9999 minutes. Set to 0 to disable.", 720);

        /// <summary>
        /// The Yealink interval is in seconds: the default 21600 is 6 hours. The allowed 3600 to
        /// 2592000 span runs from one hour to 30 days (2592000 / 86400 = 30).
        /// </summary>
        public static readonly IntParameterObj PhonebookUpdateYealink = new("PHONEBOOK_UPDATE_YEALINK", "Specify Phonebook update interval. Allowed values from 3600 to 2592000 seconds. Set to 0 to disable.", 21600);

        /// <summary>
        /// Snom uses the same unit and range as Yealink, but its default of 86400 seconds is 24
        /// hours.
        /// </summary>
        public static readonly IntParameterObj PhonebookUpdateSnom = new("PHONEBOOK_UPDATE_SNOM", "Specify Phonebook update interval. Allowed values from 3600 to 2592000 seconds. Set to 0 to disable.", 86400);

        /// <summary>
        /// The Grandstream interval is in minutes, and its default of 720, or 12 hours, is the top
        /// of its 5 to 720 range. It cannot be raised without leaving that range.
        /// </summary>
        public static readonly IntParameterObj PhonebookUpdateGrandstream = new("PHONEBOOK_UPDATE_GRANDSTREAM", "Specify Phonebook update interval. Allowed values from 5 to 720 minutes. Set to 0 to disable.", 720);

        public static readonly StringParameterObj HotDeskingCurrentUser = new("HOTDESKING_ASSIGNMENT", "Current logged in user", "");

        public static readonly BoolParameterObj HotDeskingAutoLogout = new("HDM_AUTO_LOGOUT", "Auto logout switch", false);

        /// <summary>
        /// The default 00:00 is midnight in the 24-hour HH:MM format. The time is text, so this
        /// descriptor does not reject a form such as 7:05 without a leading zero.
        /// </summary>
        public static readonly StringParameterObj HotDeskingAutoLogoutTime = new("HDM_AUTO_LOGOUT_TIME", "Auto logout time in 24h HH:MM format", "00:00");

        /// <summary>
        /// The default zone is an identifier held as the text "6", with its offset on the following
        /// line as "-8:00". These are separate keys, so changing the identifier does not update the
        /// offset.
        /// </summary>
        public static readonly StringParameterObj PsDefaultTimeZoneId = new("TIMEZONE_GLOBAL_ID", "Default Time Zone", "6");

        /// <summary>
        /// The offset text is signed hours and minutes; -8:00 is eight hours behind UTC, or -480
        /// minutes.
        /// </summary>
        public static readonly StringParameterObj PsDefaultTimeZoneOffset = new("TIMEZONE_GLOBAL_ZONE", "Default Time Zone Offset", "-8:00");

        public static readonly BoolParameterObj Microsoft365TeamsEnabled = new("TEAMS_ENABLED", "Microsoft Teams Enabled", false);

        public static readonly StringParameterObj Microsoft365TeamsSbcFqdn = new("TEAMS_SBC_FQDN", "Microsoft Teams SBC Fqdn", string.Empty);

        public static readonly StringParameterObj Microsoft365TeamsAreaCode = new("TEAMS_AREA_CODE", "Microsoft Teams Area Code", string.Empty);

        /// <summary>
        /// The Teams TLS port is an integer defaulting to 5062, unlike the string-typed ports
        /// elsewhere in the class.
        /// </summary>
        public static readonly IntParameterObj Microsoft365TeamsTlsPort = new("TEAMS_SBC_TLS_PORT", "Microsoft Teams TLS Port", 5062);

        public static readonly StringParameterObj Microsoft365TeamsDialPlan = new("TEAMS_DIAL_PLAN", "Microsoft Teams Dial Plan", "US");

        public static readonly StringParameterObj SystemLanguageOverride = new("SYSTEM_LANGUAGE_OVERRIDE", "Overrides the System Language", string.Empty);

        public static readonly StringParameterObj ProvisioningFolderRoot = new("PROVISIONING_FOLDER_ROOT", "Provisioning folder", string.Empty);

        public static readonly StringParameterObj ProvisioningSubFolder = new("PROVISIONING_FOLDER", "Subfolder of provisioning URL. Provisioning URL location is provided by Web Core", string.Empty);

        /// <summary>
        /// The four provisioning link entries, external and local each with a Sec variant, have
        /// empty descriptions and empty defaults.
        /// </summary>
        public static readonly StringParameterObj ProvisioningLinkExt = new("PROVISIONING_LINK_EXT", string.Empty, string.Empty);

        public static readonly StringParameterObj ProvisioningLinkExtSec = new("PROVISIONING_LINK_EXT_SEC", string.Empty, string.Empty);

        public static readonly StringParameterObj ProvisioningLinkLocal = new("PROVISIONING_LINK_LOCAL", string.Empty, string.Empty);

        public static readonly StringParameterObj ProvisioningLinkLocalSec = new("PROVISIONING_LINK_LOCAL_SEC", string.Empty, string.Empty);

        /// <summary>
        /// The emergency group holds external e-mails, chat recipients as an integer, a call target
        /// and a prompt. All have empty descriptions, so the key is their only label here.
        /// </summary>
        public static readonly StringParameterObj EmergencyExternalEmails = new("EMERGENCY_EXTERNAL_EMAILS", string.Empty, string.Empty);

        public static readonly IntParameterObj EmergencyChatRecipients = new("EMERGENCY_CHAT_RECIPIENTS", string.Empty, 0);

        public static readonly StringParameterObj EmergencyCallTo = new("EMERGENCY_CALL_TO", string.Empty, string.Empty);

        public static readonly StringParameterObj EmergencyPlayPrompt = new("EMERGENCY_PLAY_PROMPT", string.Empty, string.Empty);

        public static readonly StringParameterObj CDMReset = new("CDM_EX_RESET", "Reload company directory service", string.Empty);

        /// <summary>
        /// Exchange directory sync uses a URL, a user account and its password, then public folders
        /// and mailbox addresses to sync, all text with empty defaults. The calendar profile switch
        /// below is a bool defaulting to false.
        /// </summary>
        public static readonly StringParameterObj CDMExchangeURL = new("CDM_EX_URL", "MS Exchange OWA URL", string.Empty);
        public static readonly StringParameterObj CDMExchangeUser = new("CDM_EX_USER", "Impersonated User Account", string.Empty);
        public static readonly StringParameterObj CDMExchangePassword = new("CDM_EX_PASS", "Impersonated User Password", string.Empty);

        public static readonly StringParameterObj CDMExchangeFolders = new("CDM_EX_PUB", "Public Folders to sync from MS Exchange", string.Empty);
        public static readonly StringParameterObj CDMExchangeEmailAddresses = new("CDM_EX_MAIL", "User Accounts to sync from MS Exchange", string.Empty);

        public static readonly BoolParameterObj CDMExchangeCallendarProfileSwitching = new("CDM_EX_CAL_ENABLED", "Enable Calendar Profile Switching", false);

        /// <summary>
        /// These two hold the last check results: unsupported trunks defaults to false and phone
        /// support to true.
        /// </summary>
        public static readonly BoolParameterObj SiHasUnsupportedTrunks = new("SI_HASUNSUPPORTEDTRUNKS", "Last unsupported trunks check result", false);
        public static readonly BoolParameterObj SiPhoneStatus = new("SI_PHONESTATUS", "Last all phones supported check result", true);

        public static readonly BoolParameterObj BackupUseTmpFile = new("ALWAYS_USE_TMP_FILE_FOR_BACKUP", "Create zip locally and then upload", false);

        /// <summary>
        /// The four manual archive signals are independent bools defaulting to false, one each for
        /// recordings, chat, voicemail and fax. All four share the same description text.
        /// </summary>
        public static readonly BoolParameterObj ManualArchiveRec = new("MANUAL_ARCHIVE_REC", "Signal to trigger archiving now", false);
        public static readonly BoolParameterObj ManualArchiveChat = new("MANUAL_ARCHIVE_CHAT", "Signal to trigger archiving now", false);
        public static readonly BoolParameterObj ManualArchiveMail = new("MANUAL_ARCHIVE_VMAIL", "Signal to trigger archiving now", false);
        public static readonly BoolParameterObj ManualArchiveFax = new("MANUAL_ARCHIVE_FAX", "Signal to trigger archiving now", false);
    }
}
