/*
 * Loads an FXS gateway template from its XML document and exposes the result as lookup tables.
 * LoadFromXml runs the base loader first and then reads the header settings: models with their UA
 * names, links and regexes, reboot and resync parameters, languages, codecs, network options,
 * feature flags and the enable/disable strings. After that it reads the data/device settings:
 * extension count, line type, provisioning files, variables and time zones. Each provisioning file
 * becomes an FxsDeviceProvContent that keeps a reference back to this template and reads its
 * tables whenever a device file is generated.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using GenericUtilsNet;
using GenericUtilsNet.Directories;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;

namespace SOLLAVEX.Configuration.Templates
{
    /// <summary>
    /// Property setters are private, so values are only ever assigned inside this class.
    /// </summary>
    public class FxsTemplate : Template
    {
        private ILogger _logger;

        /// <summary>
        /// Collections and strings read from optional header sections start out empty here; Codecs,
        /// DeviceProvFiles and Variables are only assigned by LoadFromXml.
        /// </summary>
        public FxsTemplate(ILogger logger, IPhoneSystem phonesystem, string filename, XDocument doc) : base(phonesystem, filename, doc)
        {
            _logger = logger;
            ModelMap = [];
            ModelLinks = [];
            RegexToUa = [];
            RebootLink = string.Empty;
            RebootPrms = new();
            ResyncPrms = new();
            LangNameToVars = new();
            AllowedNetConfigs = Array.Empty<string>();
            SbcCapableModels = new();
            ExtensionEnabledString = "";
            ExtensionDisabledString = "";

            TimeZones = new Dictionary<string, TimeZoneData>();
            LoadFromXml(doc);
        }

        public DeviceType DeviceType { get; private set; }
        /// <summary>
        /// ModelMap and ModelLinks are both keyed by the model's UA name, which falls back to the
        /// plain model name.
        /// </summary>
        public Dictionary<string, string> ModelMap { get; private set; }
        public Dictionary<string, string> ModelLinks { get; private set; }
        /// <summary>
        /// Maps each model's compiled regex to its UA name.
        /// </summary>
        public Dictionary<Regex, string> RegexToUa { get; private set; }

        public string RebootLink { get; private set; }
        public Dictionary<string, string> RebootPrms { get; }
        public Dictionary<string, string> ResyncPrms { get; }

        public Dictionary<string, List<StringPair>> LangNameToVars { get; } // same as for phones

        public CodecSet Codecs { get; private set; }

        public Dictionary<string, List<CodecPriority>> CodecPrToCodecs => Codecs.CodecPrToCodecs; // to simplify its use in templates

        public string[] AllowedNetConfigs { get; private set; }
        public bool AllowChangeWebPassword { get; private set; }
        public bool AllowSSLProvisioning { get; private set; }
        public bool RpsEnabled { get; private set; }
        public bool MacInUrl { get; private set; }

        /// <summary>
        /// Holds model names, not UA names.
        /// </summary>
        public HashSet<string> SbcCapableModels { get; private set; }

        public List<FxsDeviceProvContent> DeviceProvFiles { get; private set; }

        public int NumberOfExtensions { get; private set; } // max # of extensions for particular device model

        public FxsTemplateVariable[] Variables { get; private set; }

        /// <summary>
        /// Written into each port's %%ext_NN_enabled%% placeholder; empty when
        /// header/enable_extension is absent or lacks the attribute.
        /// </summary>
        public string ExtensionEnabledString { get; private set; }
        public string ExtensionDisabledString { get; private set; }

        /// <summary>
        /// Keyed by the displaytext attribute when present, otherwise by the element's text.
        /// </summary>
        public Dictionary<string, TimeZoneData> TimeZones { get; private set; }

        protected override void LoadFromXml(XDocument doc)
        {
            // Base values are loaded before anything specific to this template.
            base.LoadFromXml(doc);

            XElement el = doc.Root.SelectSingleNode("data/device", "field", "name", "RebootLink");
            if (el != null)
            {
                RebootLink = el.Value;
            }

            var mmaps = doc.Root.SelectNodes("header/models", "model");
            // Template-wide default link, used for any model without its own interfaceLink
            // attribute.
            string interfaceLink = doc.Root.SelectSingleNode("header/interfaceLink")?.Value?.Trim() ?? "http://%%PHONE_IP%%";
            if (mmaps != null)
            {
                foreach (XElement modelElement in mmaps)
                {
                    string modelName = modelElement.Value;
                    string modelNameUa = modelElement.Attribute("ua")?.Value;
                    string modelInterfaceLink = modelElement.Attribute("interfaceLink")?.Value;

                    if (string.IsNullOrEmpty(modelInterfaceLink))
                    {
                        modelInterfaceLink = interfaceLink;
                    }

                    if (string.IsNullOrEmpty(modelNameUa))
                    {
                        modelNameUa = modelName;
                    }

                    // A later model with the same UA name overwrites the earlier entries.
                    this.ModelMap[modelNameUa] = modelName;
                    this.ModelLinks[modelNameUa] = modelInterfaceLink;

                    string modelRegex = modelElement.Attribute("regex")?.Value;
                    if (!string.IsNullOrEmpty(modelRegex))
                    {
                        // Compiled with default options, so matching is case-sensitive.
                        RegexToUa[new(modelRegex)] = modelNameUa;
                    }

                    // Only a parseable "true" marks a model SBC-capable; a missing or malformed
                    // attribute is ignored.
                    if (bool.TryParse(modelElement.Attribute("canbesbc")?.Value, out var res) && res)
                    {
                        SbcCapableModels.Add(modelName);
                    }
                }
            }

            var rebootParams = doc.Root.SelectSingleNode("header/rebootParams");
            if (rebootParams != null && rebootParams.HasElements)
            {
                foreach (XElement param in rebootParams.Elements())
                {
                    // The element's local name becomes the key, and repeated names keep the last
                    // value.
                    RebootPrms[param.Name.LocalName] = param.Value;
                }
            }

            LoadResyncFirmwarePrms(doc);
            LoadPhLanguages(doc);
            Codecs = new(doc);
            LoadAllowedNetwConfigs(doc);

            var web_passwd_change = doc.Root.SelectSingleNode("header/AllowWebPasswordChange");
            // Only the exact text "1" enables these flags; an absent element leaves them false.
            AllowChangeWebPassword = (web_passwd_change?.Value.Equals("1")) ?? false;
            var ssl_prov = doc.Root.SelectSingleNode("header/AllowSSLProvisioning");
            AllowSSLProvisioning = (ssl_prov?.Value.Equals("1")) ?? false;
            RpsEnabled = doc.Root.SelectSingleNode("header/rps")?.Value == "1";
            // On by default: only an explicit "0" disables it, and an absent element leaves it
            // true.
            MacInUrl = doc.Root.SelectSingleNode("header/mac_in_url")?.Value != "0";

            var ext_enabler = doc.Root.SelectSingleNode("header/enable_extension");
            if (ext_enabler != null)
            {
                ExtensionEnabledString = ext_enabler.Attribute("enable")?.Value ?? "";
                ExtensionDisabledString = ext_enabler.Attribute("disable")?.Value ?? "";
            }

            var noe = doc.Root.SelectSingleNode("data/device", "field", "name", "NumberOfExtensions")?.Value ?? "1";
            // int.Parse throws FormatException on a non-numeric field, which aborts the load.
            NumberOfExtensions = int.Parse(noe);

            var tyol = doc.Root.SelectSingleNode("data/device", "field", "name", "TypeOfLines");
            // Compared case-insensitively; any other value or a missing field leaves DeviceType at
            // its default.
            if (tyol != null && string.Equals(tyol.Value, "DECT", StringComparison.OrdinalIgnoreCase))
            {
                DeviceType = DeviceType.Dect;
            }

            DeviceProvFiles = new();
            // Every data/device element whose deviceconfig carries a filename yields one
            // provisioning file; AllowDownload is true only for a case-insensitive "true".
            foreach (XElement dataElement in doc.Root.Elements("data"))
            {
                foreach (XElement deviceElement in dataElement.Elements("device"))
                {
                    var cfg_node = deviceElement.Element("deviceconfig");
                    if (cfg_node != null && cfg_node.Attribute("filename") != null)
                    {
                        FxsDeviceProvContent prov_data = new(_logger, this, cfg_node.Attribute("filename").Value)
                        {
                            AllowDownload = (cfg_node.Attribute("AllowDownload")?.Value ?? "false").Equals("true", StringComparison.OrdinalIgnoreCase),
                            Content = StringUtil.Split(cfg_node.Value, 40000)
                        };
                        DeviceProvFiles.Add(prov_data);
                    }
                }
            }

            LoadVariables(doc);
            LoadTimeZones(doc);
        }

        private void LoadTimeZones(XDocument doc)
        {
            var timezone_node = doc.Root.SelectSingleNode("header/timezoneParams");
            if (timezone_node != null && timezone_node.HasElements)
            {
                foreach (var node in timezone_node.Elements())
                {
                    if (node.NodeType == System.Xml.XmlNodeType.Comment)
                        continue;
                    // Only elements with a value attribute are kept, and a later element with the
                    // same key replaces the earlier one.
                    if (node.HasAttributes && node.Attribute("value") != null)
                    {
                        if (node.Attribute("displaytext") == null)
                        {
                            TimeZones[node.Value] = PhoneTemplate.ReadTimeZoneData(node.Value, node);
                        }
                        else
                        {
                            var key = node.Attribute("displaytext").Value;
                            TimeZones[key] = PhoneTemplate.ReadTimeZoneData(key, node);
                        }
                    }
                }
            }
        }

        private void LoadVariables(XDocument doc)
        {
            var variables = new List<FxsTemplateVariable>();

            // Elements without a name attribute are skipped.
            var loaded = doc.Root.SelectNodes("data/device", "variable", "name");
            if (loaded != null)
            {
                foreach (var el in loaded)
                {
                    var var_name = el.Attribute("name")?.Value;
                    if (var_name != null)
                    {
                        variables.Add(new FxsTemplateVariable(var_name, el));
                    }
                }
            }

            Variables = variables.ToArray();
        }

        private void LoadResyncFirmwarePrms(XDocument doc)
        {
            var resync_node = doc.Root.SelectSingleNode("header/resyncParams");

            if (resync_node != null && resync_node.HasElements)
            {
                foreach (var node in resync_node.Elements())
                {
                    ResyncPrms[node.Name.LocalName] = node.Value;
                }
            }
        }

        private void LoadPhLanguages(XDocument doc)
        {
            var lang_node = doc.Root.SelectSingleNode("header/languages");

            if (lang_node != null && lang_node.HasElements)
            {
                foreach (XElement an in lang_node.Elements())
                {
                    if (an.NodeType == XmlNodeType.Comment)
                        continue;
                    if (an.HasAttributes && an.Attribute("value") != null)
                    {
                        // Several elements with the same value attribute merge into one list in
                        // document order, and only children with a name attribute are added;
                        // GenerateFor selects from these lists by the device's language, falling
                        // back to "english".
                        if (!LangNameToVars.ContainsKey(an.Attribute("value").Value))
                        {
                            LangNameToVars[an.Attribute("value").Value] = new();
                        }
                        foreach (XElement op in an.Elements())
                        {
                            if (op.NodeType == XmlNodeType.Comment)
                                continue;
                            if (op.Attribute("name") != null)
                            {
                                LangNameToVars[an.Attribute("value").Value].Add(new(op.Attribute("name").Value, op.Value));
                            }
                        }
                    }
                }
            }
        }

        private void LoadAllowedNetwConfigs(XDocument doc)
        {
            var ancfgs = doc.Root.SelectSingleNode("header/AllowedNetworkConfig");
            // Keeps the value attribute of each child whose text is exactly "1". A child without
            // that attribute contributes a null entry, and a missing section gives an empty array.
            AllowedNetConfigs =
                ancfgs
                    ?.Elements()
                    .Where(opNode => opNode.NodeType == XmlNodeType.Element && opNode.Value == "1")
                    .Select(opNode => opNode.Attribute("value")?.Value)
                    .ToArray()
                ?? Array.Empty<string>();
        }
    }
}
