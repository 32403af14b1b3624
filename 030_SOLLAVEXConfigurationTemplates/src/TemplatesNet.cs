/*
 * Turns gateway template XML files into configured gateways, trunks and per-device provisioning
 * files. GatewayParameterStore takes one snapshot of the phone system's gateway parameters and
 * their values. GatewayTemplate.LoadFromXml reads the device fields and resolves parameter
 * bindings and codecs against that snapshot and the phone system. PopulateFromTemplate copies
 * every field whose status is specified onto a Gateway or ExternalLine, and CreateGateway runs
 * both steps for a new trunk. ProcessConfiguration then fills the stored config text with variable
 * choices, server addresses and trunk credentials, and returns the bytes to serve.
 */
using System;
using System.IO;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using _BRIVOLIA.SBC;
using GenericUtilsNet;

namespace SOLLAVEX.Configuration.Templates
{
    #region Gateway_templates

    /// <summary>
    /// Token exception, containing the name of the unknown SBC
    /// </summary>
    public class UnknownSbcAddressException : Exception
    {
        /// <summary>
        /// Name of the unresolved SBC address
        /// </summary>
        public readonly string SbcName;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sbc">name of the unresolved SBC address</param>
        public UnknownSbcAddressException(string sbc)
        {
            SbcName = sbc;
        }
    }

    /// <summary>
    /// Lookup tables over one snapshot of the phone system's gateway parameters, built once in the
    /// constructor and read-only afterwards. Later changes in the phone system are not seen until a
    /// new store is built.
    /// </summary>
    public class GatewayParameterStore : IGatewayParameterStore
    {
        /// <summary>
        /// Parameter wrappers keyed by parameter name, ignoring case, so a template's "parameter"
        /// attribute matches no matter how it is capitalised.
        /// </summary>
        readonly Dictionary<string, MyGatewayParameter> parametersDict;
        /// <summary>
        /// Raw parameters keyed by ID. ToDictionary throws ArgumentException if the phone system
        /// returns two entries with the same ID, or two parameters with the same name in the
        /// dictionary above.
        /// </summary>
        readonly Dictionary<Int32, GatewayParameter> nativeParametersDict;
        readonly Dictionary<Int32, GatewayParameterValue> nativeValuesDict;

        public GatewayParameterStore(IPhoneSystem ps)
        {
            IEnumerable<GatewayParameter> allparameters = ps.GetGatewayParameters();
            nativeParametersDict = allparameters.ToDictionary(x => x.ID);
            nativeValuesDict = ps.GetGatewayParameterValues().ToDictionary(x => x.ID);

            // Every parameter gets its own MyGatewayParameter wrapper here, so LoadParameters
            // reads the per-direction value dictionaries from a wrapper rather than from the raw
            // GatewayParameter.
            parametersDict = allparameters.ToDictionary(param => param.Name, param => new MyGatewayParameter(param), StringComparer.OrdinalIgnoreCase);
        }

        public bool TryGetValue(string name, out MyGatewayParameter gatewayParameter)
        {
            return parametersDict.TryGetValue(name, out gatewayParameter);
        }

        public bool TryGetNativeParameter(Int32 id, [NotNullWhen(true)] out GatewayParameter? gatewayParameter)
        {
            return nativeParametersDict.TryGetValue(id, out gatewayParameter);
        }

        public bool TryGetNativeParameterValue(Int32 id, [NotNullWhen(true)] out GatewayParameterValue? gatewayParameterValue)
        {
            return nativeValuesDict.TryGetValue(id, out gatewayParameterValue);
        }
    }

    /// <summary>
    /// Gateway template object, corresponding to the data in a gateway.xml file.
    /// </summary>
    public class GatewayTemplate : MessagingTemplate
    {
        #region Parameters

        #region internal value holders

        /// <summary>
        /// These are plain fields, not auto-properties, because LoadFromXml passes them by ref to
        /// SetFieldFromXml, which fills the value and its matching status in one call.
        /// </summary>
        private string _Host;
        private Int32 _Port;
        private Int32 _Lines;
        private bool _SupportReinvite;
        private bool _DisableVideo;
        private bool _SupportReplaces;
        private bool _Internal;
        private bool _DeliverAudio;
        private bool _UseContactField;
        private bool _DestNumberInTo;
        private bool _DestNumberInRequestLineURI;
        private bool _DestNumberInRemotePartyIDCalled;
        private Int32 _NumberOfExtensions;

        #endregion

        #region internal status holders
        /// <summary>
        /// Each status records whether the template gave the matching field. PopulateFromTemplate
        /// copies a field onto a gateway only when its status is specified, so unspecified fields
        /// keep the gateway's own value.
        /// </summary>
        private FieldStatusType _HostFieldStatus;
        private FieldStatusType _PortFieldStatus;
        private FieldStatusType _LinesFieldStatus;
        private FieldStatusType _SupportReinviteFieldStatus;
        private FieldStatusType _DisableVideoFieldStatus;
        private FieldStatusType _SupportReplacesFieldStatus;
        private FieldStatusType _InternalFieldStatus;
        private FieldStatusType _DeliverAudioFieldStatus;
        private FieldStatusType _UseContactFieldFieldStatus;
        private FieldStatusType _RequireRegistrationForFieldStatus;
        private FieldStatusType _TypeFieldStatus;
        private FieldStatusType _DestNumberInToFieldStatus;
        private FieldStatusType _DestNumberInRequestLineURIFieldStatus;
        private FieldStatusType _DestNumberInRemotePartyIDCalledFieldStatus;
        private FieldStatusType _MatchingStrategyFieldStatus;
        private FieldStatusType _NumberOfExtensionsFieldStatus;
        #endregion

        #region publics
        /// <summary>
        /// Gateway registrar host / IP address. Nullable.
        /// </summary>
        public string Host { get { return _Host; } }
        /// <summary>
        /// Status of the Host field
        /// </summary>
        public FieldStatusType HostFieldStatus { get { return _HostFieldStatus; } }
        /// <summary>
        /// SIP registrar port.
        /// </summary>
        public Int32 Port { get { return _Port; } }
        /// <summary>
        /// Status of the Port field
        /// </summary>
        public FieldStatusType PortFieldStatus { get { return _PortFieldStatus; } }
        /// <summary>
        /// Number of the gateway lines.
        /// </summary>
        public Int32 Lines { get { return _Lines; } }
        /// <summary>
        /// Status of the Lines field
        /// </summary>
        public FieldStatusType LinesFieldStatus { get { return _LinesFieldStatus; } }
        /// <summary>
        /// When enabled, reINVITE commands are allowed and sent on by the PBX to terminating SIP providers. The signaling won't be processed by the PBX.
        /// </summary>
        public bool SupportReinvite { get { return _SupportReinvite; } }
        /// <summary>
        /// Status of the Reinvite field
        /// </summary>
        public FieldStatusType SupportReinviteFieldStatus { get { return _SupportReinviteFieldStatus; } }
        /// <summary>
        /// When enabled, the video media will not be assigned to RTP port of the call
        /// </summary>
        public bool DisableVideo { get { return _DisableVideo; } }
        /// <summary>
        /// Status of the DisableVideo field
        /// </summary>
        public FieldStatusType DisableVideoFieldStatus { get { return _DisableVideoFieldStatus; } }
        /// <summary>
        /// When enabled, REPLACES INVITE headers sent by the provider are allowed to get to BRIVOLIA.
        /// </summary>
        public bool SupportReplaces { get { return _SupportReplaces; } }
        /// <summary>
        /// Status of the SupportReplaces field
        /// </summary>
        public FieldStatusType SupportReplacesFieldStatus { get { return _SupportReplacesFieldStatus; } }
        /// <summary>
        /// When enabled, provider calls from the specific number range will be processed as incoming calls with direct access to internal number.
        /// </summary>
        public bool Internal { get { return _Internal; } }
        /// <summary>
        /// Status of the Internal field
        /// </summary>
        public FieldStatusType InternalFieldStatus { get { return _InternalFieldStatus; } }
        /// <summary>
        /// When enabled, the BRIVOLIA VoIP Proxy on the PBX server will not route media through itself, but will be aware of the RTP coming directly from the provider.
        /// </summary>
        public bool DeliverAudio { get { return _DeliverAudio; } }
        /// <summary>
        /// Status of the DeliverAudio field
        /// </summary>
        public FieldStatusType DeliverAudioFieldStatus { get { return _DeliverAudioFieldStatus; } }
        public string OutboundCallerID { get; }
        public FieldStatusType OutboundCallerIDFieldStatus { get; }
        /// <summary>
        /// When enabled, SIP messages are sent by the BRIVOLIA VoIP Proxy service on the PBX host to the SIP provider in a way that SIP messages will also have the IP address of the PBX included in it.
        /// </summary>
        public bool UseContactField { get { return _UseContactField; } }
        /// <summary>
        /// Status of the UseContactField field
        /// </summary>
        public FieldStatusType UseContactFieldFieldStatus { get { return _UseContactFieldFieldStatus; } }
        /// <summary>
        /// Determines if the BRIVOLIA VoIP Proxy should send REGISTER messages
        /// </summary>
        public RequireRegistrationForType RequireRegistrationFor { get; private set; }
        /// <summary>
        /// Status of the RequireRegistrationFor field
        /// </summary>
        public FieldStatusType RequireRegistrationForFieldStatus { get { return _RequireRegistrationForFieldStatus; } }
        /// <summary>
        /// Type of gateway: Analog, PRI T1...
        /// </summary>
        public GatewayType Type { get; private set; }
        /// <summary>
        /// Status of the Type field
        /// </summary>
        public FieldStatusType TypeFieldStatus { get { return _TypeFieldStatus; } }
        /// <summary>
        /// When set to yes, this header instructs the BRIVOLIA VoIP Proxy service on the PBX server to transmit the destination number in the TO header of the SIP message
        /// </summary>
        public bool DestNumberInTo { get { return _DestNumberInTo; } }
        /// <summary>
        /// Status of the DestNumberInTo field
        /// </summary>
        public FieldStatusType DestNumberInToFieldStatus { get { return _DestNumberInToFieldStatus; } }
        /// <summary>
        /// When set to yes, this OPTION instructs the BRIVOLIA VoIP Proxy service on the PBX server to transmit the destination number in the request-URI of the SIP message.
        /// </summary>
        public bool DestNumberInRequestLineURI { get { return _DestNumberInRequestLineURI; } }
        /// <summary>
        /// Status of the DestNumberInRequestLineURI field
        /// </summary>
        public FieldStatusType DestNumberInRequestLineURIFieldStatus { get { return _DestNumberInRequestLineURIFieldStatus; } }
        /// <summary>
        /// When set to yes, this OPTION instructs the BRIVOLIA VoIP Proxy service on the PBX server to transmit the destination number in Remote-Party-ID-Called field of the SIP message.
        /// </summary>
        public bool DestNumberInRemotePartyIDCalled { get { return _DestNumberInRemotePartyIDCalled; } }
        /// <summary>
        /// Status of the DestNumberInRemotePartyIDCalled field
        /// </summary>
        public FieldStatusType DestNumberInRemotePartyIDCalledFieldStatus { get { return _DestNumberInRemotePartyIDCalledFieldStatus; } }
        /// <summary>
        /// Specifies what kind of matching strategy the BRIVOLIA VoIP Proxy will use when matching calls to providers. 'By IP address' is newer strategy the system uses if no other option is specified 'By account' is the matching strategy used by the older BRIVOLIA systems
        /// </summary>
        public MatchingStrategyType MatchingStrategy { get; private set; }
        /// <summary>
        /// Status of the MatchingStrategy field
        /// </summary>
        public FieldStatusType MatchingStrategyFieldStatus { get { return _MatchingStrategyFieldStatus; } }
        /// <summary>
        /// -1, set by the constructor, means the template gave no NumberOfExtensions. Any other
        /// value makes ProcessConfiguration also substitute every %%...%% key found in the
        /// gateway's variable choices.
        /// </summary>
        public Int32 NumberOfExtensions { get { return _NumberOfExtensions; } }
        public FieldStatusType NumberOfExtensionsFieldStatus { get { return _NumberOfExtensionsFieldStatus; } }
        /// <summary>
        /// A one-element array whose slot 0 holds the raw device configuration text with its
        /// %%...%% placeholders, or stays null when the template has no deviceconfig element.
        /// </summary>
        public String[] DeviceConfigDataStream { get; }
        /// <summary>
        /// Template filename
        /// </summary>
        public String FileName { get; private set; }
        /// <summary>
        /// Bindings of gateway parameters to chosen values for source identification, inbound and
        /// outbound signalling. They are empty unless LoadFromXml ran with a phone system present.
        /// </summary>
        public GatewayTemplateParameterBinding[] SourceIdentification { get; private set; }
        public GatewayTemplateParameterBinding[] InboundParams { get; private set; }
        public GatewayTemplateParameterBinding[] OutboundParams { get; private set; }
        public GatewayTemplateVariable[] Variables { get; private set; }
        /// <summary>
        /// List of supported codecs and priorities
        /// </summary>
        public Codec[] Codecs { get; private set; }
        /// <summary>
        /// If SRTP mode is enabled or not
        /// </summary>
        public SRTPModeType SRTPMode { get; private set; }

        #endregion 
        #endregion

        /// <summary>
        /// Parameter snapshot that LoadParameters uses to resolve each "parameter" attribute to a
        /// known gateway parameter.
        /// </summary>
        IGatewayParameterStore dk;

        /// <summary>
        /// Creation constructor
        /// </summary>
        public GatewayTemplate(IPhoneSystem phonesystem, IGatewayParameterStore parameters, string filename, string folder, XDocument doc)
            : base(phonesystem, filename, folder, doc)
        {
            dk = parameters;

            // Defaults that apply when the XML omits a field: port 5060, one line, audio delivery
            // and both destination-number flags on, analog type, matching by IP address.
            _Host = string.Empty;
            _Port = 5060;
            _Lines = 1;
            _DeliverAudio = true;
            _DestNumberInTo = true;
            _DestNumberInRequestLineURI = true;
            // Sentinel that turns off the extra %%...%% substitution in ProcessConfiguration.
            _NumberOfExtensions = -1;
            OutboundCallerID = string.Empty;
            RequireRegistrationFor = RequireRegistrationForType.None;
            Type = GatewayType.Analog;

            MatchingStrategy = MatchingStrategyType.ByIPAddress;
            // Exactly one slot is allocated, so ProcessConfiguration and HasConfiguraion can
            // always read index 0 safely; it is null until a deviceconfig element fills it.
            DeviceConfigDataStream = new string[1];

            FileName = string.Empty;
            SourceIdentification = Array.Empty<GatewayTemplateParameterBinding>();
            InboundParams = Array.Empty<GatewayTemplateParameterBinding>();
            OutboundParams = Array.Empty<GatewayTemplateParameterBinding>();
            Variables = Array.Empty<GatewayTemplateVariable>();
            Codecs = Array.Empty<Codec>();
            LoadFromXml(doc);
        }

        /// <summary>
        /// Template data loader from XDocument object
        /// </summary>
        protected override void LoadFromXml(XDocument doc)
        {
            // The base loader runs first, so the common template fields exist before the
            // gateway-specific fields are read.
            base.LoadFromXml(doc);
            XElement elem;

            SetFieldFromXml(doc.Root.SelectSingleNode("data/device", "field", "name", "RegistrarHost"), ref _Host, ref _HostFieldStatus);
            SetFieldFromXml(doc.Root.SelectSingleNode("data/device", "field", "name", "RegistrarPort"), ref _Port, ref _PortFieldStatus);
            SetFieldFromXml(doc.Root.SelectSingleNode("data/device", "field", "name", "NumberOfLines"), ref _Lines, ref _LinesFieldStatus);

            // The numeric SRTPMode field wins over the older boolean SecureRTP field. Values other
            // than "0", "1" and "2" leave SRTPMode at whatever it already held.
            elem = doc.Root.SelectSingleNode("data/device", "field", "name", "SRTPMode");

            if (elem != null)
            {
                if (elem.Value == "0")
                    SRTPMode = SRTPModeType.Disabled;
                else if (elem.Value == "1")
                    SRTPMode = SRTPModeType.Required;
                else if (elem.Value == "2")
                    SRTPMode = SRTPModeType.Enabled;
            }
            else
            {
                // Fallback for templates without SRTPMode: SecureRTP true maps to Required, and
                // false or missing maps to Disabled. Its status is discarded because SRTPMode is
                // always copied to the gateway.
                bool SecureRTP = false;
                FieldStatusType SecureRTPStatus = FieldStatusType.Unspecified;
                SetFieldFromXml(doc.Root.SelectSingleNode("data/device", "field", "name", "SecureRTP"), ref SecureRTP, ref SecureRTPStatus);
                SRTPMode = SecureRTP ? SRTPModeType.Required : SRTPModeType.Disabled;
            }

            // The line type may be a name, matched without case, or a number. For example, "e1"
            // gives GatewayType.E1 and "3" gives (GatewayType)3. A value that fails to parse
            // leaves ival at 0 and is cast as (GatewayType)0.
            elem = doc.Root.SelectSingleNode("data/device", "field", "name", "TypeOfLines");
            if (elem != null)
            {
                if (string.Equals(elem.Value, "Analog", StringComparison.OrdinalIgnoreCase))
                    Type = GatewayType.Analog;
                else if (string.Equals(elem.Value, "BRI", StringComparison.OrdinalIgnoreCase))
                    Type = GatewayType.BRI;
                else if (string.Equals(elem.Value, "T1", StringComparison.OrdinalIgnoreCase))
                    Type = GatewayType.T1;
                else if (string.Equals(elem.Value, "E1", StringComparison.OrdinalIgnoreCase))
                    Type = GatewayType.E1;
                else
                {
                    int ival;
                    int.TryParse(elem.Value, out ival);
                    Type = (GatewayType)ival;
                }
                SetFieldStatusFromXml(elem, ref _TypeFieldStatus);
            }

            // Maps the codes 1 to 4 onto RequireRegistrationFor. Convert.ToInt32 throws
            // FormatException on non-numeric text. Any other number keeps the None default, but
            // the field status is still taken from the element.
            elem = doc.Root.SelectSingleNode("data/device", "field", "name", "RequireAuthFor");
            if (elem != null)
            {
                switch (Convert.ToInt32(elem.Value))
                {
                    case 1:
                        this.RequireRegistrationFor = RequireRegistrationForType.Both;
                        break;
                    case 2:
                        this.RequireRegistrationFor = RequireRegistrationForType.Provider;
                        break;
                    case 3:
                        this.RequireRegistrationFor = RequireRegistrationForType.PBX;
                        break;
                    case 4:
                        this.RequireRegistrationFor = RequireRegistrationForType.None;
                        break;
                }
                SetFieldStatusFromXml(elem, ref _RequireRegistrationForFieldStatus);
            }

            SetFieldFromXml(doc.Root.SelectSingleNode("data/device", "field", "name", "UseContactField"), ref _UseContactField, ref _UseContactFieldFieldStatus);
            SetFieldFromXml(doc.Root.SelectSingleNode("data/device", "field", "name", "IsSupportReinvite"), ref _SupportReinvite, ref _SupportReinviteFieldStatus);
            SetFieldFromXml(doc.Root.SelectSingleNode("data/device", "field", "name", "DisableVideo"), ref _DisableVideo, ref _DisableVideoFieldStatus);
            SetFieldFromXml(doc.Root.SelectSingleNode("data/device", "field", "name", "IsSupportReplaces"), ref _SupportReplaces, ref _SupportReplacesFieldStatus);
            SetFieldFromXml(doc.Root.SelectSingleNode("data/device", "field", "name", "DestNumberIn_TO"), ref _DestNumberInTo, ref _DestNumberInToFieldStatus);
            SetFieldFromXml(doc.Root.SelectSingleNode("data/device", "field", "name", "DestNumberIn_REQLINEURI"), ref _DestNumberInRequestLineURI, ref _DestNumberInRequestLineURIFieldStatus);
            SetFieldFromXml(doc.Root.SelectSingleNode("data/device", "field", "name", "DestNumberIn_RPID_CALLED"), ref _DestNumberInRemotePartyIDCalled, ref _DestNumberInRemotePartyIDCalledFieldStatus);
            SetFieldFromXml(doc.Root.SelectSingleNode("data/device", "field", "name", "IsInternal"), ref _Internal, ref _InternalFieldStatus);
            SetFieldFromXml(doc.Root.SelectSingleNode("data/device", "field", "name", "IsBindToMS"), ref _DeliverAudio, ref _DeliverAudioFieldStatus);
            SetFieldFromXml(doc.Root.SelectSingleNode("data/device", "field", "name", "NumberOfExtensions"), ref _NumberOfExtensions, ref _NumberOfExtensionsFieldStatus);
            // The status is read before the switch, so an unknown number (anything but 0 or 1) can
            // reset it to Unspecified. PopulateFromTemplate then leaves the gateway's matching
            // strategy untouched instead of writing the ByIPAddress default.
            elem = doc.Root.SelectSingleNode("data/device", "field", "name", "MatchStrategy");
            if (elem != null)
            {
                int val = Convert.ToInt32(elem.Value);
                SetFieldStatusFromXml(elem, ref _MatchingStrategyFieldStatus);

                switch (val)
                {
                    case 0:
                        MatchingStrategy = MatchingStrategyType.ByNumber;
                        break;
                    case 1:
                        MatchingStrategy = MatchingStrategyType.ByIPAddress;
                        break;
                    default:
                        _MatchingStrategyFieldStatus = FieldStatusType.Unspecified;
                        break;
                }
            }

            // The element text becomes the provisioning template, and its "filename" attribute
            // becomes the output file name pattern that GetConfigFileName resolves.
            elem = doc.Root.SelectSingleNode("data/device/deviceconfig");
            if (elem != null)
            {
                DeviceConfigDataStream[0] = elem.Value;
                this.FileName = elem.GetAttribute("filename");
            }

            // Parameter bindings need the phone system's parameter data, so without a phone system
            // the three binding arrays stay empty.
            if (this._phonesystem != null)
            {
                SourceIdentification = LoadParameters(doc, "Source");

                InboundParams = LoadParameters(doc, "ParameterIn");

                OutboundParams = LoadParameters(doc, "ParameterOut");
            }

            // Variables and codecs are loaded last. LoadCodecs checks on its own for a missing
            // phone system and then leaves Codecs empty.
            LoadDeviceVariables(doc);

            LoadCodecs(doc);
        }

        /// <summary>
        /// Builds bindings for one direction. Each selected field element names a gateway parameter
        /// in its "parameter" attribute and a value in its text. The value is looked up in that
        /// parameter's value set for the direction: "Source" uses source-ID values, "ParameterIn"
        /// inbound values, and any other ParamType outbound values. Elements whose parameter is
        /// unknown or whose value is not in that set are dropped without error, so the result can
        /// be shorter than the XML list.
        /// </summary>
        private GatewayTemplateParameterBinding[] LoadParameters(XDocument doc, string ParamType)
        {
            List<GatewayTemplateParameterBinding> parameters = new List<GatewayTemplateParameterBinding>();
            IEnumerable<XElement>? elems = doc.Root.SelectNodes("data/device", "field", "name", ParamType);

            if (elems != null)
            {
                Dictionary<string, GatewayParameterValue> dict = null;
                foreach (var xel in elems)
                {
                    string? pname = xel.Attribute("parameter")?.Value;

                    // A field without a "parameter" attribute cannot be bound, so it is skipped.
                    if (string.IsNullOrEmpty(pname))
                        continue;

                    var custom = xel.Attribute("custom")?.Value;
                    var status = xel.Attribute("status")?.Value;

                    
                    if (dk.TryGetValue(pname, out var param))
                    {
                        switch (ParamType)
                        {
                            case "Source":
                                dict = param.PossibleValuesAsSourceID;
                                break;
                            case "ParameterIn":
                                dict = param.PossibleValuesAsInbound;
                                break;
                            default:
                                dict = param.PossibleValuesAsOutbound;
                                break;
                        }

                        // The match on xel.Value uses the dictionary's own key comparer.
                        // IsReadOnly is true only when the status attribute equals "readonly",
                        // ignoring case.
                        if (dict.TryGetValue(xel.Value, out GatewayParameterValue? gval))
                            parameters.Add(new GatewayTemplateParameterBinding(_phonesystem, param.Param, gval, custom, string.Equals(status, "readonly", StringComparison.OrdinalIgnoreCase)));
                    }
                }

            }

            return parameters.ToArray();
        }

        private void LoadDeviceVariables(XDocument doc)
        {
            // Every variable found under data/device becomes a GatewayTemplateVariable.
            // ProcessConfiguration later requires each of them to have a value in the gateway's
            // VariableChoices.
            Variables = LoadVariables(doc, "data/device", (string name, XElement element) =>
            {
                return new GatewayTemplateVariable(name, element);
            });
        }

        /// <summary>
        /// Codecs keep the order of the codec elements in the template. Each rfcname adds every
        /// phone system codec whose RFCName matches it, ignoring case. An unknown name adds
        /// nothing, and a name listed twice adds its codecs twice.
        /// </summary>
        private void LoadCodecs(XDocument doc)
        {
            // Reset first, so a reload without a phone system or without codec elements never
            // keeps codecs from an earlier load.
            Codecs = Array.Empty<Codec>();

            if (this._phonesystem == null)
                return;

            IEnumerable<XElement>? enabledcodecselems = doc.Root.SelectNodes("data/device/codecs", "codec", "rfcname");

            if (enabledcodecselems != null)
            {
                Codec[] all_codecs = _phonesystem.GetCodecs();
                var codecs = new List<Codec>();
                
                foreach (string rfcname in enabledcodecselems.Select(x => x.GetAttribute("rfcname")))
                    codecs.AddRange(all_codecs.Where(x => x.RFCName.Equals(rfcname, StringComparison.OrdinalIgnoreCase)));

                Codecs = codecs.ToArray();
            }
        }

        /// <summary>
        /// Checks whether the template contains device configuration parameters, or gateway is specified and the amount of lines fits
        /// </summary>
        public bool HasConfiguraion(Gateway? gateway)
        {
            if (string.IsNullOrEmpty(DeviceConfigDataStream[0]))
                return false;

            if (gateway == null)
                return true;

            if (gateway.GetExternalLines().Length == Lines)
                return true;

            return false;
        }

        /// <summary>
        /// Processes the configuration file of the gateway using the values from gateway and template parameters
        /// </summary>
        public byte[] ProcessConfiguration(ExternalLine trunk)
        {
            // Substitution runs in a fixed order: template variables, extension keys, gateway IP,
            // provisioning URL and server IP, provisioning subfolder, SIP port, trunk credentials,
            // then custom parameters. The result is the config text as UTF-8 bytes, unless a
            // matching parser produces its own output.
            Gateway gateway = trunk.Gateway;
            string configdata = this.DeviceConfigDataStream[0];
            var vars = gateway.VariableChoices;

            foreach (GatewayTemplateVariable var in this.Variables)
            {
                // Every template variable must have a value in the gateway's VariableChoices; one
                // missing value aborts the whole file with TemplateException.
                if (!vars.TryGetValue(var.Name, out string value))
                    throw new TemplateException(string.Format("Variable {0} is not set", var.Name));

                // A variable without choices is free text: its placeholder is replaced by the
                // stored value as it is. A variable with choices treats the stored value as the
                // name of a choice, matched with case, and an unknown name throws.
                if (var.Choices.Length == 0)
                {
                    configdata = configdata.Replace(var.Name, value);
                }
                else
                {
                    var choice = var.Choices.FirstOrDefault(x => x.Name.Equals(value));
                    if (choice == null)
                        throw new TemplateException(string.Format("Value {0} for variable {1} is invalid", value, var.Name));

                    // The first value of a choice fills the plain placeholder. Value n fills the
                    // name with "[n+1]" inserted before its last two characters; for example, the
                    // third value (n = 2) of %%KEY1%% goes into %%KEY1[3]%%. The plain name is not
                    // a substring of the indexed ones, so the replacements never overlap.
                    for (int n = 0; n < choice.Values.Length; n++)
                    {
                        if (n > 0)
                        {
                            // e.g. %%KEY1%% -> %%KEY1[2]%%
                            var name = var.Name.Insert(var.Name.Length - 2, "[" + (n + 1) + "]");
                            configdata = configdata.Replace(name, choice.Values[n]);
                        }
                        else
                        {
                            configdata = configdata.Replace(var.Name, choice.Values[n]);
                        }
                    }
                }
            }

            if (NumberOfExtensions != -1)
            {
                // With an extension count set, every VariableChoices key longer than two
                // characters that starts and ends with %% is also replaced by its value. This
                // covers per-extension keys that are not declared as template variables.
                foreach (var c in vars)
                {
                    if (c.Key.Length > 2 && c.Key.StartsWith("%%", StringComparison.Ordinal)
                        && c.Key.EndsWith("%%", StringComparison.Ordinal))
                    {
                        configdata = configdata.Replace(c.Key, c.Value);
                    }
                }
            }

            configdata = configdata.Replace("%%gateway_ip%%", gateway.Host);
            // The full URL pattern is replaced first and the scheme-less one second. Replacing
            // %%pbx_ip%% first would break both longer patterns so they no longer match. When no
            // LAN provisioning URL exists, the %%pbx_ip%% placeholders are left as they are.
            var provurl = TemplatesFactory.GetProvLink(this._phonesystem, ProvType.LocalLan, false, null);
            if (!string.IsNullOrEmpty(provurl))
            {
                var uri = new Uri(provurl);
                string provsubdir = TemplatesFactory.GetProvSubDir(this._phonesystem);
                string combined = TemplatesFactory.UriCombine(provurl, provsubdir);

                configdata = configdata.Replace("http://%%pbx_ip%%:%%pbx_http_port%%/provisioning/%%PROVSUBDIR%%", combined);
                configdata = configdata.Replace("%%pbx_ip%%:%%pbx_http_port%%/provisioning/%%PROVSUBDIR%%", combined.Substring(7));
                // Any remaining %%pbx_ip%% gets only the host part of the provisioning URL,
                // without port or path.
                configdata = configdata.Replace("%%pbx_ip%%", uri.Host);
            }

            // This runs whether or not a provisioning URL was found, so a standalone
            // %%PROVSUBDIR%% is always filled.
            configdata = configdata.Replace("%%PROVSUBDIR%%", TemplatesFactory.GetProvSubDir(this._phonesystem));
            // A missing SIPPORT parameter becomes an empty string, so the placeholder is removed
            // rather than replaced with null.
            string sipport = this._phonesystem.GetParameterValue("SIPPORT") ?? "";
            configdata = configdata.Replace("%%pbx_sip_port%%", sipport);

            // The range has exactly one element, so only the placeholders with index 0 get the
            // trunk's number, auth ID and password. Placeholders for higher line indexes stay in
            // the text.
            foreach (var line in Enumerable.Range(0, 1))
            {
                configdata = configdata.Replace("%%line_int_num_" + line + "%%", trunk.Number);
                configdata = configdata.Replace("%%line_auth_id_" + line + "%%", trunk.AuthID);
                configdata = configdata.Replace("%%line_auth_pw_" + line + "%%", trunk.AuthPassword);
            }

            // Custom parameter substitution runs only when the text still contains something
            // matching ProvisioningWriter's variable pattern after all the fixed replacements.
            if (ProvisioningWriter.variable.Match(configdata).Success)
            {
                bool isCustomParametersPresent = false;
                configdata = ProvisioningWriter.ReplaceCustomParameters(this._phonesystem, configdata, ref isCustomParametersPresent);
            }

            byte[]? parsedResult = null;

            if (Parsers != null)
            {
                // Parsers come from the base template. The named parser runs only when the gateway
                // has a %%mac_address%% choice, and if several parsers match, the last one's
                // output is kept.
                foreach (var parser in Parsers)
                {
                    if (parser.Equals("GrandstreamGW", StringComparison.OrdinalIgnoreCase)
                        && vars.TryGetValue("%%mac_address%%", out string? mac))
                        parsedResult = ProvisioningWriter.GrandStreamParser(configdata, mac);
                }
            }

            // A null parser result, or no matching parser, falls back to the plain substituted
            // text as UTF-8 bytes.
            if (parsedResult != null)
                return parsedResult;

            return System.Text.Encoding.UTF8.GetBytes(configdata);
        }

        /// <summary>
        /// Gets the device configuration filename for this gateway. The query string that is needed during enumeration is removed.
        /// </summary>
        public string GetConfigFileName(Gateway gateway)
        {
            // Without a filename pattern, "cfg" is appended directly to the gateway's template
            // file name without its extension.
            if (string.IsNullOrEmpty(FileName))
                return Path.GetFileNameWithoutExtension(gateway.TemplateFilename) + "cfg";

            string? res = FileName;

            // Only the first %%...%% token in the pattern is substituted. For
            // "dev_%%mac_address%%.cfg": i is 4, the search restarts at 6, j is 17, and varname is
            // Substring(4, 15), "%%mac_address%%", with both delimiters included. If the gateway
            // has no value for that key, the name is returned with the token still in it.
            if (res.Contains("%%"))
            {
                int i = res.IndexOf("%%", 0, res.Length, StringComparison.Ordinal);
                if (i != -1)
                {
                    i += 2;
                    int j = res.IndexOf("%%", i, res.Length - i, StringComparison.Ordinal);

                    if (j != -1)
                    {
                        i -= 2;
                        string varname = "";

                        if (res.Length >= j + 2)
                            varname = res.Substring(i, j - i + 2);
                        else if (res.Length > i)
                            varname = res.Substring(i);

                        var vars = gateway.VariableChoices;
                        if (vars.TryGetValue(varname, out string value))
                            res = res.Replace(varname, value);
                    }
                }
            }

            return res;
        }

        /// <summary>
        ///  Creates gateway together with the new external line
        /// </summary>
        public ExternalLine CreateGateway(string number)
        {
            // The order matters here. The gateway is created and filled from the template first,
            // the tenant then creates the external line on that gateway, and the line gets the
            // template's line-level settings last.
            Gateway provider = this._phonesystem.CreateGateway();
            PopulateFromTemplate(provider);
            ExternalLine trunk = this._phonesystem.GetTenant().CreateExternalLine(provider, number);
            this.PopulateFromTemplate(trunk);
            return trunk;
        }

        /// <summary>
        /// Populates external line object properties according to template values
        /// </summary>
        public override void PopulateFromTemplate(ExternalLine el)
        {
            // The base template applies the common line settings first. Only the video setting is
            // gateway-specific, and it is stored as an encoded property.
            base.PopulateFromTemplate(el);

            if (Template.IsSpecified(DisableVideoFieldStatus))
                el.SetProperty(ParameterDefinitions.DisableVideoCalls.Name, ParameterDefinitions.DisableVideoCalls.Encode(this.DisableVideo));
        }

        /// <summary>
        /// Populates new gateway object properties according to template values
        /// </summary>
        public void PopulateFromTemplate(Gateway provider)
        {
            // Name and template file name are always copied, which links the gateway back to this
            // template for GetConfigFileName and later reloads.
            provider.Name = Name;
            provider.TemplateFilename = TemplateFilename;

            if (Template.IsSpecified(HostFieldStatus))
                provider.Host = this.Host;

            if (Template.IsSpecified(PortFieldStatus))
                provider.Port = Port;

            if (Template.IsSpecified(SupportReinviteFieldStatus))
                provider.SupportReinvite = SupportReinvite;

            if (Template.IsSpecified(SupportReplacesFieldStatus))
                provider.SupportReplaces = SupportReplaces;

            if (Template.IsSpecified(DeliverAudioFieldStatus))
                provider.DeliverAudio = DeliverAudio;

            if (Template.IsSpecified(DestNumberInRemotePartyIDCalledFieldStatus))
                provider.DestNumberInRemotePartyIDCalled = DestNumberInRemotePartyIDCalled;

            if (Template.IsSpecified(DestNumberInRequestLineURIFieldStatus))
                provider.DestNumberInRequestLineURI = DestNumberInRequestLineURI;

            if (Template.IsSpecified(DestNumberInToFieldStatus))
                provider.DestNumberInTo = DestNumberInTo;

            if (Template.IsSpecified(RequireRegistrationForFieldStatus))
                provider.RequireRegistrationFor = RequireRegistrationFor;

            if (Template.IsSpecified(InternalFieldStatus))
                provider.Internal = Internal;

            if (Template.IsSpecified(LinesFieldStatus))
                provider.Lines = Lines;

            if (Template.IsSpecified(MatchingStrategyFieldStatus))
                provider.MatchingStrategy = MatchingStrategy;

            if (Template.IsSpecified(OutboundCallerIDFieldStatus))
                provider.OutboundCallerID = OutboundCallerID;

            if (Template.IsSpecified(UseContactFieldFieldStatus))
                provider.UseIPInContact = UseContactField;

            if (Template.IsSpecified(TypeFieldStatus))
                provider.Type = Type;

            // SRTP mode, inbound and outbound bindings and codecs are copied whether or not the
            // template gave them. A template without them resets the gateway's SRTP mode to the
            // loaded default and its bindings and codecs to empty arrays.
            provider.SRTPMode = SRTPMode;

            List<GatewayParameterBinding>? bindings = new List<GatewayParameterBinding>();

            foreach (GatewayTemplateParameterBinding ptb in InboundParams)
            {
                // Each template binding is turned into a binding owned by this gateway through its
                // own factory method; the template objects themselves are not stored on the
                // gateway.
                GatewayParameterBinding binding = provider.CreateGatewayParameterBinding(ptb.Param, ptb.Value, ptb.Custom);
                bindings.Add(binding);
            }

            provider.InboundParams = bindings.ToArray();

            bindings = new List<GatewayParameterBinding>();
            foreach (GatewayTemplateParameterBinding ptb in OutboundParams)
            {
                GatewayParameterBinding binding = provider.CreateGatewayParameterBinding(ptb.Param, ptb.Value, ptb.Custom);
                bindings.Add(binding);
            }

            provider.OutboundParams = bindings.ToArray();

            provider.Codecs = Codecs;

            // Source identification is replaced only when the template has some, so a template
            // without source bindings keeps the gateway's existing ones.
            if (SourceIdentification.Length > 0)
            {
                bindings = new List<GatewayParameterBinding>();

                foreach (GatewayTemplateParameterBinding ptb in SourceIdentification)
                {
                    GatewayParameterBinding binding = provider.CreateGatewayParameterBinding(ptb.Param, ptb.Value, ptb.Custom);
                    bindings.Add(binding);
                }

                provider.SourceIdentification = bindings.ToArray();
            }
        }
    }

    /// <summary>
    /// Gateway template parameter object
    /// </summary>
    public class GatewayTemplateParameterBinding
    {
        public static readonly UInt16 MaxFieldLengthCustom;

        /// <summary>
        /// Creates gateway template parameter binding based on gateway parameter and its value
        /// </summary>
        internal GatewayTemplateParameterBinding(IPhoneSystem phonesystem, GatewayParameter param, GatewayParameterValue value, string? custom, bool readonly_)
        {
            Param = param;
            Value = value;
            Custom = custom;
            IsReadOnly = readonly_;
        }

        /// <summary>
        /// Optional custom value
        /// </summary>
        public string? Custom { get; }

        /// <summary>
        /// Set when the template marked the field's status as "readonly", ignoring case. The flag
        /// is only carried here; this class does not enforce it.
        /// </summary>
        public bool IsReadOnly { get; }

        /// <summary>
        /// Gateway parameter
        /// </summary>
        public GatewayParameter Param { get; }

        /// <summary>
        /// Gateway parameter value
        /// </summary>
        public GatewayParameterValue Value { get; }
    }

    #endregion
}
