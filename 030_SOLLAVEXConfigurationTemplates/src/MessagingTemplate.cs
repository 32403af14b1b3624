/*
 * Describes a text-messaging provider template and turns it into a new external line, and caches
 * every such template found in the "messaging" subfolder. MessagingTemplate reads the sms section
 * of its document into values, each with a field status, and into a list of variables.
 * CreateMessagingProvider creates a provider, applies PopulateDefault, has the tenant create the
 * line, then applies PopulateFromTemplate, in that order. MessagingTemplates loads files through
 * TemplateFactory and keeps them sorted by name. It rebuilds the list lazily after its
 * folder-change callback clears the ready flag.
 */
using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SOLLAVEX.Configuration.Templates
{
    public class MessagingTemplate : Template
    {
        /// <summary>
        /// Each value below is paired with a FieldStatusType read from the same template field;
        /// PopulateFromTemplate checks some of these statuses with IsSpecified before copying a
        /// value.
        /// </summary>
        private bool _MessagingIsOptional;
        private bool _MessagingEnabled;
        private bool _HasWebhook;
        private string _MessagingProviderType;
        private bool _OutboundRouting;
        private string _ProviderName;
        private string _ProviderUrl;

        private FieldStatusType _MessagingIsOptionalFieldStatus;
        private FieldStatusType _MessagingProviderTypeFieldStatus;
        private FieldStatusType _OutboundRoutingFieldStatus;
        private FieldStatusType _ProviderNameFieldStatus;
        private FieldStatusType _ProviderUrlFieldStatus;
        private FieldStatusType _MessagingEnabledFieldStatus, _HasWebhookFieldStatus;

        public MessagingTemplate(IPhoneSystem phonesystem, string filename, string folder, XDocument doc) : base(phonesystem, filename, doc)
        {
            _MessagingProviderType = string.Empty;
            _ProviderName = string.Empty;
            _ProviderUrl = string.Empty;
            SmsVariables = Array.Empty<MessagingTemplateVariable>();
            // MessagingTemplates.TemplateFactory always passes its subfolder name here.
            Folder = folder;
            if (this is not GatewayTemplate)
                LoadFromXml(doc);
        }


        public bool HasWebhook => _HasWebhook;
        public FieldStatusType HasWebhookStatus => _HasWebhookFieldStatus;
        public bool MessagingIsOptional => _MessagingIsOptional;

        public FieldStatusType MessagingIsOptionalFieldStatus => _MessagingIsOptionalFieldStatus;

        public bool MessagingEnabled => _MessagingEnabled;
        public FieldStatusType MessagingEnabledFieldStatus => _MessagingEnabledFieldStatus;

        public string MessagingProviderType => _MessagingProviderType;

        public FieldStatusType MessagingProviderTypeFieldStatus => _MessagingProviderTypeFieldStatus;

        public bool OutboundRouting => _OutboundRouting;
        public FieldStatusType OutboundRoutingFieldStatus => _OutboundRoutingFieldStatus;

        public string ProviderName => _ProviderName;
        public FieldStatusType ProviderNameFieldStatus => _ProviderNameFieldStatus;

        public string ProviderUrl => _ProviderUrl;
        public FieldStatusType ProviderUrlFieldStatus => _ProviderUrlFieldStatus;
        public MessagingTemplateVariable[] SmsVariables { get; private set; }
        /// <summary>
        /// Messaging counts as present only when the template supplied a non-empty provider type.
        /// </summary>
        public bool HasMessaging => !string.IsNullOrEmpty(_MessagingProviderType);
        public bool HasDevice { get; private set; }
        public string Folder { get; }


        protected override void LoadFromXml(XDocument doc)
        {
            base.LoadFromXml(doc);

            // A data/device section turns off the device-less defaults in PopulateDefault and the
            // generated credentials in PopulateFromTemplate.
            HasDevice = doc.Root.SelectSingleNode("data/device") != null;
            // Without a data/sms section, the sms values, their statuses and SmsVariables are not
            // touched here.
            if (doc.Root.SelectSingleNode("data/sms") != null)
            {
                // Each call passes the sms field named by the last argument and fills a value and
                // its status. Some XML names differ from the properties: OptionalProvider feeds
                // MessagingIsOptional and MessagingUrl feeds ProviderUrl.
                SetFieldFromXml(doc.Root.SelectSingleNode("data/sms", "field", "name", "Enabled"), ref _MessagingEnabled, ref _MessagingEnabledFieldStatus);
                SetFieldFromXml(doc.Root.SelectSingleNode("data/sms", "field", "name", "OptionalProvider"), ref _MessagingIsOptional, ref _MessagingIsOptionalFieldStatus);
                SetFieldFromXml(doc.Root.SelectSingleNode("data/sms", "field", "name", "ProviderType"), ref _MessagingProviderType, ref _MessagingProviderTypeFieldStatus);
                SetFieldFromXml(doc.Root.SelectSingleNode("data/sms", "field", "name", "OutboundRouting"), ref _OutboundRouting, ref _OutboundRoutingFieldStatus);
                SetFieldFromXml(doc.Root.SelectSingleNode("data/sms", "field", "name", "ProviderName"), ref _ProviderName, ref _ProviderNameFieldStatus);
                SetFieldFromXml(doc.Root.SelectSingleNode("data/sms", "field", "name", "MessagingUrl"), ref _ProviderUrl, ref _ProviderUrlFieldStatus);
                SetFieldFromXml(doc.Root.SelectSingleNode("data/sms", "field", "name", "HasWebhook"), ref _HasWebhook, ref _HasWebhookFieldStatus);
                // Variables come from the same sms section and are later copied onto the line as
                // properties, by name.
                SmsVariables = LoadVariables(doc, "data/sms", (string name, XElement element) => new MessagingTemplateVariable(name, element));
            }
        }


        /// <summary>
        /// Defaults go onto the provider before the tenant creates the line from it for the given
        /// number; the template values then go onto that line.
        /// </summary>
        public ExternalLine CreateMessagingProvider(string number)
        {
            var provider = _phonesystem.CreateVoipProvider();
            PopulateDefault(provider);
            var externalLine = _phonesystem.GetTenant().CreateExternalLine(provider, number);
            PopulateFromTemplate(externalLine);
            // These run after PopulateFromTemplate, so an override of that virtual method cannot
            // change the call limit, the gateway type or the inbound direction.
            externalLine.SimultaneousCalls = 0;
            externalLine.Gateway.Type = GatewayType.External;
            externalLine.Direction = DirectionType.Inbound;
            return externalLine;
        }

        public void PopulateDefault(VoipProvider provider)
        {
            provider.Name = Name;
            provider.TemplateFilename = TemplateFilename;
            // Device-less templates get a provider matched by source identification on a random
            // value, a fresh 32-hex-digit GUID in "N" form. They also require no registration and
            // have an empty host.
            if (!HasDevice)
            {
                provider.SourceIdentification = new GatewayParameterBinding[] {
                    GetSipOffBinding(_phonesystem, provider, Guid.NewGuid().ToString("N")) };
                provider.MatchingStrategy = MatchingStrategyType.BySourceIdentification;
                provider.IPInRegistrationContact = IPInRegistrationContactType.WSSync;
                provider.RequireRegistrationFor = RequireRegistrationForType.Nothing;
                provider.Host = string.Empty;
            }
        }

        public static GatewayParameterBinding GetSipOffBinding(IPhoneSystem phoneSystem, Gateway provider, string value)
        {
            // First throws InvalidOperationException if the store has no parameter named
            // UserAgentTextString. If there is no $CustomField value, null is passed on to the
            // binding.
            GatewayParameter gp = phoneSystem.GetGatewayParameters().First(x => x.Name.Equals("UserAgentTextString", StringComparison.OrdinalIgnoreCase));
            GatewayParameterValue gpv = gp.PossibleValuesAsSourceID.FirstOrDefault(x => x.Name.Equals("$CustomField", StringComparison.OrdinalIgnoreCase));
            return provider.CreateGatewayParameterBinding(gp, gpv, value);
        }

        public virtual void PopulateFromTemplate(ExternalLine el)
        {
            // MESSAGING_ENABLED follows the template's Enabled flag only when the optional field
            // is specified and true. Otherwise a template with a provider type forces "1", and one
            // without a provider type sets nothing. For example, optional specified and true with
            // Enabled false gives "0".
            if (IsSpecified(MessagingIsOptionalFieldStatus) && MessagingIsOptional)
                el.SetProperty("MESSAGING_ENABLED", MessagingEnabled ? "1" : "0");
            else if (HasMessaging)
                el.SetProperty("MESSAGING_ENABLED", "1");

            if (ConfigurationType != null)
                el.SetProperty("CONFIGURATION_TYPE", ConfigurationType);

            // A device-less messaging line gets a random auth ID and password, and ALLOW_LAN_ONLY
            // set to "1".
            if (HasMessaging && !HasDevice)
            {
                el.AuthID = Guid.NewGuid().ToString("N");
                el.AuthPassword = Guid.NewGuid().ToString("N");
                el.SetProperty("ALLOW_LAN_ONLY", "1");
            }

            if (IsSpecified(MessagingProviderTypeFieldStatus))
            {
                el.SetProperty("MESSAGING_PROVIDER_TYPE", MessagingProviderType);
                // A new webhook GUID is drawn on every call, so each line created from the same
                // template gets its own value.
                el.SetProperty("MESSAGING_WEBHOOK", Guid.NewGuid().ToString("N"));
            }

            if (IsSpecified(ProviderUrlFieldStatus))
            {
                el.SetProperty("PROVIDER_URL", ProviderUrl);
            }

            // Variables are written last, so one named like a property set above, such as
            // PROVIDER_URL, replaces that value.
            foreach (MessagingTemplateVariable smsVar in SmsVariables)
                el.SetProperty(smsVar.Name, smsVar.Value);
        }
    }

    public sealed class MessagingTemplates : IDisposable, IMessagingTemplates
    {
        private const string SubfolderName = "messaging";

        private readonly ILogger<MessagingTemplates> logger;
        private readonly ITemplateFolders _templateFolders;
        /// <summary>
        /// Cleared by the change callback and set only at the end of PopulateList, always under
        /// _syncRoot.
        /// </summary>
        private bool _isTemplateMapReady;
        private MessagingTemplate[] _models = Array.Empty<MessagingTemplate>();
        private readonly object _syncRoot = new object();

        public MessagingTemplates(ILogger<MessagingTemplates> logger, ITemplateFolders templateFolders)
        {
            this.logger = logger;
            _templateFolders = templateFolders;
            _templateFolders.SubscribeToSubfolderChanges(SubfolderName, Cache_PhoneTemplateChange);
        }

        private void Cache_PhoneTemplateChange()
        {
            lock (_syncRoot)
            {
                logger.LogTrace("Invalidate gateway template map");
                _isTemplateMapReady = false;
            }
        }

        /// <summary>
        /// Returns null unless header/name exists and header/type is "messaging-template", ignoring
        /// case. Matching templates are always built against PhoneSystem.Root with Folder set to
        /// the subfolder name.
        /// </summary>
        public static MessagingTemplate TemplateFactory(XDocument doc, string gateways, string fileName, bool isCustom)
        {
            // Test if it's a message template

            XElement templateType = doc.Root.SelectSingleNode("header/type");
            XElement templateName = doc.Root.SelectSingleNode("header/name");
            if (templateType != null && templateName != null &&
                string.Equals(templateType.Value, "messaging-template", StringComparison.OrdinalIgnoreCase))
            { // Looks like a message template
                return new MessagingTemplate(PhoneSystem.Root, fileName, SubfolderName, doc) { IsCustom = isCustom };
            }
            return null;
        }

        private static MessagingTemplate MessagingTemplateFactory(IPhoneSystem ps, IGatewayParameterStore parameters, string gateways, string fileName, bool isCustom)
        {
            // Load from disk and test if it's a message template
            XDocument doc;
            // The whole file is parsed as XML before the type check; non-templates come back as
            // null and PopulateList drops them through OfType.
            using (var fs = new FileStream(Path.Combine(gateways, fileName), FileMode.Open, FileAccess.Read))
                doc = XDocument.Load(fs);
            return TemplateFactory(doc, gateways, fileName, isCustom);
        }

        public IEnumerable<MessagingTemplate> MessageTemplates
        {
            get
            {
                lock (_syncRoot)
                {
                    PopulateList();
                    return _models;
                }
            }
        }

        public IImmutableDictionary<string, MessagingTemplate[]> MessageTemplatesByCountry
        {
            get
            {
                lock (_syncRoot)
                {
                    PopulateList();
                    // The country map is rebuilt from the cached list on every read rather than
                    // cached. A template appears under each entry of its Countries and is absent
                    // if that list is empty. Each country's array keeps name order, and keys use
                    // the default, case-sensitive comparer.
                    return _models
                        .SelectMany(prov => prov.Countries.Select(country => (country, prov)))
                        .GroupBy(tuple => tuple.country, tuple => tuple.prov)
                        .ToImmutableDictionary(v => v.Key, v => v.ToArray());
                }
            }
        }

        private void PopulateList()
        {
            if (_isTemplateMapReady)
                return;
            logger.LogTrace("Build gateway template map");
            // Sorting by Name fixes the order of MessageTemplates and of each country's array.
            _models = _templateFolders.EnumerateFiles(SubfolderName, MessagingTemplateFactory).OfType<MessagingTemplate>().OrderBy(x => x.Name).ToArray();
            _isTemplateMapReady = true;
        }

        public void Dispose()
        {
            // Unsubscribing under the lock keeps it from overlapping an invalidation; the last
            // cached list can still be read afterwards.
            lock (_syncRoot)
                _templateFolders.UnsubscribeToSubfolderChanges(SubfolderName, Cache_PhoneTemplateChange);
        }
    }
}
