/*
 * Decides which system parameter names are withheld from administrators. The single check picks
 * one of two independent lists by the hosting flag and compares names case-insensitively in both.
 * A name hidden in one mode is not automatically hidden in the other, so a parameter that must
 * stay hidden everywhere has to appear in both lists. For example, OFFICE365_CERT is listed only
 * for the non-hosted mode.
 */
namespace ExtensionUtils.Parameters
{
    /// <summary>
    /// Holds only static data and one lookup with no side effects, so it needs no instance and no
    /// setup call.
    /// </summary>
    public static class ParamsConfiguration
    {
        /// <summary>
        /// Examples: ("jwt_key", false) is true through the case-insensitive comparer, and
        /// ("OFFICE365_CERT", true) is false because the hosted set lacks it. ("IVRDIALINGTONE",
        /// false) is false because only the hosted set lists it. A null name matches no entry in
        /// either list and returns false.
        /// </summary>
        public static bool IsHiddenParam(string name, bool isHosted3CX)
        {
            // The discard arm covers true and selects the hosted set.
            return isHosted3CX switch
            {
                false => HiddenParameters.Contains(name, StringComparer.OrdinalIgnoreCase),
                _ => HostedHiddenParams.Contains(name),
            };
        }

        /// <summary>
        /// Public, so other code can read it directly. It is searched by a linear scan with the
        /// comparer supplied at the call site, so neither the order nor the letter case of the
        /// entries affects the result.
        /// </summary>
        public static readonly string[] HiddenParameters =
        [
            "OFFICE365_CERT",
            "OFFICE365_CERT_PASSWORD",
            "GOOGLE_SERVICEACCOUNT_KEY",
            "GW_NOTIFICATION_SECRET",
            "GW_CALENDAR_NOTIFICATION_SECRET",
            "JWT_KEY",
            "PBX_LICKEY",
            "ENL",
            "MAIL_SERVER_TYPE",
            "SIPPORT",
            "TNL_CLIENT_LISTEN_PORT",
            "DOWNLOADS_URL",
            "CUSTOMER_PORTAL_API_KEY_HASH_2",
        ];

        /// <summary>
        /// Built with a case-insensitive comparer, so lookups are hashed and ignore case. A
        /// repeated entry is skipped by the collection initializer instead of throwing. The set
        /// covers secrets, ports, paths, links and interface addresses that the hosted mode keeps
        /// out of view.
        /// </summary>
        private static readonly HashSet<string> HostedHiddenParams = new(StringComparer.OrdinalIgnoreCase)
        {
            "GOOGLE_SERVICEACCOUNT_KEY",
            "GW_NOTIFICATION_SECRET",
            "GW_CALENDAR_NOTIFICATION_SECRET",
            "CUSTOMER_PORTAL_API_KEY_HASH_2",
            "IVRDIALINGTONE",
            "ENL",
            "CM_API_USER",
            "CM_API_PASSWORD",
            "TNL_CLIENT_PASSWORD",
            "TNL_CLIENT_ID",
            "GATEWAY_SERVICE_PASSWORD",
            "ERP_API_BASE_URL",
            "ERP_API_TOKEN",
            "APNS_TOKEN",
            "APNS_TOKEN_EXPIRED_AT",
            "ALERT_INFO_URL",
            "APNS_CERTIFICATE_FILE",
            "APNS_HOST",
            "APNS_PORT",
            "CALLRECORDSROOT",
            "CALLUS_LINK_EXT_SEC",
            "CDM_EX_URL",
            "CDR_LOGGING_PATH",
            "CHR_CONN_IP",
            "CHR_CONN_PORT",
            "CHR_LISTEN_IP",
            "CHR_LISTEN_PORT",
            "CM_API_INTERFACE",
            "CM_API_IP",
            "CM_API_PORT",
            "CMEXTERNALADDRESS",
            "CMEXTERNALINTERFACE",
            "CONFPLACE_MOH_SOURCE",
            "DEFAULTAUDIOFILE",
            "DEFAULTHOLIDAYPROMPT",
            "DEFAULTLOCALIP",
            "DOWNLOADS_URL",
            "DOWNLOADS_URL_OVERRIDE",
            "FCM_TOKEN",
            "FIRSTEXTPORT",
            "FIRSTLOCALPORT",
            "GCM_AUTH",
            "GCM_SENDERID",
            "HOSTED_BRIVOLIA",
            "HOSTING_MODE",
            "INST_BACKUP_REPOSITORY",
            "INST_ERPEXTERNALFQDN",
            "INST_ERPINTERNALFQDN",
            "INST_NGINXCERTFOLDER",
            "IVR_MOH_SOURCE",
            "IVR_RTPFIRST",
            "IVR_RTPLAST",
            "IVR_SIPPORT",
            "IVRPROMPTPATH",
            "IVRSIPINTERFACE",
            "JWT_KEY",
            "LASTEXTPORT",
            "LASTLOCALPORT",
            "LEGACY_APPDATA_PATH",
            "LICENSE_RECORD",
            "MANAGEMENT_LINK_EXT",
            "MANAGEMENT_LINK_EXT_SEC",
            "MANAGEMENT_LINK_LOCAL",
            "MANAGEMENT_LINK_LOCAL_SEC",
            "MSEXTERNALADDRESS",
            "MSEXTERNALINTERFACE",
            "MULTICOMPANYMODE",
            "MUSICONHOLDFILE",
            "MUSICONHOLDFILE1",
            "MUSICONHOLDFILE2",
            "MUSICONHOLDFILE3",
            "MUSICONHOLDFILE4",
            "MUSICONHOLDFILE5",
            "MUSICONHOLDFILE6",
            "MUSICONHOLDFILE7",
            "MUSICONHOLDFILE8",
            "MUSICONHOLDFILE9",
            "MYPHONE_LINK_EXT",
            "MYPHONE_LINK_EXT_SEC",
            "MYPHONE_LINK_LOCAL",
            "MYPHONE_LINK_LOCAL_SEC",
            "PARK_MOH_SOURCE",
            "PBX_LICKEY",
            "PBXPUBLICIP",
            "PROMPT_WEBACCESS_URL",
            "PROVISIONING_FOLDER",
            "PROVISIONING_FOLDER_ROOT",
            "PROVISIONING_LINK_EXT",
            "PROVISIONING_LINK_EXT_SEC",
            "PROVISIONING_LINK_LOCAL",
            "PROVISIONING_LINK_LOCAL_SEC",
            "RECORDING_WEBACCESS_URL",
            "REPORTER_LINK_EXT",
            "REPORTER_LINK_EXT_SEC",
            "REPORTER_LINK_LOCAL",
            "REPORTER_LINK_LOCAL_SEC",
            "SECURESIPPATH",
            "SIPDOMAIN",
            "SIPDOMAIN2",
            "SIPINTERFACEIP",
            "SIPPORT",
            "STUN_RESOLVED_PUBLIC_IP",
            "TNL_CLIENT_LISTEN_INTERFACE",
            "TNL_CLIENT_LISTEN_PORT",
            "TNL_CLIENT_SIPINTERFACE",
            "TNL_CLIENT_SIPPORT",
            "TRUSTED_STORAGE",
            "VAPID_PRIVATE_KEY",
            "VAPID_PUBLIC_KEY",
            "VOICEMAILBOX_PATH",
            "VOICEMAILBOX_WEBACCESS_URL",
            "WEB_ROOT_EXT",
            "WEB_ROOT_EXT_SEC",
            "WEB_ROOT_LOCAL",
            "WEB_ROOT_LOCAL_SEC",
            "WEBMEETING_FQDN",
            "WEBMEETING_INDEX",
            "WEBMEETING_MCU_LIST",
            "WEBMEETING_ROUTER",
            "WEBRTC_RTP_FIRST_PORT",
            "WEBRTC_RTP_LAST_PORT",
            "WEBRTC_SIP_BINDING_INTERFACE",
            "WEBRTC_SIP_PORT",
			"WEBRTC_WRTC_FIRST_PORT",
			"WEBRTC_WRTC_LAST_PORT",
            "WEBSERVERHASH",
            "WEBSERVERUSER",
        };
    }
}
