/*
 * Holds per-server binding settings and derives the web links from them. Three properties fall
 * back on null along one chain: SIPExternalDomain and SIPLocalDomain to PBXPublicIP, and
 * PBXPublicIP to UserWebPathExternal. The four WebRoot properties build http and https roots for
 * the local and external hostnames, fill an empty hostname from CustomerId and apply the
 * configured ports. Every link property appends a fixed path to one of those roots through GenURL,
 * and because all of them are computed on each read, changing a hostname or port changes every
 * derived link.
 */
using System;
using System.IO;

namespace _BRIVOLIACloudDBManager
{
    public struct BindingConfiguration
    {
        /// <summary>
        /// Backing fields for the fallback properties; only null triggers a fallback, so an empty
        /// string set here is returned as it is.
        /// </summary>
        private string _SIPExternalDomain;
        private string _SIPLocalDomain;
        private string _PBXPublicIP;

        [ConfigurationScriptValue]
        public int SingleInstance { get; set; }

        /// <summary>
        /// Unlike most properties here, these folder, URL and port settings carry no
        /// ConfigurationScriptValue attribute.
        /// </summary>
        public string GlobalBinFolder { get; set; }

        public string AppDataFolder { get; set; }

        public string BackendServerUrl { get; set; }

        public string BackendServerListenUrls { get; set; }

        /// <summary>
        /// Kept as text and parsed with int.Parse each time a root is built, so a non-numeric value
        /// throws at that point, and an empty one keeps the scheme's default port.
        /// </summary>
        public string HttpPort { get; set; }

        public string HttpsPort { get; set; }

        /// <summary>
        /// Server unique identifier
        /// </summary>
        [ConfigurationScriptValue]
        public string InstanceId { get; set; }

        /// <summary>
        /// This is the name of the table that contains mapping between default profile an instance profile
        /// </summary>
        [ConfigurationScriptValue]
        public string InstanceMasterProfileTableName { get; set; }

        /// <summary>
        /// Customer identifier used for url rewrite links
        /// </summary>
        [ConfigurationScriptValue]
        public string CustomerId { get; set; }

        /// <summary>
        /// Customer WAN fqdn
        /// This is the DNS domain entry where the landing page will be loaded (typically the customer brivolia hosted FQDN)
        /// </summary>
        [ConfigurationScriptValue]
        public string UserWebPathLocal { get; set; }

        /// <summary>
        /// Customer LAN fqdn
        /// LAN DNS entry that can be used internally in the company network to access the backend server
        /// </summary>
        [ConfigurationScriptValue]
        public string UserWebPathExternal { get; set; }

        /// <summary>
        /// SIP DNS address. If not specified the PBX public IP is used instead
        /// </summary>
        [ConfigurationScriptValue]
        public string SIPExternalDomain
        {
            // Falls back only when no value was set; with both SIP fields and PBXPublicIP unset
            // and UserWebPathExternal "ext", this returns "ext".
            get
            {
                if (_SIPExternalDomain == null)
                {
                    return PBXPublicIP;
                }

                return _SIPExternalDomain;
            }
            set
            {
                _SIPExternalDomain = value;
            }

        }

        [ConfigurationScriptValue]
        public string SIPLocalDomain
        {
            // Same rule as SIPExternalDomain, so the local SIP domain also falls back to the
            // public IP and then to the external web host, never to UserWebPathLocal.
            get
            {
                if (_SIPLocalDomain == null)
                {
                    return PBXPublicIP;
                }

                return _SIPLocalDomain;
            }
            set
            {
                _SIPLocalDomain = value;
            }

        }

        /// <summary>
        /// This attribute can be used in two ways:
        /// Specify a fqdn or an ip at installation time and forget about it
        /// Specify a special value like BRIVOLIA_V16_PUBLIC_IP that will be automatically added
        /// to the configuration file at the very first start of the BRIVOLIA service
        /// </summary>
        [ConfigurationScriptValue]
        public string PBXPublicIP
        {
            // Second link of the chain: when unset this returns UserWebPathExternal, which may
            // itself be null.
            get
            {
                if (_PBXPublicIP == null)
                {
                    return UserWebPathExternal;
                }

                return _PBXPublicIP;
            }
            set
            {
                _PBXPublicIP = value;
            }
        }

        /// <summary>
        /// Customer LAN FQDN
        /// </summary>
        [ConfigurationScriptValue]
        public string ERPInternalFqdn { get; set; }

        /// <summary>
        /// Customer WAN FQDN
        /// </summary>
        [ConfigurationScriptValue]
        public string ERPExternalFqdn { get; set; }

        /// <summary>
        /// Special customer BRIVOLIA FQDN code
        /// </summary>
        [ConfigurationScriptValue]
        public string ERPFqdnCode { get; set; }

        /// <summary>
        /// Nginx only
        /// </summary>
        [ConfigurationScriptValue]
        public string NginxCertFolder { get; set; }

        /// <summary>
        /// This is the name of the attribute in the public_ip table that contains the public ip address
        /// configured by BRIVOLIA at provisioning time
        /// </summary>
        [ConfigurationScriptValue]
        public string DefaultConfiguredPublicIP { get; set; }

        /// <summary>
        /// Customer fqdn for legacy web meetings using internally cobrowse
        /// </summary>
        [ConfigurationScriptValue]
        public string WebmeetingFqdn { get; set; }

        /// <summary>
        /// Cloud backend server does not need this, it is there for compatibility reasons
        /// </summary>
        [ConfigurationScriptValue]
        public string LicenseKey { get; set; }
        /// <summary>
        /// Cloud backend server does not need this
        /// </summary>
        [ConfigurationScriptValue]
        public string Use3cxFqdn { get; set; }

        /// <summary>
        /// This is required by the install process
        /// </summary>
        public string XmlParams { get; set; }

        [ConfigurationScriptValue]
        public string WebRootLocal
        {
            get
            {
                if (String.IsNullOrEmpty(UserWebPathLocal))
                    UserWebPathLocal = CustomerId;

                UriBuilder ub = new UriBuilder("http://" + UserWebPathLocal + "/");
                if (!String.IsNullOrEmpty(HttpPort))
                    ub.Port = int.Parse(HttpPort);

                return ub.Uri.ToString();
            }
        }

        [ConfigurationScriptValue]
        public string WebRootLocalSecure
        {
            get
            {
                if (String.IsNullOrEmpty(UserWebPathLocal))
                    UserWebPathLocal = CustomerId;

                UriBuilder ub = new UriBuilder("https://" + UserWebPathLocal + "/");
                if (!String.IsNullOrEmpty(HttpsPort))
                    ub.Port = int.Parse(HttpsPort);

                return ub.Uri.ToString();
            }
        }

        /// <summary>
        /// External counterpart of WebRootLocal; filling an empty UserWebPathExternal from
        /// CustomerId also changes what PBXPublicIP and both SIP domains fall back to afterwards.
        /// </summary>
        [ConfigurationScriptValue]
        public string WebRootExternal
        {
            get
            {
                if (String.IsNullOrEmpty(UserWebPathExternal))
                    UserWebPathExternal = CustomerId;

                UriBuilder ub = new UriBuilder("http://" + UserWebPathExternal + "/");
                if (!String.IsNullOrEmpty(HttpPort))
                    ub.Port = int.Parse(HttpPort);

                return ub.Uri.ToString();
            }
        }

        /// <summary>
        /// Uses https and HttpsPort over the same external host, which is filled from CustomerId in
        /// the same way.
        /// </summary>
        [ConfigurationScriptValue]
        public string WebRootExternalSecure
        {
            get
            {
                if (String.IsNullOrEmpty(UserWebPathExternal))
                    UserWebPathExternal = CustomerId;

                UriBuilder ub = new UriBuilder("https://" + UserWebPathExternal + "/");
                if (!String.IsNullOrEmpty(HttpsPort))
                    ub.Port = int.Parse(HttpsPort);

                return ub.Uri.ToString();
            }
        }

        private static string GenURL(string baseURIPath, string ToAppend)
        {
            UriBuilder ub = new UriBuilder(baseURIPath);
            ub.Path = Path.Combine(ub.Path, ToAppend);
            return ub.Uri.ToString();
        }

        [ConfigurationScriptValue]
        public string MyPhoneLinkLocal
        {
            get
            {
                return GenURL(WebRootLocal, "myphone/MPWebService.asmx");
            }
        }

        [ConfigurationScriptValue]
        public string MyPhoneLinkLocalSecure
        {
            get
            {
                return GenURL(WebRootLocalSecure, "myphone/MPWebService.asmx");
            }
        }

        [ConfigurationScriptValue]
        public string MyPhoneLinkExternal
        {
            get
            {
                return GenURL(WebRootExternal, "myphone/MPWebService.asmx");
            }
        }

        [ConfigurationScriptValue]
        public string MyPhoneLinkExternalSecure
        {
            get
            {
                return GenURL(WebRootExternalSecure, "myphone/MPWebService.asmx");
            }
        }

        [ConfigurationScriptValue]
        public string ReporterLinkLocal
        {
            get
            {
                return GenURL(WebRootLocal, "Reporter");
            }
        }

        [ConfigurationScriptValue]
        public string ReporterLinkLocalSecure
        {
            get
            {
                return GenURL(WebRootLocalSecure, "Reporter");
            }
        }

        [ConfigurationScriptValue]
        public string ReporterLinkExternal
        {
            get
            {
                return GenURL(WebRootExternal, "Reporter");
            }
        }

        [ConfigurationScriptValue]
        public string ReporterLinkExternalSecure
        {
            get
            {
                return GenURL(WebRootExternalSecure, "Reporter");
            }
        }

        [ConfigurationScriptValue]
        public string ProvisioningLinkLocal
        {
            get
            {
                return GenURL(WebRootLocal, "provisioning");
            }
        }

        [ConfigurationScriptValue]
        public string ProvisioningLinkLocalSecure
        {
            get
            {
                return GenURL(WebRootLocalSecure, "provisioning");
            }
        }

        [ConfigurationScriptValue]
        public string ProvisioningLinkExternal
        {
            get
            {
                return GenURL(WebRootExternal, "provisioning");
            }
        }

        [ConfigurationScriptValue]
        public string ProvisioningLinkExternalSecure
        {
            get
            {
                return GenURL(WebRootExternalSecure, "provisioning");
            }
        }

        /// <summary>
        /// A plain stored value; nothing derives it from the web roots.
        /// </summary>
        [ConfigurationScriptValue]
        public string CustomerProvisingFolder { get; set; }

        /// <summary>
        /// The management links follow the same four-form pattern under the "management" path.
        /// </summary>
        [ConfigurationScriptValue]
        public string ManagementLinkLocal
        {
            get
            {
                return GenURL(WebRootLocal, "management");
            }
        }

        [ConfigurationScriptValue]
        public string ManagementLinkLocalSecure
        {
            get
            {
                return GenURL(WebRootLocalSecure, "management");
            }
        }

        [ConfigurationScriptValue]
        public string ManagementLinkExternal
        {
            get
            {
                return GenURL(WebRootExternal, "management");
            }
        }

        [ConfigurationScriptValue]
        public string ManagementLinkExternalSecure
        {
            get
            {
                return GenURL(WebRootExternalSecure, "management");
            }
        }

        /// <summary>
        /// The Callus links point at the "webrtc" path on each of the four roots.
        /// </summary>
        [ConfigurationScriptValue]
        public string CallusLinkLocal
        {
            get
            {
                return GenURL(WebRootLocal, "webrtc");
            }
        }

        [ConfigurationScriptValue]
        public string CallusLinkLocalSecure
        {
            get
            {
                return GenURL(WebRootLocalSecure, "webrtc");
            }
        }

        [ConfigurationScriptValue]
        public string CallusLinkExternal
        {
            get
            {
                return GenURL(WebRootExternal, "webrtc");
            }
        }

        [ConfigurationScriptValue]
        public string CallusLinkExternalSecure
        {
            get
            {
                return GenURL(WebRootExternalSecure, "webrtc");
            }
        }

        [ConfigurationScriptValue]
        public string IvrStarupURL
        {
            get
            {
                return GenURL(WebRootLocal, "ivr/ivr_start.aspx");
            }
        }

        /// <summary>
        /// The quota and auto-delete settings are stored as given; the struct applies no ranges or
        /// checks, and the integer quotas default to 0.
        /// </summary>
        [ConfigurationScriptValue]
        public int QuotaRecordings { get; set; }

        [ConfigurationScriptValue]
        public int QuotaVmBox { get; set; }

        [ConfigurationScriptValue]
        public string AutoDeleteRecordings { get; set; }

        [ConfigurationScriptValue]
        public string AutoDeleteVmBox { get; set; }
    }
}
