/*
 * Writes a trunk request model onto a phone-system external line, checking it on the way. Each
 * problem is recorded on a ModelStack under the path of the field that caused it, and nothing is
 * thrown. The public ToPhoneSystem runs the shared converter first, then applies only the optional
 * fields the request supplies. Gateway settings, codecs, parameter bindings, choices, routing
 * rules, group membership and emergency locations go to helpers or injected services, each with a
 * nested stack. Errors never stop the write: values already set stay on the trunk, and invalid
 * list entries are left out of the lists that replace the old ones. Checks on the finished trunk,
 * such as the empty-password rule, run last.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using CsvHelper;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using GenericUtilsNet;
using XAPI.Filters;
using XAPI.Services;
using XAPI.Validators;
using Microsoft.Extensions.Logging;
using Org.BouncyCastle.Crypto;
using System.Linq;
using SOLLAVEX.Configuration;
using XAPI.Extensions;
using SOLLAVEX.Configuration.Templates;
using ConfigurationManagementModel;
using static ConfigurationManagementModel.TrunkHelper;
using PhoneNumbers;
using static ConfigurationManagementModel.ExternalLineExtension;

namespace XAPI.Wizards
{
    /// <summary>
    /// Implements the writer contract for trunks. The instance keeps no per-request data;
    /// everything flows through the ModelStack and the trunk passed into each call.
    /// </summary>
    public class TrunksWriterService : IWriterService<SOLLAVEX.Configuration.ExternalLine, XAPI.Models.XTrunk>
    {
        IPhoneSystem _ps;
        TrunkConverters _conv;
        ITenant _tenant;
        /// <summary>
        /// Resolves the parameter and value IDs sent in a request into native gateway parameter
        /// objects.
        /// </summary>
        SOLLAVEX.Configuration.Templates.IGatewayParameterStore _gatewayParameterStore;
        IWriterService<ExternalLineRule, XAPI.Models.XInboundRule> _ruleWriter;
        EmergencyGeoLocationsService _emergencyGeoLocations;
        /// <summary>
        /// Supplies the trunk template that decides whether the messaging settings apply at all.
        /// </summary>
        SOLLAVEX.Configuration.Templates.ITemplatesFactory _templatesFactory;
        MembershipService _membershipService;

        public TrunksWriterService(IPhoneSystem ps, TrunkConverters conv, ITenant tenant, SOLLAVEX.Configuration.Templates.IGatewayParameterStore gatewayParameterStore, IWriterService<ExternalLineRule, XAPI.Models.XInboundRule> ruleWriter, EmergencyGeoLocationsService emergencyGeoLocations, SOLLAVEX.Configuration.Templates.ITemplatesFactory templatesFactory, MembershipService membershipService)
        {
            _ps = ps;
            _conv = conv;
            _tenant = tenant;
            _gatewayParameterStore = gatewayParameterStore;
            _ruleWriter = ruleWriter;
            _emergencyGeoLocations = emergencyGeoLocations;
            _templatesFactory = templatesFactory;
            _membershipService = membershipService;
        }

        /// <summary>
        /// Builds a new binding array from the request. Each entry must name a parameter and a
        /// value that the store knows; otherwise an error is recorded under that entry's index and
        /// the ParamId or ValueId name, and the entry is skipped. The caller assigns the result
        /// over the gateway's whole list, so bindings the request does not resend are removed.
        /// </summary>
        SOLLAVEX.Configuration.GatewayParameterBinding[] ParametersToPhoneSystem(ModelStack stack, SOLLAVEX.Configuration.Gateway gateway, XAPI.Models.XGatewayParameterBinding[] parameterBinding)
        {
            var result = new List<SOLLAVEX.Configuration.GatewayParameterBinding>(parameterBinding.Length);

            int index = 0;
            HashSet<int> existsInboundParameterIDs = new HashSet<int>();
            foreach (var binding in parameterBinding)
            {
                // The entry's stack is taken before any lookup, so the index advances for every
                // entry and error positions still match the request array when earlier entries are
                // skipped.
                var st = stack.Next(index++);
                SOLLAVEX.Configuration.GatewayParameter param = default;
                if (!_gatewayParameterStore.TryGetNativeParameter(binding.ParamId, out param))
                {
                    st.AddModelError(nameof(binding.ParamId), "WARNINGS.XAPI.NOT_FOUND");
                    continue;
                }

                SOLLAVEX.Configuration.GatewayParameterValue value = default;
                if (!_gatewayParameterStore.TryGetNativeParameterValue(binding.ValueId, out value))
                {
                    st.AddModelError(nameof(binding.ValueId), "WARNINGS.XAPI.NOT_FOUND");
                    continue;
                }

                existsInboundParameterIDs.Add(binding.ParamId);
                result.Add(gateway.CreateGatewayParameterBinding(param, value, binding.Custom));
            }
            return result.ToArray();
        }

        /// <summary>
        /// Applies messaging settings only when the gateway's stored template is a
        /// MessagingTemplate with HasMessaging set to true. For any other template the request's
        /// messaging part is ignored, and no error is recorded.
        /// </summary>
        private void MessagingToPhoneSystem(ExternalLine trunk, XAPI.Models.XTrunkMessaging trunkMessaging)
        {
            var template = _templatesFactory.GetXapiSupportedTrunkTemplate(trunk.Gateway.TemplateFilename);
            var messagingTemplate = template as MessagingTemplate;

            if(messagingTemplate != null && messagingTemplate.HasMessaging == true)
            {
                var messagingEnabled = trunkMessaging.Enabled;

                trunk.SetMessagingEnabled(messagingEnabled);

                if(trunkMessaging.Provider != null)
                {
                    trunk.SetMessagingProviderType(trunkMessaging.Provider);
                }

                if(trunkMessaging.Webhook != null)
                {
                    trunk.SetMessagingWebhook(trunkMessaging.Webhook);
                }

                if(template is VoipProviderTemplate)
                {
                    // NUMBERLEN applies only to VoIP provider templates. An explicit false deletes
                    // it. Otherwise it is written when a length is sent and either the flag is
                    // true or a numeric NUMBERLEN is already stored. Example: flag unset, length
                    // 10, stored "11" sets "10"; flag unset with nothing stored leaves the trunk
                    // unchanged.
                    if(trunkMessaging.NumberLengthEnabled != null && !trunkMessaging.NumberLengthEnabled!.Value)
                    {
                        trunk.DeleteProperty("NUMBERLEN");
                    }
                    else if(trunkMessaging.NumberLength != null
                        && (trunkMessaging.NumberLengthEnabled != null && trunkMessaging.NumberLengthEnabled.Value
                            || int.TryParse(trunk.GetPropertyValue("NUMBERLEN")?.Trim(), out var _))
                    )
                    {
                        trunk.SetProperty("NUMBERLEN", trunkMessaging.NumberLength!.ToString());
                    }
                }


                // Writes only the variables the template declares, in template order, and ignores
                // request keys the template does not know. A declared variable that is missing, or
                // whose value is not a string, is stored as an empty string; for example, a
                // numeric 5 becomes "" and not "5".
                if(trunkMessaging.Variables != null)
                {
                    foreach(var variable in messagingTemplate.SmsVariables)
                    {
                        string value = string.Empty;
                        if(!trunkMessaging.Variables.TryGetValue(variable.Name, out var variableValue) || variableValue is not string strValue)
                        {
                            strValue = string.Empty;
                        }
                        value = strValue;

                        trunk.SetProperty(variable.Name, value);
                    }
                }
            }           
        }

        /// <summary>
        /// The converter copies the plain gateway fields first. The blocks below override only what
        /// the request supplies. Each list helper gets a stack nested under its property name, so
        /// its errors point into the right list.
        /// </summary>
        void GatewayToPhoneSystem(ModelStack stack, SOLLAVEX.Configuration.Gateway gateway, XAPI.Models.XGateway modelGateway)
        {
            _conv.Gateway.ToPhoneSystem(gateway, modelGateway);

            if (modelGateway.InboundParams != null)
            {
                gateway.InboundParams = ParametersToPhoneSystem(stack.Next(nameof(modelGateway.InboundParams)), gateway, modelGateway.InboundParams);
            }

            if (modelGateway.OutboundParams != null)
            {
                gateway.OutboundParams = ParametersToPhoneSystem(stack.Next(nameof(modelGateway.OutboundParams)), gateway, modelGateway.OutboundParams);
            }

            if (modelGateway.SourceIdentification != null)
            {
                gateway.SourceIdentification = ParametersToPhoneSystem(stack.Next(nameof(modelGateway.SourceIdentification)), gateway, modelGateway.SourceIdentification);
            }

            if (modelGateway.VariableChoices != null)
            {
                gateway.VariableChoices = ChoicesToPhoneSystem(stack.Next(nameof(modelGateway.VariableChoices)), modelGateway.VariableChoices);
            }

            if (modelGateway.Codecs != null)
            {
                gateway.Codecs = CodecsToPhoneSystem(stack.Next(nameof(modelGateway.Codecs)), modelGateway.Codecs);
            }

            if (modelGateway.DeliverAudio is { } deliverAudio)
            {
                gateway.DeliverAudio = deliverAudio;
            }

            if (modelGateway.SRTPMode is { } srtpMode)
            {
                gateway.SRTPMode = srtpMode;
            }

            // Registration and proxy settings exist only on VoipProvider gateways; for other
            // gateway kinds these request fields are ignored.
            if (gateway is VoipProvider voipProvider)
            {
                if (modelGateway.TimeBetweenReg is { } timeBetweenReg)
                {
                    voipProvider.TimeBetweenReg = timeBetweenReg;
                }

                if (modelGateway.ProxyHost is { } proxyHost)
                {
                    voipProvider.ProxyHost = proxyHost;
                }

                if (modelGateway.ProxyPort is { } proxyPort)
                {
                    voipProvider.ProxyPort = proxyPort;
                }

                if (modelGateway.IPInRegistrationContact is { } inRegistrationContact)
                {
                    voipProvider.IPInRegistrationContact = inRegistrationContact;
                }

                if(modelGateway.SpecifiedIPForRegistrationContact is { } specifiedIP)
                {
                    voipProvider.SpecifiedIPForRegistrationContact = specifiedIP;
                }

                // Runs only when the request sent inbound parameters, and after InboundParams has
                // already been replaced above.
                if (modelGateway.InboundParams is not null)
                {
                    voipProvider.InitializeSIPFieldWithDID();
                }
            }

            // options for Bridges only
            if (TrunkHelper.IsBridge(modelGateway.Type))
            {
                // The bridge test uses the type sent in the request, not the kind of the stored
                // gateway object.
                if (modelGateway.SupportReinvite is { } supportReinvite)
                {
                    gateway.SupportReinvite = supportReinvite;
                }

                if (modelGateway.SupportReplaces is { } supportReplaces)
                {
                    gateway.SupportReplaces = supportReplaces;
                }
            }
        }

        /// <summary>
        /// Turns codec names into phone-system codecs by matching the RFC name without regard to
        /// case, and keeps request order. Empty names, repeated names and unknown names each record
        /// an error at their index and are skipped, so the result can be shorter than the input. An
        /// empty input gives an empty array, which the caller still assigns.
        /// </summary>
        private SOLLAVEX.Configuration.Codec[] CodecsToPhoneSystem(ModelStack stack, string[] codecNames)
        {
            var index = 0;

            HashSet<string> addedCodecNames = new HashSet<string>();
            List<SOLLAVEX.Configuration.Codec> sourceCodecList = new List<SOLLAVEX.Configuration.Codec>(codecNames.Length);

            foreach (var codecName in codecNames)
            {
                // The index is taken before the checks, so the error positions match the request
                // array even after skipped entries.
                var modelStackIdentifier = index++;
                if (string.IsNullOrEmpty(codecName))
                {
                    stack.AddModelError(modelStackIdentifier, "WARNINGS.XAPI.REQUIRED");
                    continue;
                }

                if (addedCodecNames.Contains(codecName))
                {
                    stack.AddModelError(modelStackIdentifier, "WARNINGS.XAPI.DUPLICATE");
                    continue;
                }

                addedCodecNames.Add(codecName);

                var phoneSystemCodec = _ps.GetCodecs().FirstOrDefault(psCodec => psCodec.RFCName.Equals(codecName, StringComparison.OrdinalIgnoreCase));
                if (phoneSystemCodec == null)
                {
                    stack.AddModelError(modelStackIdentifier, "WARNINGS.XAPI.NOT_FOUND");
                    continue;
                }

                sourceCodecList.Add(phoneSystemCodec);
            }

            return sourceCodecList.ToArray();
        }

        /// <summary>
        /// Builds the variable-choice map from key/value pairs. A null key or null value is
        /// reported under that entry's Key or Value name. A repeated key keeps the first value and
        /// reports the later entry as a duplicate. Empty strings pass as valid keys and values.
        /// </summary>
        static Dictionary<string, string> ChoicesToPhoneSystem(ModelStack stack, XAPI.Models.XChoice[] modelChoices)
        {
            int index = 0;
            var choices = new Dictionary<string, string>();
            foreach (var modelChoice in modelChoices)
            {
                var st = stack.Next(index++);
                string key = modelChoice.Key;
                if (key == null)
                {
                    st.AddModelError(nameof(modelChoice.Key), "WARNINGS.XAPI.REQUIRED");
                    continue;
                }

                string value = modelChoice.Value;
                if (value == null)
                {
                    st.AddModelError(nameof(modelChoice.Value), "WARNINGS.XAPI.REQUIRED");
                    continue;
                }

                if (choices.ContainsKey(key))
                {
                    st.AddModelError(nameof(modelChoice.Key), "WARNINGS.XAPI.DUPLICATE");
                    continue;
                }

                choices[key] = value;
            }
            return choices;
        }

        /// <summary>
        /// Turns caller-ID rules into a Rules XML document with one Rule per entry, in request
        /// order. Example: entries (A→B, C→D) give a Rule with index 1, Match A and Build B, then a
        /// Rule with index 2, Match C and Build D. A null pattern gives an empty element. An empty
        /// array gives a bare Rules element, which is still written to the trunk.
        /// </summary>
        static string ConvertCids(XAPI.Models.XCIDFormatting[] cids)
        {
            XElement root = new XElement("Rules");
            int ruleIndex = 1; // note: it starts with 1, not 0
            foreach (XAPI.Models.XCIDFormatting cid in cids)
            {
                XElement rule = new XElement("Rule");
                rule.Add(new XElement("Match", cid.SourcePattern));
                rule.Add(new XElement("Build", cid.ReplacePattern));
                rule.Add(new XAttribute("index", ruleIndex++));
                root.Add(rule);
            }
            XDocument document = new XDocument(root);
            return document.ToString();
        }

        /// <summary>
        /// Entry point for writing one trunk. Errors are added to state but never end the method
        /// early, so every supplied field is still applied. The trunk can therefore carry values
        /// from a request that failed validation. Fields left null in the request keep their
        /// current values.
        /// </summary>
        public Action? ToPhoneSystem(ModelStack state, SOLLAVEX.Configuration.ExternalLine trunk, XAPI.Models.XTrunk model)
        {
            XAPI.Models.XGateway? modelGateway = model.Gateway;
            var gwModelState = state.Next("Gateway");

            // Host and port are not checked for messaging trunks or bridges. A new trunk (ID 0)
            // needs both. An existing trunk only rejects an explicit empty host, because a null
            // host means the current one is kept.
            if (!trunk.IsMessaging())
            {
                if (!TrunkHelper.IsBridge(modelGateway?.Type)) // host and port validation for bridge is deprecated
                {
                    if (trunk.ID == 0)
                    {
                        if (String.IsNullOrEmpty(modelGateway?.Host))
                        {
                            gwModelState.AddModelError(nameof(modelGateway.Host), "WARNINGS.XAPI.REQUIRED");
                        }
                        if (modelGateway?.Port == null)
                        {
                            gwModelState.AddModelError(nameof(modelGateway.Port), "WARNINGS.XAPI.REQUIRED");
                        }
                    }
                    else
                    {
                        if (modelGateway?.Host == String.Empty)
                        {
                            gwModelState.AddModelError(nameof(modelGateway.Host), "WARNINGS.XAPI.REQUIRED");
                        }
                    }
                }
            }

            // The shared converter copies the simple trunk fields first, so the blocks below can
            // override what it wrote.
            _conv.Trunk.ToPhoneSystem(trunk, model);

            string? authID = model.AuthID;
            if (authID != null && !String.IsNullOrEmpty(authID))
            {
                // AuthID must be unique across all other external lines. The current trunk is
                // excluded by ID, so a new trunk with ID 0 is compared against every saved line.
                if (_ps.GetExternalLines().Any(line => line.ID != trunk.ID && line.AuthID == model.AuthID))
                {
                    state.AddModelError(nameof(model.AuthID), "WARNINGS.XAPI.ALREADY_IN_USE");
                }
            }

            // A missing password object or value leaves the stored password alone. Any string
            // replaces it, even an empty one, and the empty-password rule at the end then checks
            // the result.
            string? password = model.AuthPassword?.Value;
            if (password is not null)
            {
                trunk.AuthPassword = password;
            }

            // Any non-null value in the request clears the stored configuration issue, whatever
            // that value holds.
            if (model.ConfigurationIssue is not null)
            {
                trunk.DropConfigurationIssue();
            }

            string? certificate = model.Certificate;
            // Only the format is checked here. A non-empty certificate that cannot be read as an
            // X.509 certificate is reported, and the parsed result is thrown away.
            if (certificate is not null &&
                certificate != string.Empty &&
                !certificate.TryReadCertificate(out Org.BouncyCastle.X509.X509Certificate _))
            {
                state.AddModelError(nameof(model.Certificate), "WARNINGS.XAPI.FILE_FORMAT_IS_INCORRECT");
            }

            if (model.UseSeparateAuthId is { } useSeparateAuthId)
            {
                trunk.SetSeparateAuthIDEnabled(useSeparateAuthId);
            }

            if (model.SeparateAuthId is { } separateAuthId)
            {
                trunk.SetSeparateAuthID(separateAuthId);
            }

            if(model.SecondaryRegistrar is { } secondaryRegistrar)
            {
                trunk.SetSecondaryRegistrar(secondaryRegistrar);
            }
            
            // There are three cases: null keeps the setting, an empty string deletes the property,
            // and any other value is set.
            string? publicIPHeader = model.PublicIPinSIP;
            if(publicIPHeader != null)
            {
                if(string.IsNullOrEmpty(publicIPHeader))
                {
                    trunk.DeleteProperty("PUBLICIP_IN_SIP_VIA_HEADER");
                }
                else
                {
                    trunk.SetPublicIPInSIP(publicIPHeader);
                }
            }

            // Group membership is written by the membership service, with errors nested under
            // Groups.
            if(model.Groups != null)
            {
                _membershipService.ToPhoneSystem(state.Next(nameof(model.Groups)), trunk, model.Groups);
            }

            if (model.DidNumbers != null)
            {
                trunk.SetDIDNumbers(model.DidNumbers);
            }
            // Written by the overload below, which replaces the whole rule list.
            if (model.RoutingRules != null)
            {
                ToPhoneSystem(state.Next(nameof(model.RoutingRules)), trunk, model.RoutingRules);
            }

            // Messaging is applied before the gateway block, using the template file name already
            // stored on the trunk's gateway.
            if (model.Messaging != null)
            {
                MessagingToPhoneSystem(trunk, model.Messaging);
            }

            // Gateway errors go to gwModelState, the same Gateway node that the host and port
            // checks above use.
            if (modelGateway != null)
            {
                GatewayToPhoneSystem(gwModelState, trunk.Gateway, modelGateway);
            }
            if (model.SimultaneousCalls is { } simultaneousCalls)
            {
                trunk.SimultaneousCalls = simultaneousCalls;
            }
            if (model.InCIDFormatting != null)
            {
                trunk.SetInboundCallerIdFormat(ConvertCids(model.InCIDFormatting));
            }
            if (model.OutCIDFormatting != null)
            {
                trunk.SetOutboundCallerIdFormat(ConvertCids(model.OutCIDFormatting));
            }
            if (model.OutboundCallerID is { } outboundCallerID)
            {
                trunk.OutboundCallerID = outboundCallerID;
            }
            if (model.DiversionHeader is { } diversionHeader)
            {
                // The value is stored inverted: DiversionHeader true sets DisableDiversionHeader
                // to false.
                trunk.SetProperty(ExternalLineDnProperty.DisableDiversionHeader, !diversionHeader);
            }
            if (model.E164ProcessIncomingNumber is { } e164ProcessIncomingNumber)
            {
                // Stored as "1" or "0". The derived E.164 properties further down are rebuilt from
                // the stored flag and country, whether or not this request sends them.
                trunk.SetProperty("E164_PROCESS_INCOMING", e164ProcessIncomingNumber ? "1" : "0");
            }
            if (model.E164CountryCode is { } e164CountryCode)
            {
                trunk.SetProperty("E164_COUNTRY", e164CountryCode);
            }

            // Both restrictions are applied on every call, not only when the request sends them.
            // Any value that is not a known member maps to Any.
            var iPRestriction = model.IPRestriction;
            trunk.SetIPRestriction(CovertTypeOfIPDestriction(iPRestriction));

            var transportRestriction = model.TransportRestriction;
            trunk.SetTransportRestriction(ConvertTransportRestriction(transportRestriction));

            // The inbound, outbound and video switches change only when the request sends them.
            if(model.EnableInboundCalls is not null)
            {
                var inboundCalls = model.EnableInboundCalls ?? false;
                trunk.SetEnableInboundCalls(inboundCalls);
            }

            if(model.EnableOutboundCalls is not null)
            {
                var outboundCalls = model.EnableOutboundCalls ?? false;
                trunk.SetEnableOutboundCalls(outboundCalls);
            }

            if(model.DisableVideo is not null)
            {
                var disableVideo = model.DisableVideo ?? false;
                trunk.SetDisableVideo(disableVideo);
            }

            // Bridge-only options, again decided by the gateway type in the request.
            if (TrunkHelper.IsBridge(model.Gateway?.Type))
            {
                if (model.ReceiveInfo is not null)
                {
                    trunk.SetReceiveInfo((bool)model.ReceiveInfo);
                }

                if (model.ReceiveExtensions != null)
                {
                    // Keeps the IDs of extensions that exist and reports a missing Id, an unknown
                    // extension or a repeat under peers at that position. Only IDs that pass every
                    // check are stored, and the stored set replaces the old one even when some
                    // entries failed. Example: [5, 9, 5] with 9 unknown stores {5}, reports
                    // NOT_FOUND at index 1 and DUPLICATE at index 2.
                    var modelState = state.Next(nameof(model.ReceiveExtensions));
                    int index = 0;
                    var peersModelState = modelState.Next("peers");
                    var ids = new HashSet<int>();
                    foreach (var peer in model.ReceiveExtensions)
                    {
                        var peerIndex = index++;
                        if (peer.Id is null)
                        {
                            peersModelState.AddModelError(peerIndex, "WARNINGS.XAPI.REQUIRED");
                            continue;
                        }

                        // Each extension is disposed right after the existence check; only its ID
                        // is kept.
                        using (var ext = _tenant.GetByID<Extension>((int)peer.Id!))
                        {
                            if (ext is null)
                            {
                                peersModelState.AddModelError(peerIndex, "WARNINGS.XAPI.NOT_FOUND");
                                continue;
                            }
                            if (!ids.Add((int)peer.Id!))
                            {
                                peersModelState.AddModelError(peerIndex, "WARNINGS.XAPI.DUPLICATE");
                                continue;
                            }
                        }
                    }

                    trunk.SetReceiveExtensions(ids);
                }

                if (model.PublishInfo is { } publishInfo)
                {
                    trunk.SetPublishInfo(publishInfo);
                }

                if (model.PublicInfoGroups != null)
                {
                    // Picks tenant groups whose Number appears in the request, leaving out system
                    // groups. A number with no matching group is dropped without an error. The
                    // matched groups are disposed after being set.
                    using (var groups = _tenant.GetAll<SOLLAVEX.Configuration.Group>().GetDisposer(g => !g.SystemDN && !g.IsSystemExtension() && model.PublicInfoGroups.Contains(g.Number)))
                    {
                        trunk.SetPublicInfoGroups(groups.ToArray(), _ps);
                    }
                }

                if (model.Number != null)
                {
                    trunk.Number = model.Number;
                }

                // SetRemoteMyPhoneUri signals failure through its return value, which becomes an
                // INVALID error on this field.
                if (model.RemoteMyPhoneUriHost is string myPhoneUri && !trunk.SetRemoteMyPhoneUri(_ps, myPhoneUri))
                {
                    state.AddModelError(nameof(model.RemoteMyPhoneUriHost), "WARNINGS.XAPI.INVALID");
                }

                if (model.RemotePBXPreffix is string pbxPreffix)
                {
                    trunk.SetRemotePBXPrefix(pbxPreffix);
                }

                if (model.TunnelEnabled != null)
                {
                    trunk.SetTunnelEnabled(model.TunnelEnabled.Value);
                }

                if (model.TunnelRemoteAddr != null)
                {
                    trunk.SetTunnelRemoteAddr(model.TunnelRemoteAddr);
                }

                if (model.TunnelRemotePort != null)
                {
                    trunk.SetTunnelRemotePort(model.TunnelRemotePort.Value);
                }
            }

            // The derived E.164 properties are always deleted first and rebuilt below from the
            // trunk's stored flag and country, as this request leaves them. Unless processing is on
            // and a country code is stored, they stay deleted.
            trunk.DeleteProperty("E164_INTERNATIONAL_PREFIX");
            trunk.DeleteProperty("E164_NATIONAL_PREFIX");
            trunk.DeleteProperty("E164_COUNTRY_CODE");
            trunk.DeleteProperty("E164_GENERAL_DESC_NATIONAL_NUMBER_PATTERN");
            trunk.DeleteProperty("E164_GENERAL_DESC_POSSIBLE_LENGTH_NATIONAL");
            trunk.DeleteProperty("E164_GENERAL_DESC_POSSIBLE_LENGTH_LOCAL");

            if (trunk.GetPropertyValue("E164_PROCESS_INCOMING") == "1" && !(string.IsNullOrEmpty(trunk.GetPropertyValue("E164_COUNTRY"))))
            {
                // get the PhoneMetadata for the region code and load the geocoder data file
                var phoneMetadata = PhoneNumberUtil.GetInstance().GetMetadataForRegion(trunk.GetPropertyValue("E164_COUNTRY"));
                PhoneNumberOfflineGeocoder.GetInstance().LoadDataFile(Locale.English, 7);

                if (phoneMetadata == null)
                {
                    state.AddModelError(nameof(model.E164CountryCode), "WARNINGS.XAPI.INVALID");
                }
                else
                {
                    // Each value comes from the libphonenumber metadata for the region, and is an
                    // empty string when the metadata lacks it. Lists of possible lengths are joined
                    // with commas, so lengths 9 and 10 become "9,10".
                    trunk.SetProperty("E164_INTERNATIONAL_PREFIX", phoneMetadata.HasInternationalPrefix ? phoneMetadata.InternationalPrefix : string.Empty);
                    trunk.SetProperty("E164_NATIONAL_PREFIX", phoneMetadata.HasNationalPrefix ? phoneMetadata.NationalPrefix : string.Empty);
                    trunk.SetProperty("E164_COUNTRY_CODE", phoneMetadata.HasCountryCode ? phoneMetadata.CountryCode.ToString() : string.Empty);
                    trunk.SetProperty("E164_GENERAL_DESC_NATIONAL_NUMBER_PATTERN", (phoneMetadata.HasGeneralDesc && phoneMetadata.GeneralDesc.HasNationalNumberPattern) ? phoneMetadata.GeneralDesc.NationalNumberPattern : string.Empty);
                    trunk.SetProperty("E164_GENERAL_DESC_POSSIBLE_LENGTH_NATIONAL", (phoneMetadata.HasGeneralDesc && phoneMetadata.GeneralDesc.PossibleLengthCount > 0) ? string.Join(',', phoneMetadata.GeneralDesc.PossibleLengthList) : string.Empty);
                    trunk.SetProperty("E164_GENERAL_DESC_POSSIBLE_LENGTH_LOCAL", (phoneMetadata.HasGeneralDesc && phoneMetadata.GeneralDesc.PossibleLengthLocalOnlyCount > 0) ? string.Join(',', phoneMetadata.GeneralDesc.PossibleLengthLocalOnlyList) : string.Empty);
                }
            }

            if (model.EmergencyGeoLocations != null)
            {
                // The emergency locations service updates this trunk's locations, with errors
                // nested under EmergencyGeoLocations.
                _emergencyGeoLocations.UpdateTrunkLocationsOnTrunkSave(trunk, model.EmergencyGeoLocations, state.Next(nameof(model.EmergencyGeoLocations)));
            }

            // Runs last so it sees the final password and the registration mode set by the gateway
            // settings above. An empty password is reported unless the gateway requires
            // registration by remote IP. The error is added to the model as a whole, not to a
            // field.
            if(string.IsNullOrEmpty(trunk.AuthPassword) && trunk.Gateway.RequireRegistrationFor != RequireRegistrationForType.RemoteIP)
            {
                state.AddModelError("Empty password is allowed only for IP based trunks");
            }
            // Always null; every change has already been made directly on trunk.
            return (null);
        }

        /// <summary>
        /// Replaces the trunk's rules with one rule per request entry, in request order. An entry
        /// whose Id matches an existing rule updates that rule object. An entry with no Id, or an
        /// unknown one, gets a new rule created from the trunk. Existing rules the request does not
        /// name are left out of the new array. The injected rule writer fills each rule, with a
        /// stack nested at its index.
        /// </summary>
        public void ToPhoneSystem(ModelStack modelStack, ExternalLine trunk, XAPI.Models.XInboundRule[] rules)
        {
            Dictionary<int, ExternalLineRule> oldRules = trunk.RoutingRules.ToDictionary(rule => rule.ID);
            trunk.RoutingRules = rules.Select((src, index) =>
            {

                if (!src.Id.DefaultIfNull(out int id) || !oldRules.TryGetValue(id, out ExternalLineRule rule))
                {
                    rule = trunk.CreateRoutingRule();
                }

                _ruleWriter.ToPhoneSystem(modelStack.Next(index++), rule, src);
                return rule;
            }).ToArray();
        }

        /// <summary>
        /// Maps the request's IP restriction one to one onto the phone-system enum. Any value that
        /// is not a known member falls back to Any.
        /// </summary>
        public static TypeOfIPDestriction CovertTypeOfIPDestriction(XAPI.Models.XTypeOfIPDestriction xType)
        {
            switch (xType)
            {
                case XAPI.Models.XTypeOfIPDestriction.Any:
                {
                    return TypeOfIPDestriction.Any;
                }
                case XAPI.Models.XTypeOfIPDestriction.IPV6:
                {
                    return TypeOfIPDestriction.IPV6;
                }
                case XAPI.Models.XTypeOfIPDestriction.IPV4:
                {
                    return TypeOfIPDestriction.IPV4;
                }
                default: return TypeOfIPDestriction.Any;
            }           
        }

        /// <summary>
        /// Maps the request's transport restriction one to one onto the phone-system enum. Any
        /// value that is not a known member falls back to Any.
        /// </summary>
        public static TypeOfTransportDestriction ConvertTransportRestriction(XAPI.Models.XTypeOfTransportRestriction xRestriction)
        {
            switch (xRestriction)
            {
                case XAPI.Models.XTypeOfTransportRestriction.Any:
                    {
                        return TypeOfTransportDestriction.Any;
                    }
                case XAPI.Models.XTypeOfTransportRestriction.UDP:
                    {
                        return TypeOfTransportDestriction.UDP;
                    }
                case XAPI.Models.XTypeOfTransportRestriction.TCP:
                    {
                        return TypeOfTransportDestriction.TCP;
                    }
                case XAPI.Models.XTypeOfTransportRestriction.TLS:
                    {
                        return TypeOfTransportDestriction.TLS;
                    }
                default: return TypeOfTransportDestriction.Any;
            }
        }
    }
}
