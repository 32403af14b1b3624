/*
 * Holds the provider-specific settings read from one provider template and applies them to new
 * provider objects and their external lines. Each setting has a value field with a default and a
 * FieldStatusType field. LoadFromXml fills both after the base class loads the common data, using
 * named field nodes under data/device. CreateVoipProvider creates a provider and fills it, then
 * creates a tenant external line bound to it and fills that line, so both PopulateFromTemplate
 * overloads run in that order. A value is copied only when its status allows it; otherwise the
 * target keeps its current value, except where a method resets it explicitly.
 */
using GenericUtilsNet;
using System.Xml.Linq;

namespace SOLLAVEX.Configuration.Templates
{
    using ExtensionUtils;

    public class VoipProviderTemplate : GatewayTemplate
    {
        string _ProxyHost = string.Empty;
        string _SecondaryProxy = string.Empty;
        string _IPRestriction = string.Empty;
        string _TransportRestriction = string.Empty;
        string _StunServerHost = string.Empty;
        string _ThirdAuth = string.Empty;
        /// <summary>
        /// These defaults are kept unless LoadFromXml overwrites them: 5060 for both ports and 600
        /// for the time between registrations.
        /// </summary>
        ushort _StunServerPort = 5060;
        ushort _ProxyPort = 5060;
        int _TimeBetweenReg = 600;
        int _IpInContactReg = 0;
        string _IpInContactRegValue = string.Empty;
        /// <summary>
        /// Stored as raw text; DisableDiversionHeader turns it into a bool.
        /// </summary>
        string _DisableDiversionHeader = string.Empty;


        /// <summary>
        /// These start as Unspecified, the zero value of the enum, until LoadFromXml sets them.
        /// PopulateFromTemplate checks these statuses, not the values, to decide what to copy.
        /// </summary>
        FieldStatusType _IPRestrictionFieldStatus;
        FieldStatusType _TransportRestrictionFieldStatus;
        FieldStatusType _ProxyHostFieldStatus;
        FieldStatusType _SecondaryProxyFieldStatus;
        FieldStatusType _StunServerHostFieldStatus;
        FieldStatusType _StunServerPortFieldStatus;
        FieldStatusType _ProxyPortFieldStatus;
        FieldStatusType _TimeBetweenRegFieldStatus;
        FieldStatusType _IpInContactRegFieldStatus;
        FieldStatusType _IpInContactRegValueFieldStatus;
        FieldStatusType _ThirdAuthFieldStatus;
        FieldStatusType _DisableDiversionHeaderStatus;

        public string PublicIPVia { get; private set; } = string.Empty;

        public VoipProviderTemplate(IPhoneSystem phonesystem, IGatewayParameterStore parameters, string Filename, string folder, XDocument doc) :
            base(phonesystem, parameters, Filename, folder, doc)
        {
        }

        protected override void LoadFromXml(XDocument doc)
        {
            base.LoadFromXml(doc);

            // Each call passes the value and its status by ref, so one lookup of a field node such
            // as "ProxyPort" fills both. The XML names differ from the member names for
            // SecondaryRegistrar, TimeBetweenRegistration and 3wayauthenticationid.
            Template.SetFieldFromXml(doc.Root .SelectSingleNode("data/device", "field", "name", "ProxyHost"), ref _ProxyHost, ref _ProxyHostFieldStatus);
            Template.SetFieldFromXml(doc.Root .SelectSingleNode("data/device", "field", "name", "ProxyPort"), ref  _ProxyPort, ref _ProxyPortFieldStatus);
            Template.SetFieldFromXml(doc.Root .SelectSingleNode("data/device", "field", "name", "SecondaryRegistrar"), ref _SecondaryProxy, ref _SecondaryProxyFieldStatus);
            Template.SetFieldFromXml(doc.Root .SelectSingleNode("data/device", "field", "name", "IPRestriction"), ref _IPRestriction, ref _IPRestrictionFieldStatus);
            Template.SetFieldFromXml(doc.Root .SelectSingleNode("data/device", "field", "name", "TransportRestriction"), ref _TransportRestriction, ref _TransportRestrictionFieldStatus);
            Template.SetFieldFromXml(doc.Root .SelectSingleNode("data/device", "field", "name", "StunServerHost"), ref _StunServerHost, ref _StunServerHostFieldStatus);
            Template.SetFieldFromXml(doc.Root .SelectSingleNode("data/device", "field", "name", "StunServerPort"), ref _StunServerPort, ref _StunServerPortFieldStatus);
            Template.SetFieldFromXml(doc.Root .SelectSingleNode("data/device", "field", "name", "TimeBetweenRegistration"), ref _TimeBetweenReg, ref _TimeBetweenRegFieldStatus);
            Template.SetFieldFromXml(doc.Root .SelectSingleNode("data/device", "field", "name", "IpInContactReg"), ref _IpInContactReg, ref _IpInContactRegFieldStatus);
            Template.SetFieldFromXml(doc.Root .SelectSingleNode("data/device", "field", "name", "IpInContactRegValue"), ref _IpInContactRegValue, ref _IpInContactRegValueFieldStatus);
            Template.SetFieldFromXml(doc.Root .SelectSingleNode("data/device", "field", "name", "3wayauthenticationid"), ref _ThirdAuth, ref _ThirdAuthFieldStatus);
            Template.SetFieldFromXml(doc.Root .SelectSingleNode("data/device", "field", "name", "DisableDiversionHeader"), ref _DisableDiversionHeader, ref _DisableDiversionHeaderStatus);

            // PublicIPVia and its status are properties, which C# cannot pass by ref, so the value
            // goes through locals first and is copied back afterwards.
            FieldStatusType PublicIPViaStatus = FieldStatusType.Unspecified;
            string value = "";
            Template.SetFieldFromXml(doc.Root .SelectSingleNode("data/device", "field", "name", "PublicIPVia"), ref value, ref PublicIPViaStatus);
            PublicIPVia = value;
            this.PublicIPViaStatus = PublicIPViaStatus;
        }

        public string ProxyHost => _ProxyHost;

        public string SecondaryProxy => _SecondaryProxy;

        public FieldStatusType ProxyHostFieldStatus => _ProxyHostFieldStatus;
        public FieldStatusType SecondaryProxyFieldStatus => _SecondaryProxyFieldStatus;

        public ushort ProxyPort => _ProxyPort;
        public FieldStatusType ProxyPortFieldStatus => _ProxyPortFieldStatus;

        public string StunServerHost => _StunServerHost;
        public FieldStatusType StunServerHostFieldStatus => _StunServerHostFieldStatus;

        public ushort StunServerPort => _StunServerPort;
        public FieldStatusType StunServerPortFieldStatus => _StunServerPortFieldStatus;

        public string IPRestriction => _IPRestriction;
        public FieldStatusType IPRestrictionFieldStatus => _IPRestrictionFieldStatus;

        public string TransportRestriction => _TransportRestriction;
        public FieldStatusType TransportRestrictionFieldStatus => _TransportRestrictionFieldStatus;

        public int TimeBetweenReg => _TimeBetweenReg;
        public FieldStatusType TimeBetweenRegFieldStatus => _TimeBetweenRegFieldStatus;

        public int IpInContactReg => _IpInContactReg;
        public FieldStatusType IpInContactRegFieldStatus => _IpInContactRegFieldStatus;

        public string IpInContactRegValue => _IpInContactRegValue;
        public FieldStatusType IpInContactRegValueFieldStatus => _IpInContactRegValueFieldStatus;

        public FieldStatusType ThirdAuthFieldStatus => _ThirdAuthFieldStatus;
        public string ThirdAuth => _ThirdAuth;
        public FieldStatusType PublicIPViaStatus { get;private set; }

        /// <summary>
        /// True only for the exact text "1"; "true" or "yes" give false.
        /// </summary>
        public bool DisableDiversionHeader => _DisableDiversionHeader == "1";
        public FieldStatusType DisableDiversionHeaderStatus => _DisableDiversionHeaderStatus;

        public ExternalLine CreateVoipProvider(string number)
        {
            // The provider is filled before the external line is created from it, so the line is
            // built on an already configured provider.
            var provider = _phonesystem.CreateVoipProvider();
            PopulateFromTemplate(provider);

            var externalLine = _phonesystem.GetTenant().CreateExternalLine(provider, number);
            // This call resolves to the ExternalLine override, which also sets the DID field on
            // the line's VoipProvider.
            PopulateFromTemplate(externalLine);

            return externalLine;
        }

        public void PopulateFromTemplate(VoipProvider provider)
        {
            base.PopulateFromTemplate(provider);

            // Only Specified copies a value here; ReadOnly and Unspecified leave the provider's
            // setting as it was.
            if (ProxyHostFieldStatus == FieldStatusType.Specified)
                provider.ProxyHost = ProxyHost;

            if (ProxyPortFieldStatus == FieldStatusType.Specified)
                provider.ProxyPort = ProxyPort;

            if (TimeBetweenRegFieldStatus == FieldStatusType.Specified)
                provider.TimeBetweenReg = TimeBetweenReg;

            // This setting is always written. The stored integer is cast straight to the enum, so
            // template numbers must follow its numbering; without a specified value the provider
            // is set to Anonymous.
            if (IpInContactRegFieldStatus == FieldStatusType.Specified)
                provider.IPInRegistrationContact = (IPInRegistrationContactType)IpInContactReg;
            else
                provider.IPInRegistrationContact = IPInRegistrationContactType.Anonymous;

            if (IpInContactRegValueFieldStatus == FieldStatusType.Specified)
                provider.SpecifiedIPForRegistrationContact = IpInContactRegValue;

            if (StunServerHostFieldStatus == FieldStatusType.Specified)
                provider.StunServerHost = StunServerHost;

            if (StunServerPortFieldStatus == FieldStatusType.Specified)
                provider.StunServerPort = StunServerPort;
        }

        public override void PopulateFromTemplate(ExternalLine el)
        {
            base.PopulateFromTemplate(el);
            if (SecondaryProxyFieldStatus == FieldStatusType.Specified)
                el.SetProperty("SECONDARY_REGISTRAR", SecondaryProxy);

            if (IPRestrictionFieldStatus == FieldStatusType.Specified)
                el.SetProperty("IP_RESTRICTION", IPRestriction);

            if (TransportRestrictionFieldStatus == FieldStatusType.Specified)
                el.SetProperty("TRANSPORT_RESTRICTION", TransportRestriction);

            // Both Specified and ReadOnly count as a fixed public IP for the empty-value fallback
            // below.
            bool isIpFixed = PublicIPViaStatus == FieldStatusType.Specified || PublicIPViaStatus == FieldStatusType.ReadOnly;

            if (PublicIPViaStatus.IsSpecified())
                el.SetProperty("PUBLICIP_IN_SIP_VIA_HEADER", PublicIPVia);

            // Runs after the copy above, so a fixed but empty template value is replaced by the
            // system's DEFAULT_CONFIGURED_PUBLIC_IP parameter.
            if (isIpFixed && PublicIPVia == "")
                el.SetProperty("PUBLICIP_IN_SIP_VIA_HEADER", PhoneSystem.Root.GetParameterValue("DEFAULT_CONFIGURED_PUBLIC_IP"));

            // Empty and "0" both mean no separate authentication ID; then only USESEPARATEAUTHID
            // is set to "0" and SEPARATEAUTHID is left untouched. Example: a specified ThirdAuth
            // of "1234" sets the flag to "1" and stores "1234".
            if(ThirdAuthFieldStatus.IsSpecified() && ThirdAuth != "" && ThirdAuth != "0")
            {
                el.SetProperty("USESEPARATEAUTHID", "1");
                el.SetProperty("SEPARATEAUTHID", ThirdAuth);
            }
            else
                el.SetProperty("USESEPARATEAUTHID", "0");

            // Deleting the property otherwise means that reapplying a template without this field
            // clears a value set earlier.
            if (_DisableDiversionHeaderStatus.IsSpecified() && DisableDiversionHeader)
                el.SetProperty<bool>(ExternalLineDnProperty.DisableDiversionHeader, true);
            else
                el.DeleteProperty(ExternalLineDnProperty.DisableDiversionHeader);

            // Only lines whose gateway is a VoipProvider get the DID field set.
            if (el.Gateway is not VoipProvider provider)
                return;

            provider.InitializeSIPFieldWithDID();
        }
    }
}
