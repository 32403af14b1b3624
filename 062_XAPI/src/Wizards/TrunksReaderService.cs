/*
 * Builds the API view of every SIP trunk of the current tenant, either as a list for an OData
 * query or one trunk at a time. Each ExternalLine is turned into an XTrunk by filling the plain
 * fields directly and calling helpers for the nested parts: the gateway and its parameter
 * bindings, caller ID rules parsed from stored XML, messaging options taken from the trunk's
 * template, and the receiving extensions. The filled object and its source trunk are then passed
 * to the trunk converter. Routing rules and emergency locations are only loaded when the query
 * expands them. The list path loads all locations in one batch, while the single-trunk path
 * fetches locations for that trunk alone.
 */
using Microsoft.AspNetCore.OData.Query;
using Microsoft.OData.UriParser;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using XAPI.Extensions;
using XAPI.Helpers;
using XAPI.Models;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;
using ConfigurationManagementModel;
using ExtensionUtils.Tenants;
using GenericUtilsNet;
using ExtensionUtils;
using XAPI.Services;

namespace XAPI.Wizards
{
    /// <summary>
    /// Implements the shared reader contract so trunks can be listed through Get or converted one
    /// at a time through the public ToXAPI.
    /// </summary>
    public class TrunksReaderService : IReaderService<ExternalLine, XTrunk>
    {
        private ITenant tenant;
        private TrunkConverters conv;
        private ITemplatesFactory templatesFactory;
        private MembershipService membershipService;
        private IPhoneSystem phoneSystem;
        /// <summary>
        /// Only used to convert a trunk's routing rules, and only when RoutingRules is expanded.
        /// </summary>
        private IReaderService<ExternalLineRule, XInboundRule> ruleReader;
        /// <summary>
        /// Serves both paths: GetAllTrunkLocations in the list path and GetTrunkLocations in the
        /// single-trunk path.
        /// </summary>
        private EmergencyGeoLocationsService emergencyGeoLocations;

        public TrunksReaderService(
            ITenant _tenant, TrunkConverters _conv, ITemplatesFactory _templatesFactory,
            MembershipService _membershipService, IPhoneSystem _phoneSystem,
            IReaderService<ExternalLineRule, XInboundRule> ruleReader,
            EmergencyGeoLocationsService _emergencyGeoLocations)
        {
            tenant = _tenant;
            conv = _conv;
            templatesFactory = _templatesFactory;
            membershipService = _membershipService;
            phoneSystem = _phoneSystem;
            this.ruleReader = ruleReader;
            emergencyGeoLocations = _emergencyGeoLocations;
        }

        private XGatewayParameterBinding ToXAPI(GatewayParameterBinding binding)
        {
            // Fills in only the parameter and value IDs, then passes the source binding to the
            // converter together with the new object.
            return conv.GatewayParameterBinding.ToXAPI(new XGatewayParameterBinding
            {
                ParamId = binding.Param.ID,
                ValueId = binding.Value.ID
            },
            binding);
        }

        private XGateway Convert(Gateway gateway)
        {
            // Inbound, outbound and source-identification bindings all go through the same binding
            // conversion. Codecs are kept only as their RFC names.
            var xGateway = conv.Gateway.ToXAPI(new XGateway
            {
                Codecs = gateway.Codecs.Select(codec => codec.RFCName).ToArray(),
                InboundParams = gateway.InboundParams.Select(ToXAPI).ToArray(),
                OutboundParams = gateway.OutboundParams.Select(ToXAPI).ToArray(),
                VariableChoices = gateway.VariableChoices.Select(item => new XChoice { Key = item.Key, Value = item.Value }).ToArray(),
                SourceIdentification = gateway.SourceIdentification.Select(ToXAPI).ToArray(),
                DeliverAudio = gateway.DeliverAudio,
                SRTPMode = gateway.SRTPMode
            }, gateway);

            // Only VoIP provider gateways carry proxy and registration settings. For any other
            // gateway these XGateway properties keep their initial values.
            if (gateway is VoipProvider voipProvider)
            {
                xGateway.ProxyHost = voipProvider.ProxyHost;
                xGateway.ProxyPort = (ushort)voipProvider.ProxyPort;
                xGateway.TimeBetweenReg = voipProvider.TimeBetweenReg;

                // Auto is never copied, so an Auto setting leaves IPInRegistrationContact at its
                // initial value in the output.
                if (voipProvider.IPInRegistrationContact != IPInRegistrationContactType.Auto)
                {
                    xGateway.IPInRegistrationContact = voipProvider.IPInRegistrationContact;
                }

                xGateway.SpecifiedIPForRegistrationContact = voipProvider.SpecifiedIPForRegistrationContact;
            }

            return xGateway;
        }

        private static XCIDFormatting[] ConvertCidFormatting(string xml)
        {
            try
            {
                if (string.IsNullOrEmpty(xml))
                {
                    return Array.Empty<XCIDFormatting>();
                }

                var xDoc = SafeXDocument.Parse(xml);
                // Rules are sorted by their numeric index attribute, and a missing or non-numeric
                // index sorts as -1, ahead of the rest. Priority is the position after sorting,
                // not the index itself. For example, indexes 5, 2 and "x" come out as x, 2, 5 with
                // priorities 0, 1, 2. OrderBy is stable, so rules with equal indexes keep their
                // document order.
                return xDoc?.Element("Rules")
                          ?.Elements("Rule")
                          ?.OrderBy(x =>
                          {
                              return int.TryParse(x.Attribute("index")?.Value, out var n) ? n : -1;
                          })
                          ?.Select((xNode, index) => new XCIDFormatting
                          {
                              Priority = index,
                              SourcePattern = xNode.Elements().ToArray().First(x => x.Name == "Match").Value,
                              ReplacePattern = xNode.Elements().ToArray().First(x => x.Name == "Build").Value
                          })
                          ?.ToArray()
                       ?? Array.Empty<XCIDFormatting>();
            }
            catch
            {
                return Array.Empty<XCIDFormatting>();
            }
        }

        private static XCIDFormatting[] ConvertInCidFormatting(ExternalLine trunk)
            => ConvertCidFormatting(trunk.GetInboundCallerIdFormat());

        private static XCIDFormatting[] ConvertOutCidFormatting(ExternalLine trunk)
            => ConvertCidFormatting(trunk.GetOutboundCallerIdFormat());

        private XTrunkMessaging ConvertMessaging(ExternalLine trunk)
        {
            // These defaults are returned unchanged when the trunk's template is not a
            // MessagingTemplate or has no messaging.
            var messaging = new XTrunkMessaging
            {
                Enabled = false,
                Variables = new Dictionary<string, object>()
            };

            var template = templatesFactory.GetXapiSupportedTrunkTemplate(trunk.Gateway.TemplateFilename);
            if (template is MessagingTemplate messagingTemplate && messagingTemplate.HasMessaging)
            {
                // When messaging is not optional in the template, it is reported as enabled
                // whatever the stored flag says.
                messaging.Enabled = !messagingTemplate.MessagingIsOptional || trunk.GetMessagingEnabled();
                var webhook = trunk.GetMessagingWebhook();
                // With no stored webhook, a fresh GUID is produced on every read, so two reads of
                // the same trunk can show different webhooks.
                messaging.Webhook = string.IsNullOrEmpty(webhook) ? Guid.NewGuid().ToString() : webhook;

                var provider = trunk.GetMessagingProviderType();
                messaging.Provider = string.IsNullOrEmpty(provider) ? messagingTemplate.MessagingProviderType : provider;

                if (template is VoipProviderTemplate)
                {
                    // The value is trimmed before parsing. For templates that are not
                    // VoipProviderTemplate, NumberLengthEnabled is never set here.
                    if (int.TryParse(trunk.GetPropertyValue("NUMBERLEN")?.Trim(), out var numLength))
                    {
                        messaging.NumberLengthEnabled = true;
                        messaging.NumberLength = numLength;
                    }
                    else
                    {
                        messaging.NumberLengthEnabled = false;
                    }
                }

                foreach (var smsVariable in messagingTemplate.SmsVariables)
                {
                    // Each value falls back from the trunk property to the template default and
                    // then to an empty string. Dictionary.Add throws if two template variables
                    // share a name.
                    messaging.Variables.Add(smsVariable.Name, trunk.GetPropertyValue(smsVariable.Name) ?? smsVariable.DefaultValue ?? string.Empty);
                }
            }

            return messaging;
        }

        /// <summary>
        /// Always asks for emergency locations per trunk, so a single-trunk read fetches them
        /// itself when they are expanded.
        /// </summary>
        public XTrunk ToXAPI(ExternalLine trunk, SelectExpandClause selectExpand = null)
            => ToXAPI(trunk, selectExpand, expandStatistics: true);

        /// <summary>
        /// Get passes expandStatistics as false because it has already loaded locations in bulk. In
        /// that case EmergencyGeoLocations stays null here and is filled in by the caller.
        /// </summary>
        private XTrunk ToXAPI(ExternalLine trunk, SelectExpandClause selectExpand, bool expandStatistics)
        {
            // Worked out once because it is needed both for the IsWebmeetingBridge flag and for
            // concealing the password.
            var isWebmeetingBridge = trunk.IsWebmeetingBridge();
            // RoutingRules stays null unless expanded. DiversionHeader is the inverse of the
            // stored DisableDiversionHeader flag. E164ProcessIncomingNumber is true only when the
            // property is exactly "1".
            return conv.Trunk.ToXAPI(new XTrunk
            {
                CertificateName = trunk.GetProviderRootCertificate(),
                ConfigurationIssue = trunk.GetConfigurationIssue(),
                IsOnline = trunk.IsRegisteredOrNoRegistrationNeeded(),

                UseSeparateAuthId = trunk.GetSeparateAuthIDEnabled(),
                SeparateAuthId = trunk.GetSeparateAuthID(),

                SecondaryRegistrar = trunk.GetSecondaryRegistrar(),
                PublicIPinSIP = trunk.GetPublicIPInSIP(),

                RoutingRules = selectExpand.IsNavigationPropExpanded("RoutingRules") ? trunk.RoutingRules.Select(rule => ruleReader.ToXAPI(rule)).ToArray() : null,
                Groups = membershipService.ToXAPI(trunk),

                DidNumbers = trunk.GetDIDNumbers(),
                Gateway = Convert(trunk.Gateway),

                InCIDFormatting = ConvertInCidFormatting(trunk),
                OutCIDFormatting = ConvertOutCidFormatting(trunk),

                Messaging = ConvertMessaging(trunk),

                SimultaneousCalls = trunk.SimultaneousCalls,
                OutboundCallerID = trunk.OutboundCallerID,
                DiversionHeader = !trunk.GetProperty<bool>(ExternalLineDnProperty.DisableDiversionHeader),

                E164ProcessIncomingNumber = trunk.GetPropertyValue("E164_PROCESS_INCOMING") == "1",
                E164CountryCode = trunk.GetPropertyValue("E164_COUNTRY"),

                TransportRestriction = GetTransportRestriction(trunk),
                IPRestriction = GetTypeOfIPDestriction(trunk),
                EnableInboundCalls = trunk.GetEnableInboundCalls(),
                EnableOutboundCalls = trunk.GetEnableOutboundCalls(),
                ReceiveInfo = trunk.GetReceiveInfo(),
                ReceiveExtensions = GetReceiveExtensions(trunk),
                PublishInfo = trunk.GetPublishInfo(),

                PublicInfoGroups = GetPublicInfoGroups(trunk),

                RemoteMyPhoneUriHost = trunk.GetRemoteMyPhoneUriHost(),
                RemotePBXPreffix = trunk.GetRemotePBXPrefix(),

                TunnelEnabled = trunk.GetTunnelEnabled(),
                TunnelRemotePort = trunk.GetTunnelRemotePort(),
                TunnelRemoteAddr = trunk.GetTunnelRemoteAddr(),

                IsWebmeetingBridge = isWebmeetingBridge,

                AuthPassword = ConcealedPassword.Create(trunk.AuthPassword, isWebmeetingBridge),

                DisableVideo = trunk.GetDisableVideo(),

                EmergencyGeoLocations = expandStatistics && selectExpand.IsNavigationPropExpanded("EmergencyGeoLocations")
                    ? emergencyGeoLocations.GetTrunkLocations(trunk)
                    : null,
            }, trunk);
        }

        public static XTypeOfIPDestriction GetTypeOfIPDestriction(ExternalLine line)
        {
            // Both Auto and any unlisted value map to Any.
            return line.GetIPRestriction() switch
            {
                TypeOfIPDestriction.Auto => XTypeOfIPDestriction.Any,
                TypeOfIPDestriction.IPV6 => XTypeOfIPDestriction.IPV6,
                TypeOfIPDestriction.IPV4 => XTypeOfIPDestriction.IPV4,
                _ => XTypeOfIPDestriction.Any,
            };
        }

        public static XTypeOfTransportRestriction GetTransportRestriction(ExternalLine trunk)
        {
            // As with the IP restriction, AUTO and any unlisted value both map to Any.
            return trunk.GetTransportRestriction() switch
            {
                TypeOfTransportDestriction.AUTO => XTypeOfTransportRestriction.Any,
                TypeOfTransportDestriction.UDP => XTypeOfTransportRestriction.UDP,
                TypeOfTransportDestriction.TCP => XTypeOfTransportRestriction.TCP,
                TypeOfTransportDestriction.TLS => XTypeOfTransportRestriction.TLS,
                _ => XTypeOfTransportRestriction.Any,
            };
        }

        public XPeer[] GetReceiveExtensions(ExternalLine trunk)
        {
            // The collection is disposed when the method returns. The ToArray below runs before
            // that, so the result no longer depends on it.
            using var receiveExtensions = trunk.GetReceiveExtensions(phoneSystem);
            var hideSysExt = CustomProperties.GetHideSystemExtensions(phoneSystem);
            // The hide-system-extensions setting is read once and shared by every peer. The result
            // is sorted with PeerComparer so the order is stable.
            return receiveExtensions.Select(e => e.DnToPeerFactory(phoneSystem, hideSysExt)).Order(new PeerComparer()).ToArray();
        }

        public static string[] GetPublicInfoGroups(ExternalLine trunk)
        {
            // Only the group numbers are returned, in the order the trunk supplies them.
            return trunk.GetPublicInfoGroups().Select(e => e.Number).ToArray();
        }

        public IEnumerable<XTrunk> Get(ODataQueryOptions<XTrunk> queryOptions)
        {
            // A query without $select or $expand leaves this null, and null is passed on to every
            // check for expanded properties.
            var selectExpand = queryOptions.SelectExpand?.SelectExpandClause;

            // All locations are fetched in one call and grouped by trunk number. Grouping makes
            // the keys unique, so ToDictionary cannot meet a duplicate key. When locations are not
            // expanded, the dictionary stays null and no lookup happens.
            var allLocations = selectExpand.IsNavigationPropExpanded("EmergencyGeoLocations")
                ? emergencyGeoLocations.GetAllTrunkLocations()
                    .GroupBy(l => l.TrunkDn)
                    .ToDictionary(g => g.Key, g => g.ToArray())
                : null;

            // Select is lazy, so trunks are converted only while the result is being enumerated,
            // and again on each new enumeration.
            return tenant.GetExternalLines().Select(trunk =>
            {
                var xTrunk = ToXAPI(trunk, selectExpand, expandStatistics: false);
                // A trunk with no grouped entry keeps a null EmergencyGeoLocations rather than an
                // empty array.
                if (allLocations is not null && allLocations.TryGetValue(trunk.Number, out var locations))
                {
                    xTrunk.EmergencyGeoLocations = locations;
                }
                return xTrunk;
            });
        }
    }
}
