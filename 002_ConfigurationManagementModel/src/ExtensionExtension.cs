/*
 * Reads and writes per-extension settings as typed get/set extension methods, mostly on Extension
 * and, for phonebook visibility, on DN. Each setting is a static parameter object holding a
 * property key, a description and sometimes a default. The accessors pass that object to the
 * extension's GetProperty or SetProperty, so each setting is read and written through one typed
 * definition. Some getters do more than a plain read. The voicemail PIN falls back to a
 * system-wide parameter, admin and gateway access read as false when unset, web client access
 * reads as true when unset, and some flags depend only on whether a property exists. A few
 * settings use raw string keys instead of parameter objects.
 */
using System.Linq;
using GenericUtilsNet;
using ExtensionUtils;
using System;
using SOLLAVEX.Configuration;
using Task = System.Threading.Tasks.Task;
namespace ConfigurationManagementModel {
    /// <summary>
    /// All members are static, so each parameter object is created once when the type is
    /// initialised and is shared by every extension these methods are called on.
    /// </summary>
    public static class ExtensionExtension
    {

        
        internal static readonly BoolParameterObj RecordExternalCallsOnly = new("RECORD_EXTERNAL_CALLS_ONLY", "Record external calls only");
        
        /// <summary>
        /// Holds another extension's number as text; the getter reads it back through the untyped
        /// GetPropertyValue by the object's Name, while the setter writes through the typed object.
        /// </summary>
        internal static readonly StringParameterObj PsHotdeskingAssignment = new ("HOTDESKING_ASSIGNMENT", "The number of associated extension");
        
        internal static readonly BoolParameterObj AllowToUseHotdesking = new ("HOTDESKING_ENABLED", "Allow user to use hotdesking phones");

        /// <summary>
        /// The third argument sets a default of true, so an extension that never stored this flag
        /// reads as allowed to control its own recordings.
        /// </summary>
        internal static readonly BoolParameterObj AllowOwnRecordings = new ("ALLOW_OWN_RECORDINGS", "Allow user to control own recordings", true);
        
        internal static readonly BoolParameterObj ExtensionSendEmailMissedCalls = new ("EMAILMISSEDCALL", "Send email on missed call to this extension");

        internal static readonly BoolParameterObj ExtensionHideInPhonebook = new ("DONT_SHOW_EXT_IN_PHBK", "Do not show extension in BRIVOLIA company phonebook");
        
        internal static readonly BoolParameterObj ExtensionAllowWebMeeting = new ("WEBMEETING_ENABLED", "Allow user to organize BRIVOLIA Webmeeting Video Conferences");

        /// <summary>
        /// A plain string key with no parameter object, so its getter and setter use the
        /// string-keyed overloads and no description or default is attached.
        /// </summary>
        private const string WebMeetingFriendlyName = "WM_FRIENDLYNAME";
        
        internal static readonly StringParameterObj ExtensionIntegrationName = new ("INTEGRATION_NAME", "Integration package filename");

        internal static readonly StringParameterObj ExtensionMobileNumber = new ("MOBILENUMBER", "Mobile number");
        
        internal static readonly BoolParameterObj ExtensionCallScreening = new ("REBOUNDSCREENING", "Specifies the call screening");
        
        /// <summary>
        /// Returns the stored filename as it is; neither this getter nor the setter trims or
        /// validates it.
        /// </summary>
        public static string GetIntegrationName(this Extension ex)
        {
             return ex.GetProperty(ExtensionIntegrationName);
        }

        public static void SetIntegrationName(this Extension ex, string filename)
        {
            ex.SetProperty(ExtensionIntegrationName, filename);
        }

        public static bool GetCallScreening(this Extension ex)
        {
            return ex.GetProperty(ExtensionCallScreening);
        }
        
        public static void SetCallScreening(this Extension ex, bool enable)
        {
            ex.SetProperty(ExtensionCallScreening, enable);
        }

        /// <summary>
        /// This is only the permission flag; the extension actually assigned for hotdesking is
        /// stored separately under PsHotdeskingAssignment.
        /// </summary>
        public static bool GetAllowToUseHotdesking(this Extension ex)
        {
            return ex.GetProperty(AllowToUseHotdesking);
        }
        
        public static void SetAllowToUseHotdesking(this Extension ex, bool enable)
        {
            ex.SetProperty(AllowToUseHotdesking, enable);
        }
        
        
        public static bool GetSendEmailMissedCalls(this Extension ex)
        {
            return ex.GetProperty(ExtensionSendEmailMissedCalls);
        }
        
        public static void SetSendEmailMissedCalls(this Extension ex, bool enable)
        {
            ex.SetProperty(ExtensionSendEmailMissedCalls, enable);
        }
        
        public static bool GetAllowWebMeeting(this Extension ex)
        {
            return ex.GetProperty(ExtensionAllowWebMeeting);
        }
        
        public static void SetAllowWebMeeting(this Extension ex, bool enable)
        {
            ex.SetProperty(ExtensionAllowWebMeeting, enable);
        }
        
        public static bool GetAllowOwnRecordings(this Extension ex)
        {
            return ex.GetProperty(AllowOwnRecordings);
        }
        
        public static void SetAllowOwnRecordings(this Extension ex, bool enable)
        {
            ex.SetProperty(AllowOwnRecordings, enable);
        }
        
        public static bool GetRecordExternalCallsOnly(this Extension ex)
        {
            return ex.GetProperty(RecordExternalCallsOnly);
        }
        
        public static void SetRecordExternalCallsOnly(this Extension ex, bool enable)
        {
            ex.SetProperty(RecordExternalCallsOnly, enable);
        }
        
        
        /// <summary>
        /// Uses the shared ParameterDefinitions.RecordingNotification definition instead of a field
        /// of this class, so the value lives under whatever key that definition names.
        /// </summary>
        public static bool GetRecordEmailNotify(this Extension ex)
        {
            return ex.GetProperty(ParameterDefinitions.RecordingNotification);
        }
        
        public static void SetRecordEmailNotify(this Extension ex, bool enable)
        {
            ex.SetProperty(ParameterDefinitions.RecordingNotification, enable);
        }


        /// <summary>
        /// Extends DN rather than Extension, so phonebook visibility can be read and set on any DN
        /// instance.
        /// </summary>
        public static bool GetHideInPhonebook(this DN ex)
        {
            return ex.GetProperty(ExtensionHideInPhonebook);
        }
        
        public static void SetHideInPhonebook(this DN ex, bool enable)
        {
            ex.SetProperty(ExtensionHideInPhonebook, enable);
        }
        
        
        
        
        /// <summary>
        /// Stored independently of ExtensionPinProtectTimeout; turning protection on does not
        /// require a timeout to be set.
        /// </summary>
        internal static readonly BoolParameterObj ExtensionPinProtected = new ("PINPROTECTED", "Pin protect feature for extension");
       
       
        /// <summary>
        /// Returns only the on/off flag; the unlock timeout is read separately through
        /// GetPinProtectTimeout.
        /// </summary>
        public static bool GetPinProtected(this Extension ex)
        {
            return ex.GetProperty(ExtensionPinProtected);
        }
        
        public static void SetPinProtected(this Extension ex, bool enabled)
        {
            ex.SetProperty(ExtensionPinProtected, enabled);
        }
        
        /// <summary>
        /// An integer with no explicit default, stored and returned unchanged, so any range check
        /// is left to the caller.
        /// </summary>
        internal static readonly IntParameterObj ExtensionPinProtectTimeout = new ("PINPROTECTEDUNLOCKTIMEOUT", "The timeout for PIN protect feature");
        
        public static int GetPinProtectTimeout(this Extension ex)
        {
            return ex.GetProperty(ExtensionPinProtectTimeout);
        }
        
        
        public static void SetPinProtectTimeout(this Extension ex, int timeout)
        {
            ex.SetProperty(ExtensionPinProtectTimeout, timeout);
        }
        
        
        /// <summary>
        /// Declared public, unlike the parameter objects around it, so code outside this assembly
        /// can use the object directly.
        /// </summary>
        public static readonly BoolParameterObj ExtensionAllowLanOnly = new ("ALLOW_LAN_ONLY", "Blocks an extension from being registered outside the network");
        
        public static bool GetAllowLanOnly(this Extension ex)
        {
            return ex.GetProperty(ExtensionAllowLanOnly);
        }
        
        public static void SetAllowLanOnly(this Extension ex, bool enable)
        {
            ex.SetProperty(ExtensionAllowLanOnly, enable);
        }
        
        internal static readonly BoolParameterObj  ExtensionBlockRemoteTunnel = new ("BLOCKREMOTETUNNEL", "Block Remote extensions registering to the BRIVOLIA Phone System using tunnel connections");
        
        public static bool GetBlockRemoteTunnel(this Extension ex)
        {
            return ex.GetProperty(ExtensionBlockRemoteTunnel);
        }
        
        public static void SetBlockRemoteTunnel(this Extension ex, bool enable)
        {
            ex.SetProperty(ExtensionBlockRemoteTunnel, enable);
        }
        
     
        
       
        
       
        
        internal static readonly BoolParameterObj ExtensionAccessEnabled = new ("PHONESYSUSER_ACCESS", "Specifies if the extension has access to the BRIVOLIA Phone System");
       
        /// <summary>
        /// The per-extension value takes priority. If ExtensionVMPinAuth is stored for this
        /// extension, that value is returned even when it is false. Only when it is empty does the
        /// system-wide VoiceMailPinRequiredGen parameter decide. Example: extension stores false
        /// and the system says true gives false; nothing stored and the system says true gives
        /// true.
        /// </summary>
        public static bool GetVMPinEnabled(this Extension ex, IPhoneSystem ps)
        {
            if (!ex.IsPropertyEmpty(ExtensionVMPinAuth))
                return ex.GetProperty(ExtensionVMPinAuth);
            return ps.GetParameter(ParameterDefinitions.VoiceMailPinRequiredGen);
        }

        /// <summary>
        /// Storing either true or false makes the property non-empty, so after this call
        /// GetVMPinEnabled stops using the system-wide parameter for this extension.
        /// </summary>
        public static void SetVMPinEnabled(this Extension ex, bool enabled)
        {
            ex.SetProperty(ExtensionVMPinAuth, enabled);
        }
        /// <summary>
        /// Unlike GetAccessAdmin, this does not check for emptiness first, so an unset value comes
        /// from whatever the parameter object yields.
        /// </summary>
        public static bool GetManagementConsoleAccessEnabled(this Extension ex)
        {
            return ex.GetProperty(ExtensionAccessEnabled);
        }
        
        public static void SetManagementConsoleAccessEnabled(this Extension ex, bool accessEnabled)
        {
            ex.SetProperty(ExtensionAccessEnabled, accessEnabled);
        }
        
        internal static readonly IntParameterObj ExtensionAccessRole = new ("EXT_MC_ACCESS_TYPE", "Specifies role access to the BRIVOLIA Phone System", 0);
        
        internal static readonly BoolParameterObj ExtensionAccessAdmin = new ("EXT_MC_ACCESS_SYSTEM", "Specifies admin access to the BRIVOLIA Phone System");
        
        /// <summary>
        /// An unset property reads as false. The emptiness test short-circuits before GetProperty
        /// is called, so admin access is granted only when true has been stored explicitly.
        /// </summary>
        public static bool GetAccessAdmin(this Extension ex)
        {
            return !ex.IsPropertyEmpty(ExtensionAccessAdmin) && ex.GetProperty(ExtensionAccessAdmin);
        }
       
        public static void SetAccessAdmin(this Extension ex, bool enableAdminAccess)
        {
            ex.SetProperty(ExtensionAccessAdmin, enableAdminAccess);
        }
        
        internal static readonly BoolParameterObj ExtensionAccessGateways = new ("EXT_MC_ACCESS_GATEWAYS", "Specifies access to Gateways in the BRIVOLIA Phone System");
       
        /// <summary>
        /// Follows the same rule as GetAccessAdmin: empty means false, so gateway access stays off
        /// until true is stored.
        /// </summary>
        public static bool GetAccessGateways(this Extension ex)
        {
            return !ex.IsPropertyEmpty(ExtensionAccessGateways) && ex.GetProperty(ExtensionAccessGateways);
        }

        
        public static void SetAccessGateways(this Extension ex, bool enableGatewayAccess)
        {
            ex.SetProperty(ExtensionAccessGateways, enableGatewayAccess);
        }
        
          internal static readonly BoolParameterObj ExtensionAccessReporter = new ("REPORTER_ACCESS", "Specifies if the extension has access to the BRIVOLIA Web Reporter");
       
        /// <summary>
        /// Uses the opposite default to the admin and gateway getters. An empty property returns
        /// true without being read, so web client access is granted unless false has been stored.
        /// Example: unset gives true; stored false gives false; stored true gives true.
        /// </summary>
        public static bool GetAccessWebClient(this Extension ex)
        {
            return ex.IsPropertyEmpty(ExtensionAccessWebClient) || ex.GetProperty(ExtensionAccessWebClient);
        }

        
        /// <summary>
        /// Storing false is the only way to turn web client access off, because an absent value
        /// counts as enabled.
        /// </summary>
        public static void SetAccessWebClient(this Extension ex, bool enableWebClientAccess)
        {
            ex.SetProperty(ExtensionAccessWebClient, enableWebClientAccess);
        }
        
         public static bool GetAccessReporter(this Extension ex)
        {
            return ex.GetProperty(ExtensionAccessReporter);
        }

        
        public static void SetAccessReporter(this Extension ex, bool enabled)
        {
            ex.SetProperty(ExtensionAccessReporter, enabled);
        }
        
        
        internal static readonly BoolParameterObj ExtensionAccessPhoneSystemAdmin = new ("EXT_MC_PHONE_SYSTEM_ADMIN", "Specifies if the extension has access to the Phone System administration");
        
        public static bool GetAccessPhoneSystemAdmin(this Extension ex)
        {
            return ex.GetProperty(ExtensionAccessPhoneSystemAdmin);
        }
        
        public static void SetAccessPhoneSystemAdmin(this Extension ex, bool enabled)
        {
            ex.SetProperty(ExtensionAccessPhoneSystemAdmin, enabled);
        }
        
        internal static readonly BoolParameterObj ExtensionAccessReporterRecording = new ("REPORTER_SEE_RECORDINGS", "Allow to download any recording from BRIVOLIA Web Reporter");

        public static bool GetAccessReporterRecording(this Extension ex)
        {
            return ex.GetProperty(ExtensionAccessReporterRecording);
        }

           
        
        public static void SetAccessReporterRecoring(this Extension ex, bool enabled)
        {
            ex.SetProperty(ExtensionAccessReporterRecording, enabled);
        }
      
        
        /// <summary>
        /// Its default of true matches the empty-means-true rule in GetAccessWebClient. It is
        /// declared after the methods that use it, which works because static initialisers finish
        /// before the field is first read.
        /// </summary>
        internal static readonly BoolParameterObj ExtensionAccessWebClient = new ("ALLOW_WEBCLIENT", "Specifies access to Web Client", true);
        
       
        
        internal static readonly BoolParameterObj ExtensionAccessExternalProvider = new ("ALLOW_EXTERNAL_PROVIDER", "Specifies access to Web Client");
       
       
     
        
        /// <summary>
        /// Read through GetVMPinEnabled, where whether it is empty, and not just its value, decides
        /// if the system-wide setting applies.
        /// </summary>
        internal static readonly BoolParameterObj ExtensionVMPinAuth = new ("VOICEMAILPINAUTH", "Specifies that the extension can read voice mail without pin authentication.Set to 0 will access the VM menu directly");
        
       
        
        /// <summary>
        /// An extension can be deleted unless its Number equals the operator extension reported by
        /// the phone system; no other condition is checked, so every other extension returns true.
        /// </summary>
        public static bool CanBeDeleted(this Extension ex, IPhoneSystem ps)
        {
            return ex.Number != ps.GetOperatorExtension();
        }

        
        internal static readonly BoolParameterObj ExtensionSequreSIP = new ("SECURESIP", "Enable Secure SIP");
        
        public static bool GetSequreSIP(this Extension ex)
        {
            return ex.GetProperty(ExtensionSequreSIP);
        }

        public static void SetSequreSIP(this Extension ex, bool enabled)
        {
            ex.SetProperty(ExtensionSequreSIP, enabled);
        }

        /// <summary>
        /// The flag has a negative meaning: true blocks access. The getter returns the stored value
        /// without inverting it.
        /// </summary>
        internal static readonly BoolParameterObj ExtensionMyPhoneDisallowUse = new ("TURNOFFMYPHONE", "Specifies that the extension does not have acces to MyPhone");
        
        public static bool GetMyPhoneDisallowUse(this Extension ex)
        {
            return ex.GetProperty(ExtensionMyPhoneDisallowUse);
        }
      
        
        public static void SetMyPhoneDisallowUse(this Extension ex, bool disallow)
        {
            ex.SetProperty(ExtensionMyPhoneDisallowUse, disallow);
        }
        
        internal static readonly BoolParameterObj ExtensionMyPhoneHideForwardings = new ("HIDEFORWARDRULESTAB", "Hide extension forwarding rules tab in brivolia My Phone");
        
        public static bool GetMyPhoneHideForwardings(this Extension ex)
        {
            return ex.GetProperty(ExtensionMyPhoneHideForwardings);
        }

        
        public static void SetMyPhoneHideForwarding(this Extension ex, bool enabled)
        {
            ex.SetProperty(ExtensionMyPhoneHideForwardings, enabled);
        }
        
        internal static readonly BoolParameterObj ExtensionMyPhoneShowRecordings = new ("SEERECORDING", "The 'see' recording rights for corresponding extension");

        
        public static bool GetMyPhoneShowRecordings(this Extension ex)
        {
            return ex.GetProperty(ExtensionMyPhoneShowRecordings);
        }

        
        public static void SetMyPhoneShowRecordings(this Extension ex, bool enabled)
        {
            ex.SetProperty(ExtensionMyPhoneShowRecordings, enabled);
        }
       
        
        /// <summary>
        /// Seeing and deleting recordings are separate flags; setting this one does not change
        /// ExtensionMyPhoneShowRecordings.
        /// </summary>
        internal static readonly BoolParameterObj ExtensionMyPhoneAllowDeleteRecording = new ("DELETERECORDING",
            "The 'delete' recording rights for corresponding extension");

        public static bool GetMyPhoneAllowDeleteRecording(this Extension ex)
        {
            return ex.GetProperty(ExtensionMyPhoneAllowDeleteRecording);
        }

        
     
        
        public static void SetMyPhoneAllowDeleteRecording(this Extension ex, bool enabled)
        {
            ex.SetProperty(ExtensionMyPhoneAllowDeleteRecording, enabled);
        }
        
        
        /// <summary>
        /// The accessors below care only about whether this integer is present; they never read the
        /// stored number. Its declared default is -1.
        /// </summary>
        internal static readonly IntParameterObj ExtensionMyPhoneUseCTI = new ("USECTI", "Use CTI", -1);
       
        /// <summary>
        /// Returns true whenever any value is stored, whatever the number is; GetProperty is not
        /// called, so the value itself does not matter.
        /// </summary>
        public static bool GetUseIn3cxPhoneEnabled(this Extension ex)
        {
            return !ex.IsPropertyEmpty(ExtensionMyPhoneUseCTI);
        }
        
        /// <summary>
        /// Disabling deletes the property, after which GetUseIn3cxPhoneEnabled returns false.
        /// </summary>
        public static void SetUseIn3cxPhoneEnabled(this Extension ex, bool enabled)
        {
            if (!enabled)
                ex.DeleteProperty(ExtensionMyPhoneUseCTI);
            else if (ex.IsPropertyEmpty(ExtensionMyPhoneUseCTI))
                ex.SetProperty(ExtensionMyPhoneUseCTI, -1);
        }
      
        
        internal static readonly IntParameterObj ExtensionMyPhoneStartUpScreen = new ("STARTUPSCREEN", "Start up screen mode", 0);
        
        internal static readonly BoolParameterObj ExtensionMyPhoneUseTunnel = new ("USETUNNEL", "Enables Tunnel Connection");
        
        public static bool GetMyPhoneUseTunnel(this Extension ex)
        {
            return ex.GetProperty(ExtensionMyPhoneUseTunnel);
        }

        
        public static void SetMyPhoneUseTunnel(this Extension ex, bool enable)
        {
            ex.SetProperty(ExtensionMyPhoneUseTunnel, enable);
        }
     
        
        internal static readonly StringParameterObj ExtensionMyPhoneTemplateInfo = new ("MYPHONETEMPLATEINFO", "Xml with MyPhone provisioning info");
       
        internal static readonly IntParameterObj ExtensionMyPhoneSipTransport = new ("MYPHONE_SIPTRANSPORT", "MyPhone SIP transport", 0);
        
        /// <summary>
        /// The stored integer is cast directly to MyPhoneSipTransportType. An unset value gives the
        /// enum value 0, and stored numbers must follow the enum numbering that the setter writes.
        /// </summary>
        public static MyPhoneSipTransportType GetMyPhoneSipTransport(this Extension ex)
        {
            return (MyPhoneSipTransportType)ex.GetProperty(ExtensionMyPhoneSipTransport);
        }

        
        /// <summary>
        /// Writes the enum's underlying int, which is the reverse of the cast in the getter.
        /// </summary>
        public static void SetMyPhoneSipTransport(this Extension ex, MyPhoneSipTransportType val)
        {
            ex.SetProperty(ExtensionMyPhoneSipTransport, (int)val);
        }
        
        internal static readonly IntParameterObj ExtensionMyPhoneRtpMode = new ("MYPHONE_RTPMODE", "MyPhone RTP mode", 0);
        
        /// <summary>
        /// Uses the same int-to-enum round trip as the SIP transport setting, with 0 as the
        /// declared default.
        /// </summary>
        public static MyPhoneRtpModeType GetMyPhoneRtpMode(this Extension ex)
        {
            return (MyPhoneRtpModeType)ex.GetProperty(ExtensionMyPhoneRtpMode);
        }

        public static void SetMyPhoneRtpMode(this Extension ex, MyPhoneRtpModeType val)
        {
            ex.SetProperty(ExtensionMyPhoneRtpMode, (int)val);
        }
        
        /// <summary>
        /// The default is true, so the getter returns true unless an extension has stored false.
        /// </summary>
        internal static readonly BoolParameterObj ExtensionMyPhoneReprovisionOnStartup = new ("MYPHONE_REPROVISIONONSTARTUP", "MyPhone reprovision on startup", true);
        
        public static bool GetMyPhoneReprovisionOnStartup(this Extension ex)
        {
            return ex.GetProperty(ExtensionMyPhoneReprovisionOnStartup);
        }
        
        public static void SetMyPhoneReprovisionOnStartup(this Extension ex, bool val)
        {
            ex.SetProperty(ExtensionMyPhoneReprovisionOnStartup, val);
        }
        
        internal static readonly IntParameterObj ExtensionMyPhoneDtmf = new ("MYPHONE_DTMF", "MyPhone Dtmf", 0);
       
        internal static readonly IntParameterObj ExtensionOfficeHoursProperties = new ("OFFICEHOURSPROPERTIES", "Represents the options for office hours on the current extension", 0);
        
        /// <summary>
        /// The default is an empty string, so an extension with no shared BLFs stored reads as an
        /// empty configuration.
        /// </summary>
        internal static readonly StringParameterObj ExtensionBLFConfiguration = new ("SHARED_BLFS", "Represents BLFs configuration", "");
        
        /// <summary>
        /// The BLF configuration is kept as one opaque string; nothing here parses or checks its
        /// format.
        /// </summary>
        public static string GetBLFConfigurationAsString(this Extension ex)
        {
            return ex.GetProperty(ExtensionBLFConfiguration);
        }

        
        public static void SetBLFConfigurationAsString(this Extension ex, string configuration)
        {
            ex.SetProperty(ExtensionBLFConfiguration, configuration);
        }
        
        
        internal static readonly StringParameterObj ExtensionDeskphonePassword = new ("DESKPHONE_PASSWORD", "Deskphone password");


        /// <summary>
        /// Returned and stored as plain text, with no transformation by this getter or by the
        /// setter.
        /// </summary>
        public static string GetDeskphonePassword(this Extension ex)
        {
            return ex.GetProperty(ExtensionDeskphonePassword);
        }

       
        public static void SetDeskphonePassword(this Extension ex, string password)
        {
            ex.SetProperty(ExtensionDeskphonePassword, password);
        }
        
        internal static readonly StringParameterObj ExtensionExternalAgentNumber = new ("EXTERNALAGENT_NUMBER", "External Agent Number");

        public static string GetExternalAgentNumber(this Extension ex)
        {
            return ex.GetProperty(ExtensionExternalAgentNumber);
        }
        
        public static void SetExternalAgentNumber(this Extension ex, string number)
        {
            ex.SetProperty(ExtensionExternalAgentNumber, number);
        }

        /// <summary>
        /// An extension counts as an external agent exactly when an external agent number is
        /// stored. Only emptiness is tested, not the content of the number.
        /// </summary>
        public static bool IsExternalAgent(this Extension ex)
        {
            return !ex.IsPropertyEmpty(ExtensionExternalAgentNumber);
        }

        internal static readonly BoolParameterObj ExtensionPush = new ("PUSH_EXTENSION",
            "If set to 1 - push notification is enabled");

        public static bool GetMyPhonePush(this Extension ex)
        {
            return ex.GetProperty(ExtensionPush);
        }
        
        public static void SetMyPhonePush(this Extension ex, bool enable)
        {
            ex.SetProperty(ExtensionPush,enable);
        }
        
        public static void SetHotdeskingAssignment(this Extension ex, string number)
        {
            ex.SetProperty(PsHotdeskingAssignment, number);
        }

        /// <summary>
        /// Reads by PsHotdeskingAssignment.Name through the untyped GetPropertyValue, while
        /// SetHotdeskingAssignment writes through the typed object, so both depend on that Name
        /// being the property key.
        /// </summary>
        public static string GetHotdeskingAssignment(this Extension ex)
        {
            return ex.GetPropertyValue(PsHotdeskingAssignment.Name);
        }
        
        
        /// <summary>
        /// Both this getter and SetWebmeetingFriendlyName use the WebMeetingFriendlyName constant
        /// as the raw key, so changing the constant changes where the value is stored.
        /// </summary>
        public static string GetWebmeetingFriendlyName(this Extension ext)
        {
            return ext.GetPropertyValue(WebMeetingFriendlyName);
        }

        public static void SetWebmeetingFriendlyName(this Extension ext, string name)
        {
            ext.SetProperty(WebMeetingFriendlyName, name);
        }
        
        public static string GetLanguageOverride(this Extension ext)
        {
            // The key is repeated as a local constant here and in SetLanguageOverride. The two
            // must stay identical, or the getter will read a different property from the one the
            // setter writes.
            const string overRideName = "LANGUAGE_OVERRIDE";
            return ext.GetPropertyValue(overRideName);
        }

        public static void SetLanguageOverride(this Extension ext, string language)
        {
            const string overRideName = "LANGUAGE_OVERRIDE";
            ext.SetProperty(overRideName, language);
        }
        
        /// <summary>
        /// Provider and number both default to an empty string. Their getters read by the object's
        /// Name through GetPropertyValue, not through GetProperty.
        /// </summary>
        internal static readonly StringParameterObj ExtensionMessagingTrunkProvider = new("SMS_PROVIDER",
            "Messaging trunk provider", String.Empty);

        internal static readonly StringParameterObj ExtensionMessagingNumber = new("SMS_NUMBER",
            "Messaging MainTrunk number", String.Empty);

        /// <summary>
        /// Returns the raw stored value, while SetMessagingNumber writes through the typed
        /// parameter object.
        /// </summary>
        public static string GetMessagingNumber(this Extension ext)
        {
            return ext.GetPropertyValue(ExtensionMessagingNumber.Name);
        }
        
        public static void SetMessagingNumber(this Extension ext, string language)
        {
            ext.SetProperty(ExtensionMessagingNumber, language);
        }

        /// <summary>
        /// Provider and number are separate properties; nothing here keeps them consistent with
        /// each other.
        /// </summary>
        public static string GetMessagingProvider(this Extension ext)
        {
            return ext.GetPropertyValue(ExtensionMessagingTrunkProvider.Name);
        }
        
        public static void SetMessagingProvider(this Extension ext, string language)
        {
            ext.SetProperty(ExtensionMessagingTrunkProvider, language);
        }

    }


}
