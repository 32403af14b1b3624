/*
 * Holds every setting of one hosted instance as an immutable value: database credentials, install
 * and storage paths, call-manager API, configuration server, SIP, WebRTC gateway, call-history
 * receiver, client tunnel, backup, mail and notification settings. Each setting carries the
 * ConfigurationScriptValue attribute from GenericUtilsNet, and so do the fields of the nested
 * network struct, so the whole tree is marked the same way. Most string settings are required, so
 * an object initializer must set them; ints default to 0 and nullable strings to null. The
 * master-table name is not stored but derived from the database user.
 */
using GenericUtilsNet;

namespace _BRIVOLIACloudDBManager
{
    /// <summary>
    /// Being a struct, each copy is independent, and default(InstanceConfiguration) bypasses the
    /// required checks and leaves every string null.
    /// </summary>
    public struct InstanceConfiguration
    {
        /// <summary>
        /// Kept as an int, not a bool, and 0 when the initializer leaves it out.
        /// </summary>
        [ConfigurationScriptValue]
        public int SingleInstance { get; init; }
        [ConfigurationScriptValue]
        public required string InstanceId { get; init; }

        [ConfigurationScriptValue]
        public required string InstanceDBUser { get; init; }
        [ConfigurationScriptValue]
        public required string InstanceDBPassword { get; init; }
        [ConfigurationScriptValue]
        public required string InstanceDbHost { get; init; }
        /// <summary>
        /// A plain int port that is 0 when not set; nothing here checks its range.
        /// </summary>
        [ConfigurationScriptValue]
        public int InstanceDbPort { get; init; }
        /// <summary>
        /// Computed on each read from InstanceDBUser, so it always follows that value; e.g. user
        /// "tenant7" gives "tenant7_mastertable", and a null user, as in a default struct, gives
        /// just "_mastertable".
        /// </summary>
        [ConfigurationScriptValue]
        public string InstanceDBConfigurationTable => GetInstanceDbConfigurationTable(InstanceDBUser);
        
        [ConfigurationScriptValue]
        public required string InstanceComponentsInstallationPath { get; init; }
        [ConfigurationScriptValue]
        public required string InstanceWebInstallationPath { get; init; }
        [ConfigurationScriptValue]
        public int InstanceBasePort { get; init; }
        [ConfigurationScriptValue]
        public required string DataFolder { get; init; }
        [ConfigurationScriptValue]
        public required string RecordingPath { get; init; }
        [ConfigurationScriptValue]
        public required string RecordingWebAccessURL { get; init; }
        [ConfigurationScriptValue]
        public required string PromptPath { get; init; }
        [ConfigurationScriptValue]
        public required string PromptWebAccessURL { get; init; }
        [ConfigurationScriptValue]
        public required string VoiceMailBoxPath { get; init; }
        [ConfigurationScriptValue]
        public required string VoiceMailBoxWebAccessURL { get; init; }
        [ConfigurationScriptValue]
        public required string ProvisioningFolderRoot { get; init; }
        [ConfigurationScriptValue]
        public required string CallManagerAPIBindingInterface { get; init; }
        [ConfigurationScriptValue]
        public required string CallManagerAPIHost { get; init; }
        [ConfigurationScriptValue]
        public int CallManagerAPIPort { get; init; }
        [ConfigurationScriptValue]
        public required string CallManagerAPIUser { get; init; }
        [ConfigurationScriptValue]
        public required string CallManagerAPIPassword { get; init; }
        [ConfigurationScriptValue]
        public required string ConfigurationServerBindingInterface { get; init; }
        [ConfigurationScriptValue]
        public int ConfigurationServerBindingPort { get; init; }
        [ConfigurationScriptValue]
        public required string ConfigurationServerApplicationName { get; init; }

        [ConfigurationScriptValue]
        public required string SIPLocalIP { get; init; }
        [ConfigurationScriptValue]
        public required string SIPLocalDomain { get; init; }
        [ConfigurationScriptValue]
        public int SIPPort { get; init; }

        [ConfigurationScriptValue]
        public required string SIPExternalIP { get; init; }
        [ConfigurationScriptValue]
        public required string SIPExternalDomain { get; init; }
        [ConfigurationScriptValue]
        public int SIPExternalPort { get; init; }

        /// <summary>
        /// A bool setting that is false unless set.
        /// </summary>
        [ConfigurationScriptValue]
        public bool StunDisabled { get; init; }

        /// <summary>
        /// The nullable settings from here through LicenseKey are optional and stay null unless
        /// set.
        /// </summary>
        [ConfigurationScriptValue]
        public string? ERPInternalFqdn { get; init; }
        [ConfigurationScriptValue]
        public string? ERPExternalFqdn { get; init; }
        [ConfigurationScriptValue]
        public string? ERPFqdnCode { get; init; }
        [ConfigurationScriptValue]
        public string? NginxCertFolder { get; init; }
        [ConfigurationScriptValue]
        public string? DefaultConfiguredPublicIP { get; init; }
        [ConfigurationScriptValue]
        public string? WebmeetingFqdn { get; init; }
        [ConfigurationScriptValue]
        public string? LicenseKey { get; init; }
        /// <summary>
        /// Required, and typed as string rather than bool, so any text is accepted.
        /// </summary>
        [ConfigurationScriptValue]
        public required string Use3cxFqdn { get; init; }

        /// <summary>
        /// Network block reused for IVRserver and ClientTunnel: one SIP interface and port plus the
        /// first and last ports of an RTP range.
        /// </summary>
        public struct ComponentNetworkConfiguration
        {
            [ConfigurationScriptValue]
            public required string SIPInterface { get; init; }
            [ConfigurationScriptValue]
            public int SIPPort { get; init; }
            [ConfigurationScriptValue]
            public int RTPPortFirst { get; init; }
            [ConfigurationScriptValue]
            public int RTPPortLast { get; init; }
        }
        /// <summary>
        /// Not marked required, so if it is omitted it holds the nested struct's default: a null
        /// SIPInterface and zero ports, even though SIPInterface is itself required.
        /// </summary>
        [ConfigurationScriptValue]
        public ComponentNetworkConfiguration IVRserver { get; init; }

        [ConfigurationScriptValue]
        public required string WebRTCGatewayIP { get; init; }
        [ConfigurationScriptValue]
        public int WebRTCGatewaySIPPort { get; init; }
        /// <summary>
        /// The WebRTC gateway keeps separate first/last pairs for RTP and media ports, and each
        /// pair bounds its own range.
        /// </summary>
        [ConfigurationScriptValue]
        public int WebRTCGatewayRTPFirst { get; init; }
        [ConfigurationScriptValue]
        public int WebRTCGatewayRTPLast { get; init; }
        [ConfigurationScriptValue]
        public int WebRTCGatewayMediaFirst { get; init; }
        [ConfigurationScriptValue]
        public int WebRTCGatewayMediaLast { get; init; }
        [ConfigurationScriptValue]
        public required string WebRTCGatewayInteface { get; init; }
        [ConfigurationScriptValue]
        public required string WebRTCGatewayExternalAddress { get; init; }

        [ConfigurationScriptValue]
        public required string CallHistoryReceiverListenIP { get; init; }
        [ConfigurationScriptValue]
        public int CallHistoryReceiverPort { get; init; }
        [ConfigurationScriptValue]
        public required string CallHistoryReceiverConnectionIP { get; init; }
        [ConfigurationScriptValue]
        public int CallHistoryReceiverConnectionPort { get; init; }

        /// <summary>
        /// ClientTunnel reuses the network block, while its listen interface and port below are
        /// kept as separate settings.
        /// </summary>
        [ConfigurationScriptValue]
        public ComponentNetworkConfiguration ClientTunnel { get; init; }

        [ConfigurationScriptValue]
        public required string ClientTunnelListenInterface { get; init; }
        [ConfigurationScriptValue]
        public int ClientTunnelListenPort { get; init; }

        [ConfigurationScriptValue]
        public required string BackupRepository { get; init; }
        [ConfigurationScriptValue]
        public required string BackupRepositoryUser { get; init; }
        [ConfigurationScriptValue]
        public required string BackupRepositoryPass { get; init; }

        [ConfigurationScriptValue]
        public required string MailServerHost { get; init; }
        /// <summary>
        /// The port and TLS flag are strings, not numbers or bools, so whoever reads them has to
        /// parse them.
        /// </summary>
        [ConfigurationScriptValue]
        public required string MailServerPort { get; init; }
        [ConfigurationScriptValue]
        public required string MailServerUseTLS { get; init; }
        [ConfigurationScriptValue]
        public required string MailServerUser { get; init; }
        [ConfigurationScriptValue]
        public required string MailServerPassword { get; init; }
        [ConfigurationScriptValue]
        public required string MailFromAddress { get; init; }

        [ConfigurationScriptValue]
        public required string CloudAdminEmail { get; init; }
        [ConfigurationScriptValue]
        public required string NotifyServicesDown { get; init; }
        [ConfigurationScriptValue]
        public required string NetworkInstallation { get; init; }

        [ConfigurationScriptValue]
        public required string CloudWebService { get; init; }


        /// <summary>
        /// Static, so the table name can be built from a user name without an instance; the
        /// property above calls it.
        /// </summary>
        public static string GetInstanceDbConfigurationTable(string instanceDbUser) => instanceDbUser + "_mastertable";

        /// <summary>
        /// The only member with a public setter and neither required nor init, so it can change
        /// after creation and is null unless set.
        /// </summary>
        [ConfigurationScriptValue]
        public string Sep { get; set; }
    }
}
