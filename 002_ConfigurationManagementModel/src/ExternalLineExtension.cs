/*
 * Reads and writes the stored settings of an ExternalLine as extension methods, mostly by passing
 * one of the static parameter objects below to the line's GetProperty or SetProperty, so each
 * setting's name, description and default are defined once. Restriction settings are stored as
 * upper-case strings and converted by paired switch methods that fall back to ANY for anything
 * unrecognised. Bridge lines keep tunnel state partly in the gateway type and partly in a
 * property. Call direction is one four-state value that the enable setters change one flag at a
 * time. Dialled numbers and received extensions are held as comma-joined strings.
 */
using _BRIVOLIA.Configuration.Services.Extensions;
using ExtensionUtils;
using GenericUtilsNet;
using System;
using System.Collections.Generic;
using System.Linq;
using SOLLAVEX.Configuration;

namespace ConfigurationManagementModel
{
    public static class ExternalLineExtension
    {
        /// <summary>
        /// Each parameter object pairs a stored property name with a description and a default
        /// value, and the getters and setters below pass these objects rather than bare names.
        /// </summary>
        internal static readonly IntParameterObj ExternalLineWebRtsPort = new IntParameterObj("WRTC_SIPPORT", string.Empty, 0);

        internal static readonly StringParameterObj ExternalLineSeparateAuthID = new StringParameterObj("SEPARATEAUTHID", "Used for VoIP Providers that support 3 way authentication.", string.Empty);
        internal static readonly BoolParameterObj ExternalLineUseSeparateAuthID = new BoolParameterObj("USESEPARATEAUTHID", "Specify if this VoIP Providers uses 3 way authentication.", false);
        internal static readonly StringParameterObj ExternalLineInboundCallerId = new StringParameterObj("INBOUNDCALLERID", "Specifies the inbound caller id formatting", string.Empty);
        internal static readonly StringParameterObj ExternalLineOutboundCallerId = new StringParameterObj("OUTBOUNDCALLERID", "Specifies the outbound caller id formatting", string.Empty);
        internal static readonly StringParameterObj ExternalLinePublicIPInSIP = new StringParameterObj("PUBLICIP_IN_SIP_VIA_HEADER", string.Empty, string.Empty);
        /// <summary>
        /// The default "ANY" matches the fallback of ToTransportRestriction, so a line with no
        /// stored value and a line with an unknown value both read back as Any.
        /// </summary>
        internal static readonly StringParameterObj TransportRestriction = new StringParameterObj("TRANSPORT_RESTRICTION", "Restrict transport type. Possible values, ANY or UDP or TCP or TLS", "ANY");
        internal static readonly StringParameterObj IPRestriction = new StringParameterObj("IP_RESTRICTION", "Restrict IP Type. Possible values, ANY or IPV4 or IPV6", "ANY");
        /// <summary>
        /// Stored as given and never checked here, so a malformed FQDN:PORT or IP:PORT value is
        /// accepted as is.
        /// </summary>
        internal static readonly StringParameterObj SecondaryRegistrar = new StringParameterObj("SECONDARY_REGISTRAR", "For alternative Proxy. Possible values, FQDN:PORT or IP:PORT", "");
        internal static readonly StringParameterObj ProviderRootCertificate = new StringParameterObj("PROVIDER_ROOT_CERTIFICATE", string.Empty, string.Empty);
        internal static readonly StringParameterObj SmsTemplate = new StringParameterObj("SMS_TEMPLATE", string.Empty, string.Empty);
        internal static readonly BoolParameterObj MessagingEnabled = new BoolParameterObj("MESSAGING_ENABLED", string.Empty, false);
        internal static readonly StringParameterObj ConfigurationType = new StringParameterObj("CONFIGURATION_TYPE", "Base template type", string.Empty);
        internal static readonly StringParameterObj MessagingProviderType = new StringParameterObj("MESSAGING_PROVIDER_TYPE", "Messaging type from a template", string.Empty);
        internal static readonly StringParameterObj ExternalLineMessagingWebHook = new StringParameterObj("MESSAGING_WEBHOOK", string.Empty, string.Empty);

        /// <summary>
        /// True when the line is registered, or when its gateway requires registration for nobody,
        /// so lines that never register still count as usable.
        /// </summary>
        public static bool IsRegisteredOrNoRegistrationNeeded(this ExternalLine line) => line.IsRegistered || line.Gateway.RequireRegistrationFor == RequireRegistrationForType.Nobody;
        /// <summary>
        /// Reads the issue by its raw property name rather than through a parameter object;
        /// DropConfigurationIssue deletes the same name.
        /// </summary>
        public static string GetConfigurationIssue(this ExternalLine el) => el.GetPropertyValue("CONFIGURATION_ISSUE");
        public static void DropConfigurationIssue(this ExternalLine el) => el.DeleteProperty("CONFIGURATION_ISSUE");

        public static TypeOfIPDestriction ToIPRestriction(string propertyValue)
        {
            // Matching is exact and case-sensitive, so "ipv4", null or any other text all map to
            // Any rather than failing.
            return propertyValue switch
            {
                "ANY" => TypeOfIPDestriction.Any,
                "IPV4" => TypeOfIPDestriction.IPV4,
                "IPV6" => TypeOfIPDestriction.IPV6,
                _ => TypeOfIPDestriction.Any
            };
        }

        public static TypeOfIPDestriction GetIPRestriction(this ExternalLine x) => ToIPRestriction(x.GetProperty(IPRestriction));

        /// <summary>
        /// Reverses ToIPRestriction; a value outside the three known members is written as "ANY",
        /// so every written value parses back.
        /// </summary>
        public static string ToString(TypeOfIPDestriction y)
        {
            return y switch
            {
                TypeOfIPDestriction.Any => "ANY",
                TypeOfIPDestriction.IPV4 => "IPV4",
                TypeOfIPDestriction.IPV6 => "IPV6",
                _ => "ANY"
            };
        }
        public static void SetIPRestriction(this ExternalLine x, TypeOfIPDestriction y)
        {
            // Lines whose gateway is not GenericSIP are ignored silently, with no error, so
            // callers cannot tell from this method whether the value was stored.
            if (!x.IsVoipProvider()) return;
            x.SetProperty(IPRestriction, ToString(y));
        }

        /// <summary>
        /// Produces the same strings ToTransportRestriction accepts, so a set followed by a get
        /// always returns the same member.
        /// </summary>
        public static string ToString(TypeOfTransportDestriction y)
        {
            return y switch
            {
                TypeOfTransportDestriction.Any => "ANY",
                TypeOfTransportDestriction.UDP => "UDP",
                TypeOfTransportDestriction.TLS => "TLS",
                TypeOfTransportDestriction.TCP => "TCP",
                _ => "ANY"
            };
        }

        public static void SetTransportRestriction(this ExternalLine x, TypeOfTransportDestriction y)
        {
            // Same GenericSIP gate as the other restriction setters; the getter has no gate and
            // reads whatever is stored, or the default.
            if (!x.IsVoipProvider()) return;
            x.SetProperty(TransportRestriction, ToString(y));
        }

        public static TypeOfTransportDestriction ToTransportRestriction(string propertyValue)
        {
            return propertyValue switch
            {
                "ANY" => TypeOfTransportDestriction.Any,
                "UDP" => TypeOfTransportDestriction.UDP,
                "TCP" => TypeOfTransportDestriction.TCP,
                "TLS" => TypeOfTransportDestriction.TLS,
                _ => TypeOfTransportDestriction.Any
            };
        }

        public static TypeOfTransportDestriction GetTransportRestriction(this ExternalLine x)
        {
            string propertyValue = x.GetProperty(TransportRestriction);
            return ToTransportRestriction(propertyValue);
        }

        public static void SetSecondaryRegistrar(this ExternalLine x, string y)
        {
            // Only GenericSIP lines store a backup registrar; on other lines the call does
            // nothing.
            if (!x.IsVoipProvider()) return;
            x.SetProperty(SecondaryRegistrar, y);
        }

        public static void SetProviderRootCertificate(this ExternalLine x, string y)
        {
            // The certificate text is stored unchanged, with the same GenericSIP gate as the other
            // provider setters.
            if (!x.IsVoipProvider()) return;
            x.SetProperty(ProviderRootCertificate, y);
        }
        /// <summary>
        /// Decides the provider-only setters above: only a gateway of type GenericSIP counts.
        /// </summary>
        public static bool IsVoipProvider(this ExternalLine x)
        {
            return x.Gateway.Type == GatewayType.GenericSIP;
        }

        public static string GetSecondaryRegistrar(this ExternalLine externalLine)
        {
            return externalLine.GetProperty(SecondaryRegistrar);
        }
        public static string GetProviderRootCertificate(this ExternalLine externalLine)
        {
            return externalLine.GetProperty(ProviderRootCertificate);
        }

        public static bool GetDisableVideo(this ExternalLine gateway) => gateway.GetProperty(CustomProperties.GatewayDisableVideo);
        public static void SetDisableVideo(this ExternalLine gateway, bool disableVideo) => gateway.SetProperty(CustomProperties.GatewayDisableVideo, disableVideo);

        /// <summary>
        /// For slave bridges the gateway type alone decides the answer and the stored property is
        /// ignored; only other line types, such as a master, read the property.
        /// </summary>
        public static bool GetTunnelEnabled(this ExternalLine bridge)
        {
            if (bridge.Gateway.Type == GatewayType.BridgeSlaveTunnel)
                return true;
            if (bridge.Gateway.Type == GatewayType.BridgeSlave)
                return false;
            return bridge.GetProperty(CustomProperties.BridgeLineTunnelEnabled);
        }
        /// <summary>
        /// Example: a BridgeSlaveTunnel line gives "Bridge Slave - Tunnel" whatever its property
        /// holds; a line that is neither master nor slave gives an empty string.
        /// </summary>
        public static string GetBridgeTypeDescription(this ExternalLine bridge)
        {
            var gt = bridge.Gateway.Type;
            bool tunnelEnabled = GetTunnelEnabled(bridge);
            if (gt == GatewayType.BridgeMaster)
                return !tunnelEnabled ? "Bridge Master - Direct" : "Bridge Master - Tunnel";
            if (gt == GatewayType.BridgeSlave || gt == GatewayType.BridgeSlaveTunnel)
                return !tunnelEnabled ? "Bridge Slave - Direct" : "Bridge Slave - Tunnel";
            return "";
        }
        /// <summary>
        /// Keeps the slave gateway type in step with the flag, because GetTunnelEnabled reads
        /// slaves from their type; the property is written for every line type as well.
        /// </summary>
        public static void SetTunnelEnabled(this ExternalLine bridge, bool enable)
        {
            if (bridge.Gateway.Type == GatewayType.BridgeSlave || bridge.Gateway.Type == GatewayType.BridgeSlaveTunnel)
            {
                // Example: a BridgeSlave line with enable true becomes BridgeSlaveTunnel; the
                // second check then sees the new type with enable true and leaves it unchanged.
                if ((bridge.Gateway.Type == GatewayType.BridgeSlave) && enable)
                    bridge.Gateway.Type = GatewayType.BridgeSlaveTunnel;
                if ((bridge.Gateway.Type == GatewayType.BridgeSlaveTunnel) && !enable)
                    bridge.Gateway.Type = GatewayType.BridgeSlave;
            }
            bridge.SetProperty(CustomProperties.BridgeLineTunnelEnabled, enable);
        }
        public static string GetTunnelRemoteAddr(this ExternalLine bridge) => bridge.GetProperty(CustomProperties.BridgeLineTunnelRemoteAddr);
        public static void SetTunnelRemoteAddr(this ExternalLine bridge, string addr) => bridge.SetProperty(CustomProperties.BridgeLineTunnelRemoteAddr, addr);
        public static int GetTunnelRemotePort(this ExternalLine bridge) => bridge.GetProperty(CustomProperties.BridgeLineTunnelRemotePort);
        public static void SetTunnelRemotePort(this ExternalLine bridge, int port) => bridge.SetProperty(CustomProperties.BridgeLineTunnelRemotePort, port);
        public static string GetRemotePBXPrefix(this ExternalLine bridge) => bridge.GetProperty(CustomProperties.BridgeRemotePbxPrefix);
        public static void SetRemotePBXPrefix(this ExternalLine bridge, string prefix) => bridge.SetProperty(CustomProperties.BridgeRemotePbxPrefix, prefix);
        public static bool GetPublishInfo(this ExternalLine bridge) => bridge.GetProperty(CustomProperties.BridgePublish);
        public static void SetPublishInfo(this ExternalLine bridge, bool publicInfo) => bridge.SetProperty(CustomProperties.BridgePublish, publicInfo);
        /// <summary>
        /// Returns the group of every current membership, whatever role the membership was created
        /// with.
        /// </summary>
        public static Group[] GetPublicInfoGroups(this ExternalLine firstExternalLine) => firstExternalLine.GroupMembership.Select(x => x.Group).ToArray();
        /// <summary>
        /// Replaces the line's memberships with exactly the given groups, keeping existing
        /// memberships for groups already present and creating new ones with a role tag built from
        /// a users descriptor that can see group members.
        /// </summary>
        public static void SetPublicInfoGroups(this ExternalLine firstExternalLine, Group[] groups, IPhoneSystem ps)
        {
            CommonRightsCache.RightsDescriptor descriptor = new("users", isAdmin: false) { canSeeGroupMembers = true };
            string roletag = descriptor.ToString();
            // Duplicate IDs in the input collapse here, so each group gets at most one membership.
            HashSet<int> newset = new(groups.Select(x => x.ID));
            // This filter is lazy: Remove both tests whether a current group is wanted and strikes
            // it from newset, so after it has run, newset holds only the groups that still need a
            // membership.
            IEnumerable<GroupMember> set = firstExternalLine.GroupMembership.Where(x => newset.Remove(x.Group.ID));
            // ToArray runs the kept memberships first, which empties newset of existing groups
            // before the new ones are created. Example: current {1,2}, requested {2,3} keeps 2,
            // drops 1 and creates 3; an ID that GetByID cannot resolve gives null and is filtered
            // out.
            firstExternalLine.GroupMembership = set.Concat(newset.Select(x => ps.GetByID<Group>(x)?.CreateGroupMember(firstExternalLine, roletag))).Where(x => x != null).ToArray();
        }
        public static bool GetReceiveInfo(this ExternalLine bridge) => bridge.GetProperty(CustomProperties.BridgeReceive);
        public static void SetReceiveInfo(this ExternalLine ExternalLine, bool receive) => ExternalLine.SetProperty(CustomProperties.BridgeReceive, receive);
        /// <summary>
        /// Returns the host, plus the port only when it differs from the scheme's default, or null
        /// when nothing is stored.
        /// </summary>
        public static string GetRemoteMyPhoneUriHost(this ExternalLine bridge)
        {
            string uri = GetRemoteMyPhoneUri(bridge);
            if (string.IsNullOrEmpty(uri))
                return null;
            // The Uri constructor throws UriFormatException on an invalid stored value;
            // SetRemoteMyPhoneUri only ever stores values that Uri.TryCreate accepted.
            Uri u = new(uri);
            // Example: a stored https URI on port 5001 gives its host followed by ":5001"; one on
            // the default port 443 gives the host alone.
            return u.IsDefaultPort ? u.Host : u.Host + ":" + u.Port.ToString();
        }
        public static string GetRemoteMyPhoneUri(this ExternalLine bridge) => bridge.GetProperty(CustomProperties.BridgeReceiveURI);
        /// <summary>
        /// Builds an https URI from the given host and the phone system's remote path, and stores
        /// it only when the result is an absolute URI; on false nothing is written.
        /// </summary>
        public static bool SetRemoteMyPhoneUri(this ExternalLine bridge, IPhoneSystem ps, string host)
        {
            // When parsing succeeds, the host is rebuilt from its parsed parts, appending the port
            // only if one was found; otherwise the raw input is used as is.
            var parsed = GenericValidators.ParseDomainOrIpWithPort(host);
            if (parsed != null)
            {
                host = parsed.Value.Item1;
                if (parsed.Value.Item2 != null)
                    host += ":" + parsed.Value.Item2;
            }
            if (Uri.TryCreate("https://" + host + ps.GetRemoteMyPhoneUriPath(), UriKind.Absolute, out Uri res))
            {
                bridge.SetProperty(CustomProperties.BridgeReceiveURI, res.ToString());
                return true;
            }
            return false;
        }
        /// <summary>
        /// Shared by the received-extension and dialled-number parsing, so both lists are
        /// comma-separated.
        /// </summary>
        private static readonly char[] separator = [','];

        /// <summary>
        /// Turns the stored comma list of extension IDs into a set, then filters the phone system's
        /// extensions down to those whose ID is in it.
        /// </summary>
        public static IArrayDisposer<Extension> GetReceiveExtensions(this ExternalLine bridge, IPhoneSystem ps)
        {
            string propVal = bridge.GetProperty(CustomProperties.BridgeReceiveExtensions);
            //extract all numbers
            HashSet<int> extensions = new(propVal.Split(separator, StringSplitOptions.RemoveEmptyEntries).Select(x => int.Parse(x)));
            return ps.GetExtensions().GetDisposer(x => extensions.Contains(x.ID));
        }
        /// <summary>
        /// Writes the IDs comma-joined in the set's enumeration order, the format
        /// GetReceiveExtensions reads back.
        /// </summary>
        public static void SetReceiveExtensions(this ExternalLine bridge, HashSet<int> extensions)
        {
            string val = string.Join(",", extensions);
            bridge.SetProperty(CustomProperties.BridgeReceiveExtensions, val);
        }
        public static bool GetEnableInboundCalls(this ExternalLine line)
        {
            var direction = line.Direction;
            return direction == DirectionType.Inbound || direction == DirectionType.Both;
        }

        /// <summary>
        /// Direction encodes two independent flags, and this changes only the inbound one. Example:
        /// Outbound with enable true becomes Both, and Both with enable false becomes Outbound; a
        /// request that matches the current state changes nothing.
        /// </summary>
        public static void SetEnableInboundCalls(this ExternalLine line, bool enable)
        {
            // There is no default branch, so a Direction value outside these four is left
            // unchanged.
            switch (line.Direction)
            {
                case DirectionType.None:
                    if (enable)
                        line.Direction = DirectionType.Inbound;

                    break;
                case DirectionType.Inbound:
                    if (!enable)
                        line.Direction = DirectionType.None;

                    break;
                case DirectionType.Outbound:
                    if (enable)
                        line.Direction = DirectionType.Both;

                    break;
                case DirectionType.Both:
                    if (!enable)
                        line.Direction = DirectionType.Outbound;
                    break;
            }
        }

        public static bool GetEnableOutboundCalls(this ExternalLine line)
        {
            var direction = line.Direction;
            return direction == DirectionType.Outbound || direction == DirectionType.Both;
        }

        /// <summary>
        /// Mirror of SetEnableInboundCalls for the outbound flag: Inbound with enable true becomes
        /// Both, and Both with enable false becomes Inbound.
        /// </summary>
        public static void SetEnableOutboundCalls(this ExternalLine line, bool enable)
        {
            switch (line.Direction)
            {
                case DirectionType.None:
                    if (enable)
                        line.Direction = DirectionType.Outbound;

                    break;
                case DirectionType.Inbound:
                    if (enable)
                        line.Direction = DirectionType.Both;

                    break;
                case DirectionType.Outbound:
                    if (!enable)
                        line.Direction = DirectionType.None;

                    break;
                case DirectionType.Both:
                    if (!enable)
                        line.Direction = DirectionType.Inbound;

                    break;
            }
        }

        /// <summary>
        /// The filter is lazy and runs against RoutingRules each time the result is enumerated.
        /// </summary>
        public static IEnumerable<ExternalLineRule> GetInboundRules(this ExternalLine line)
        {
            return line.RoutingRules.Where((ExternalLineRule rule) => rule.IsInboundRule());
        }
        /// <summary>
        /// Empty entries are dropped, so "100,,200" gives two numbers; a number that itself
        /// contained a comma would be split.
        /// </summary>
        public static string[] GetDIDNumbers(this ExternalLine externalLine)
        {
            return externalLine.DIDNumbers.Split(separator, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Joins with commas in input order, the format GetDIDNumbers splits; an empty sequence
        /// stores an empty string.
        /// </summary>
        public static void SetDIDNumbers(this ExternalLine externalLine, IEnumerable<string> didNumbers)
        {
            string didNumbersString = string.Join(",", didNumbers);
            externalLine.DIDNumbers = didNumbersString;
        }

        /// <summary>
        /// Tests only whether a raw value exists under the property name, not what it holds, unlike
        /// GetPublicIPInSIP, which reads through the parameter object.
        /// </summary>
        public static bool PublicIPinSIPEnabled(this ExternalLine line)
        {
            return line.GetPropertyValue(ExternalLinePublicIPInSIP.Name) != null;
        }

        public static string GetPublicIPInSIP(this ExternalLine line)
        {
            return line.GetProperty(ExternalLinePublicIPInSIP);
        }

        public static void SetPublicIPInSIP(this ExternalLine line, string ipAddress)
        {
            line.SetProperty(ExternalLinePublicIPInSIP, ipAddress);
        }

        /// <summary>
        /// When true, the line uses the separate authentication ID stored under SEPARATEAUTHID as
        /// well as its usual credentials.
        /// </summary>
        public static bool GetSeparateAuthIDEnabled(this ExternalLine el)
        {
            return el.GetProperty(ExternalLineUseSeparateAuthID);
        }

        public static void SetSeparateAuthIDEnabled(this ExternalLine el, bool enabled)
        {
            el.SetProperty(ExternalLineUseSeparateAuthID, enabled);
        }

        public static string GetSeparateAuthID(this ExternalLine el)
        {
            return el.GetProperty(ExternalLineSeparateAuthID);
        }

        public static void SetSeparateAuthID(this ExternalLine el, string id)
        {
            el.SetProperty(ExternalLineSeparateAuthID, id);
        }

        public static string GetInboundCallerIdFormat(this ExternalLine el)
        {
            return el.GetProperty(ExternalLineInboundCallerId);
        }

        public static void SetInboundCallerIdFormat(this ExternalLine el, string format)
        {
            el.SetProperty(ExternalLineInboundCallerId, format);
        }

        public static string GetOutboundCallerIdFormat(this ExternalLine el)
        {
            return el.GetProperty(ExternalLineOutboundCallerId);
        }

        public static void SetOutboundCallerIdFormat(this ExternalLine el, string format)
        {
            el.SetProperty(ExternalLineOutboundCallerId, format);
        }

        /// <summary>
        /// Exact, case-sensitive comparison with "messaging-template" on the stored configuration
        /// type; any other value, including the empty default, means not messaging.
        /// </summary>
        public static bool IsMessaging(this ExternalLine el)
        {
            return el.GetConfigurationType() is "messaging-template";
        }

        public static void SetMessagingProviderType(this ExternalLine el, string templateProvider)
        {
            el.SetProperty(MessagingProviderType, templateProvider);
        }

        /// <summary>
        /// Reads the raw stored value by name, unlike the setter, which goes through the parameter
        /// object.
        /// </summary>
        public static string GetMessagingProviderType(this ExternalLine el)
        {
            return el.GetPropertyValue(MessagingProviderType.Name);
        }

        /// <summary>
        /// Also reads the raw value by name, while SetMessagingWebhook writes through the parameter
        /// object.
        /// </summary>
        public static string GetMessagingWebhook(this ExternalLine el)
        {
            return el.GetPropertyValue(ExternalLineMessagingWebHook.Name);
        }

        public static void SetMessagingWebhook(this ExternalLine el, string value)
        {
            el.SetProperty(ExternalLineMessagingWebHook, value);
        }

        /// <summary>
        /// A flag stored apart from the configuration type, so IsMessaging and this getter are set
        /// and read independently.
        /// </summary>
        public static bool GetMessagingEnabled(this ExternalLine el)
        {
            return el.GetProperty(MessagingEnabled);
        }

        public static void SetMessagingEnabled(this ExternalLine el, bool enabled)
        {
            el.SetProperty(MessagingEnabled, enabled);
        }

        /// <summary>
        /// Holds the base template type that IsMessaging compares against.
        /// </summary>
        public static string GetConfigurationType(this ExternalLine el)
        {
            return el.GetProperty(ConfigurationType);
        }

        public static void SetConfigurationType(this ExternalLine el, string configurationType)
        {
            el.SetProperty(ConfigurationType, configurationType);
        }
    }
}
