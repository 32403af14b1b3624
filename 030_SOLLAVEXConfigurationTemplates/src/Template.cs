/*
 * Reads the header of template XML files into Template objects, caches loaded templates per file
 * until file-system watchers invalidate them, and builds provisioning links and reboot commands
 * for registered phones. TemplateFolders watches a default folder and a custom folder. Its
 * EnumerateFiles lazily loads each *.xml file of a subfolder through a caller-supplied factory and
 * caches the result by full path. A Created, Changed or Deleted event evicts that cache entry and
 * notifies the subscribers of the subfolder. TemplatesFactory forwards lookups to the per-kind
 * template stores, reboots phones that need new settings, and fills link placeholders in
 * configuration text from phone-system parameters.
 */
namespace SOLLAVEX.Configuration.Templates
{
    using GenericUtilsNet;
    using Microsoft.Extensions.Logging;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;

    /// <summary>
    /// Base for loaded templates: the constructors read header values once through the virtual
    /// LoadFromXml, and the properties expose them read-only.
    /// </summary>
    public class Template
    {
        protected IPhoneSystem _phonesystem;
        protected string _name = "";
        protected string _deviceName = "";
        protected string _configurationType = "";

        protected string _description = "";
        /// <summary>
        /// Kept as the raw comma-separated text; Tags splits it again on every read.
        /// </summary>
        string _tags = string.Empty;

        protected string _url = "";
        protected string _picture = "";
        protected string _logo = "";
        protected string[] _parsers = Array.Empty<string>();

        protected string _templateFilename;
        protected string _userAgent;

        /// <summary>
        /// Stays 0 when the header has no version element or its text is not an integer.
        /// </summary>
        protected int _version;
        protected DateTime _time;

        /// <summary>
        /// Splits on commas and drops empty entries but does not trim, so "a,,b, c" gives "a", "b"
        /// and " c".
        /// </summary>
        public string[] Tags { get { return _tags.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries); } }
        public string TemplateFilename { get { return _templateFilename; } }

        public string Name { get { return _name; } }
        public string UserAgent { get { return _userAgent; } }
        /// <summary>
        /// An empty or missing description reads as "Generic", so callers never see an empty string
        /// here.
        /// </summary>
        public string Description { get { return string.IsNullOrEmpty(_description) ? "Generic" : _description; } }
        /// <summary>
        /// Built from Description, so a template without a description yields the single entry
        /// "Generic", and "ES,PT" yields "ES" and "PT".
        /// </summary>
        public IEnumerable<string> Countries { get { return this.Description.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries); } }

        public int Version { get { return _version; } }
        public DateTime Time { get { return _time; } }

        public string URL { get { return this._url; } }
        public string Picture { get { return this._picture; } }
        public string Logo { get { return this._logo; } }

        /// <summary>
        /// Null when the data section has no matching device field, because LoadFromXml assigns the
        /// result of a null-conditional lookup.
        /// </summary>
        public string? DeviceName { get { return _deviceName; } }
        public string[] Parsers { get { return _parsers; } }

        /// <summary>
        /// Copied by the copy constructor and used by GetBrandName to tell files apart that share a
        /// name.
        /// </summary>
        public bool IsCustom { get; internal set; }

        /// <summary>
        /// Assigned only in LoadFromXml.
        /// </summary>
        public TemplateType ProviderType { get; private set; }

        public string ConfigurationType { get { return _configurationType; } }

        public override string ToString()
        {
            return _name;
        }

        /// <summary>
        /// The document is read by the derived class: it calls the virtual LoadFromXml at the end of
        /// its constructor, once its own defaults and services are set.
        /// </summary>
        internal Template(IPhoneSystem ps, string filename, XDocument doc)
        {
            _phonesystem = ps;
            _templateFilename = filename;
        }

        /// <summary>
        /// Reads Description through its getter, so an empty description becomes "Generic" in the
        /// copy; the parsers array is shared by reference, not cloned.
        /// </summary>
        protected Template(Template templToCopy)
        {
            this._tags = templToCopy._tags;
            this._deviceName = templToCopy.DeviceName;
            this._description = templToCopy.Description;
            this._configurationType = templToCopy.ConfigurationType;
            this._version = templToCopy.Version;
            this._time = templToCopy.Time;
            this._url = templToCopy.URL;
            this._picture = templToCopy.Picture;
            this._parsers = templToCopy.Parsers;
            this.IsCustom = templToCopy.IsCustom;
        }

        /// <summary>
        /// Every header element is optional; a missing element leaves its field at the initializer
        /// value.
        /// </summary>
        protected virtual void LoadFromXml(XDocument doc)
        {
            var nameNode = (doc.Root).SelectSingleNode("header/name");
            var urlNode = (doc.Root).SelectSingleNode("header/url");
            var imageNode = (doc.Root).SelectSingleNode("header/image");
            var logoNode = (doc.Root).SelectSingleNode("header/logo");

            var descriptionNode = (doc.Root).SelectSingleNode("header/description");
            var tagsNode = (doc.Root).SelectSingleNode("header/tags");
            var configTypeNode = (doc.Root).SelectSingleNode("header/type");
            var timeNode = (doc.Root).SelectSingleNode("header/time");

            var versionNode = (doc.Root).SelectSingleNode("header/version");

            var parsersNode = (doc.Root).SelectSingleNode("header/parsers")?.Elements("parser");

            if (nameNode != null)
            {
                _name = nameNode.Value;
            }

            if (imageNode != null)
            {
                this._picture = imageNode.Value;
            }

            if (logoNode != null)
            {
                this._logo = logoNode.Value;
            }

            if (urlNode != null)
            {
                this._url = urlNode.Value;
            }

            if (descriptionNode != null)
            {
                _description = descriptionNode.Value;
            }

            if (tagsNode != null)
            {
                _tags = tagsNode.Value;
            }

            if (configTypeNode != null)
            {
                _configurationType = configTypeNode.Value;
            }

            if (timeNode != null)
            {
                // The format needs text such as "yyyy-MM-dd HH:mm:ss" with invariant digits, taken
                // as local time; on a parse failure the out argument becomes DateTime.MinValue,
                // replacing any earlier value.
                DateTime.TryParseExact(timeNode.Value,
                    "yyyy-MM-dd HH\\:mm\\:ss",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeLocal,
                    out _time);
            }

            if (versionNode != null && int.TryParse(versionNode.Value, out int vers))
            {
                _version = vers;
            }

            // Null when the header has no parsers element, and an empty array when that element
            // has no parser children, so Parsers can be null.
            _parsers = parsersNode is not null ? [.. parsersNode.Select(x => x.Value)] : null;

            var deviceNameNode = (doc.Root).SelectSingleNode("data/device", "field", "name");

            _deviceName = deviceNameNode?.Value;

            // Determine template type
            var templatetypeNode = (doc.Root).SelectSingleNode("header/templatetype")?.Value;
            // A missing or empty templatetype element counts as a third-party template.
            if (templatetypeNode == null || templatetypeNode == string.Empty)
                templatetypeNode = "thirdparty";

            // Matching is case-sensitive against the lowercase enum names, so "Preferred" with a
            // capital letter matches nothing; an unrecognized value leaves ProviderType unchanged.
            if (templatetypeNode == nameof(TemplateType.Preferred).ToLower())
                ProviderType = TemplateType.Preferred;
            else if (templatetypeNode == nameof(TemplateType.Supported).ToLower())
                ProviderType = TemplateType.Supported;
            else if (templatetypeNode == nameof(TemplateType.Dedicated).ToLower())
                ProviderType = TemplateType.Dedicated;
            else if (templatetypeNode == nameof(TemplateType.ThirdParty).ToLower())
                ProviderType = TemplateType.ThirdParty;
            else if(templatetypeNode == nameof(TemplateType.Deleted).ToLower())
                ProviderType = TemplateType.Deleted;
        }

        /// <summary>
        /// Keeps the text before the first space and tags custom templates with their file, e.g.
        /// name "Brand Model X" gives "Brand", or "Brand_[file.xml]" when IsCustom is true.
        /// </summary>
        public string GetBrandName()
        {
            var brand = this.Name;
            brand = brand.Contains(' ', StringComparison.Ordinal) ? brand.Remove(brand.IndexOf(' ')) : brand;
            brand = this.IsCustom ? brand += "_[" + this.TemplateFilename + "]" : brand;

            return brand;
        }

        /// <summary>
        /// All SetFieldFromXml overloads leave both the field and its status untouched when the
        /// element is null; a present element always sets the status, even when its value fails to
        /// parse.
        /// </summary>
        protected static void SetFieldFromXml(XElement n, ref string Field, ref FieldStatusType StatusType)
        {
            if (n != null)
            {
                Field = n.Value;
                SetFieldStatusFromXml(n, ref StatusType);
            }
        }

        /// <summary>
        /// For callers that do not track field status; the status result is discarded.
        /// </summary>
        protected static void SetFieldFromXml(XElement n, ref string Field)
        {
            FieldStatusType dontcare = FieldStatusType.Unspecified;
            SetFieldFromXml(n, ref Field, ref dontcare);
        }

        /// <summary>
        /// Non-integer text keeps the previous field value, but the status is still set from the
        /// element.
        /// </summary>
        protected static void SetFieldFromXml(XElement n, ref int Field, ref FieldStatusType StatusType)
        {
            if (n != null)
            {
                if (int.TryParse(n.Value, out int val))
                    Field = val;
                SetFieldStatusFromXml(n, ref StatusType);
            }
        }

        protected static void SetFieldFromXml(XElement n, ref int Field)
        {
            FieldStatusType dontcare = FieldStatusType.Unspecified;
            SetFieldFromXml(n, ref Field, ref dontcare);
        }

        /// <summary>
        /// Text outside the ushort range, such as "70000" or "-1", fails TryParse and keeps the
        /// previous value.
        /// </summary>
        protected static void SetFieldFromXml(XElement n, ref ushort Field, ref FieldStatusType StatusType)
        {
            if (n != null)
            {
                if (ushort.TryParse(n.Value, out ushort val))
                    Field = val;
                SetFieldStatusFromXml(n, ref StatusType);
            }
        }

        protected static void SetFieldFromXml(XElement n, ref ushort Field)
        {
            FieldStatusType dontcare = FieldStatusType.Unspecified;
            SetFieldFromXml(n, ref Field, ref dontcare);
        }

        /// <summary>
        /// Booleans are written as integers: "0" gives false and any other integer such as "2"
        /// gives true, while text like "true" does not parse and keeps the previous value.
        /// </summary>
        protected static void SetFieldFromXml(XElement n, ref bool Field, ref FieldStatusType StatusType)
        {
            if (n != null)
            {
                if (int.TryParse(n.Value, out int val))
                    Field = val != 0;
                SetFieldStatusFromXml(n, ref StatusType);
            }
        }

        protected static void SetFieldFromXml(XElement n, ref bool Field)
        {
            FieldStatusType dontcare = FieldStatusType.Unspecified;
            SetFieldFromXml(n, ref Field, ref dontcare);
        }

        /// <summary>
        /// Only the exact lowercase attribute value "readonly" gives Readonly; any other value or
        /// no attribute gives Writable.
        /// </summary>
        protected static void SetFieldStatusFromXml(XElement n, ref FieldStatusType StatusType)
        {
            // default is "writable"
            StatusType = FieldStatusType.Writable;
            // if XML field defines as readonly, accept it
            if ((n.Attribute("status")?.Value) == "readonly")
                StatusType = FieldStatusType.Readonly;
        }

        /// <summary>
        /// Builds one variable per element found under the given path by calling the factory with
        /// the element's name attribute, keeping document order.
        /// </summary>
        protected static T[] LoadVariables<T>(XDocument doc, string path, Func<string, XElement, T> templateFactory)
                        where T : TemplateVariable
        {
            var variables = new List<T>();

            var variablesNode = doc.Root.SelectNodes(path, "variable", "name");

            if (variablesNode != null)
            {
                foreach (var varNode in variablesNode)
                {
                    var name = varNode.Attribute("name")?.Value;
                    // Elements without a name attribute are skipped rather than passed to the
                    // factory.
                    if (name != null)
                    {
                        variables.Add(templateFactory.Invoke(name, varNode));
                    }
                }
            }

            return variables.ToArray();
        }

        /// <summary>
        /// Unspecified and any other value count as not specified.
        /// </summary>
        public static bool IsSpecified(FieldStatusType type)
        {
            if ((type == FieldStatusType.Readonly) || (type == FieldStatusType.Writable))
                return true; // only these are "specified"
            return false;
        }
    }

    public class TemplateException : Exception
    {
        public TemplateException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Owns one FileSystemWatcher per template root and a shared cache of loaded templates, which
    /// watcher events invalidate.
    /// </summary>
    public sealed class TemplateFolders : IDisposable, ITemplateFolders
    {
        readonly ILogger<TemplateFolders> logger;
        readonly IPhoneSystem _ps;
        readonly IGatewayParameterStore parametersDict;

        /// <summary>
        /// Keyed by the name of a changed file's immediate parent directory; each value is a plain
        /// List of callbacks.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, IList<Action>> _eventTable = new();
        /// <summary>
        /// Keyed by root folder path; EnumerateFiles visits every root held here.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, TemplateFolder> _watchers = new();
        /// <summary>
        /// Maps a full file path to its loaded template, or to null when loading failed; null
        /// entries stay cached until a watcher event removes them.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, object> _templateDict = new();

        /// <summary> File has been changed in subfolder event handler</summary>
        public event AnyFolderChangeEventHandler AnyFolderChange;

        /// <summary>
        /// The default root is registered first with IsCustom false, then the custom root under the
        /// provisioning subdirectory with IsCustom true.
        /// </summary>
        public TemplateFolders(ILogger<TemplateFolders> logger, IPhoneSystem ps, IGatewayParameterStore parameterStore)
        {
            this.parametersDict = parameterStore;
            this.logger = logger;
            _ps = ps;
            var datapath = PathUtils.GetAppDataInstancePath();
            var provSubDir = TemplatesFactory.GetProvSubDir(_ps);
            var defaultTemplates = Path.Combine(datapath, "Data", "Http", "Templates");
            var customTemplates = Path.Combine(datapath, "Data", "Http", "Interface", "provisioning", provSubDir, "CustomTemplates");

            AddFolder(defaultTemplates, false);
            if (!string.IsNullOrEmpty(customTemplates))
                AddFolder(customTemplates, true);
        }

        /// <summary> Add action to be called when file in subfolder changed. </summary>
        /// <param name="subfolder">Subfolder name</param>
        public void SubscribeToSubfolderChanges(string subfolder, Action action)
        {
            // The same action added twice is stored twice and so invoked twice per change.
            var list = _eventTable.GetOrAdd(key: subfolder, _ => new List<Action>());
            lock (list)
            {
                list.Add(action);
            }
        }

        /// <summary> Remove action from the subfolder change notifications. </summary>
        /// <param name="subfolder">Subfolder name</param>
        public void UnsubscribeToSubfolderChanges(string subfolder, Action action)
        {
            // Removes one occurrence only; for an unknown subfolder it creates and keeps an empty
            // list.
            var list = _eventTable.GetOrAdd(subfolder, _ => new List<Action>());
            lock (list)
            {
                list.Remove(action);
            }
        }

        /// <summary>
        /// Creates the folder if missing so that the watcher can start on it.
        /// </summary>
        public void AddFolder(string path, bool isCustom)
        {
            Directory.CreateDirectory(path);

            // Watches only *.xml names, including subdirectories, for renames of files or
            // directories and for content writes.
            var watcher = new FileSystemWatcher
            {
                Path = path,
                Filter = "*.xml",
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite
            };
            watcher.Changed += _watcher_Changed;
            watcher.Created += _watcher_Changed;
            watcher.Deleted += _watcher_Changed;
            watcher.IncludeSubdirectories = true;
            watcher.EnableRaisingEvents = true;

#pragma warning disable S1656
            // Assigning by key replaces any entry already registered for the same path.
            _watchers[path] = new TemplateFolder
            {
                IsCustom = isCustom,
                Watcher = watcher
            };
#pragma warning restore S1656
        }

        /// <summary>
        /// After removal EnumerateFiles no longer visits this root.
        /// </summary>
        public void RemoveFolder(string path)
        {
            if (_watchers.TryRemove(path, out var removed))
            {
                removed.Watcher?.Dispose();
            }
        }

        /// <summary>
        /// Runs on a watcher thread for every created, changed or deleted xml file.
        /// </summary>
        void _watcher_Changed(object sender, FileSystemEventArgs e)
        {
            // The cache entry is evicted before subscribers run, so a subscriber that enumerates
            // again loads the file fresh.
            _ = _templateDict.TryRemove(e.FullPath, out _);
            var parentFolder = Path.GetDirectoryName(e.FullPath);
            // For root/phones/a.xml the subfolder is "phones"; a file directly in a root reports
            // the root folder's own name.
            var subFolder = Path.GetFileName(parentFolder);
            if (string.IsNullOrEmpty(subFolder))
            {
                logger.LogWarning("No subfolder for path '{Path}'", parentFolder);
                return;
            }

            // Callbacks run synchronously in order; an exception from one stops the rest and skips
            // AnyFolderChange.
            if (_eventTable.TryGetValue(subFolder, out var events))
            {
                Action[] snapshot;
                lock (events)
                {
                    snapshot = events.ToArray();
                }
                foreach (var item in snapshot)
                {
                    item.Invoke();
                }
            }
            AnyFolderChange?.Invoke(sender: this, new EventArgs());
        }

        /// <summary> Enumerate template files in all folders </summary>
        /// <param name="subfolder">Template subfolder are you need files at</param>
        /// <returns> Template files </returns>
        public IEnumerable<T> EnumerateFiles<T>(string subfolder, TemplatesFactory<T> templateFactory)
            where T : class
        {
            // Lazy: files are only loaded as the caller iterates, and a file with the same name in
            // both roots is yielded from each, with the matching IsCustom flag.
            foreach (var watcher in this._watchers)
            {
                var path = Path.Combine(watcher.Key, subfolder);
                if (!Directory.Exists(path)) continue;

                foreach (var fileName in Directory.EnumerateFiles(path, "*.xml"))
                {
                    // A failed load is cached as null and filtered out by the type test, so the
                    // file is not retried until a watcher event evicts it; ConcurrentDictionary
                    // may run the factory more than once under concurrent calls.
                    if (this._templateDict.GetOrAdd(fileName, _ =>
                    {
                        try
                        {
                            var t = templateFactory(_ps, this.parametersDict, path, Path.GetFileName(fileName), watcher.Value.IsCustom);
                            logger.LogTrace("Successfully updated template {Filename}", fileName);
                            return t;
                        }
                        catch (Exception ex)
                        {
                            logger.LogError("Error reading template {Filename}: {Message}", fileName, ex.Message);
                            return null;
                        }
                    }) is T template)
                    {
                        yield return template;
                    }
                }
            }
        }

        /// <summary>
        /// Stops all watchers and forgets the roots; the template cache is left as is.
        /// </summary>
        public void Dispose()
        {
            foreach (var watcher in _watchers.Values)
            {
                watcher.Watcher.Dispose();
            }
            _watchers.Clear();
        }

        /// <summary>
        /// A value type, so it is stored and copied by value in the dictionary.
        /// </summary>
        struct TemplateFolder
        {
            public bool IsCustom;
            public FileSystemWatcher Watcher;
        }
    }

    /// <summary>
    /// Front for the template stores and the plugin manager, plus static helpers that build
    /// provisioning links from phone-system parameters.
    /// </summary>
    public sealed class TemplatesFactory : ITemplatesFactory
    {
        private readonly IPhoneSystem _psRoot;

        readonly ILogger<TemplatesFactory> logger;

        readonly IFxsTemplates _fxsTemplates;
        readonly IGatewayTemplates _gatewayTemplates;
        readonly IMessagingTemplates _messagingTemplates;
        readonly IVoipProviders _voipProviders;
        readonly IPhoneTemplates _phoneTemplateMap;
        readonly IPluginManager _pluginManager;

        public TemplatesFactory(IPhoneSystem psRoot,
            ILogger<TemplatesFactory> logger,
            IPhoneTemplates phoneTemplates,
            IFxsTemplates fxsTemplates,
            IGatewayTemplates gatewayTemplates,
            IMessagingTemplates messagingTemplates,
            IPluginManager pluginManager,
            IVoipProviders voipProviders)
        {
            this.logger = logger;

            var datapath = PathUtils.GetAppDataInstancePath();
            // The same default template root that TemplateFolders watches.
            TemplateFolder = Path.Combine(datapath, "Data", "Http", "Templates");

            _phoneTemplateMap = phoneTemplates;
            _fxsTemplates = fxsTemplates;
            _gatewayTemplates = gatewayTemplates;
            _messagingTemplates = messagingTemplates;
            _voipProviders = voipProviders;
            _pluginManager = pluginManager;
            // Only the phone system is checked for null; the other dependencies are stored as
            // given.
            _psRoot = psRoot ?? throw new ArgumentNullException(nameof(psRoot));
        }

        public void RefreshPlugins() => _pluginManager.RefreshPlugins();
        public IList<Plugin> GetPlugins() => _pluginManager.GetPlugins();
        public string GetVersionFor(string file) => _pluginManager.GetVersionFor(file);

        public IEnumerable<VoipProviderTemplate> Providers => _voipProviders.Providers;

        public IEnumerable<PhoneTemplate> Phones => _phoneTemplateMap.Phones;

        public IEnumerable<GatewayTemplate> Gateways => _gatewayTemplates.Gateways;

        public System.Collections.Immutable.IImmutableDictionary<string, GatewayTemplate[]> GatewaysByBrand => _gatewayTemplates.GatewaysByBrand;

        public IEnumerable<MessagingTemplate> MessageTemplates => _messagingTemplates.MessageTemplates;

        public System.Collections.Immutable.IImmutableDictionary<string, MessagingTemplate[]> MessageTemplatesByCountry => _messagingTemplates.MessageTemplatesByCountry;

        public IEnumerable<FxsTemplate> Fxs => _fxsTemplates.Fxs;

        public System.Collections.Immutable.IImmutableDictionary<string, FxsTemplate[]> FxsByBrand => _fxsTemplates.FxsByBrand;

        /// <summary>
        /// For each registrar contact of the extension, finds the phone template and device, and
        /// reboots the phone when the caller's predicate says its MAC needs provisioning.
        /// </summary>
        public void Reprovision(Extension ext, Func<string, bool> provisionNeeded)
        {
            logger.LogTrace("Reprovisioning extension {Number}", ext.Number);

            // Contacts whose user agent starts with this fixed prefix (ordinal, case-sensitive)
            // are never rebooted here.
            var registrarContacts = ext.GetRegistrarContactsEx().Where(x => !x.UserAgent.StartsWith("BRIVOLIA", StringComparison.Ordinal));

            foreach (var item in registrarContacts)
            {
                // No extension is passed, so the lookup relies on the registrar record alone.
                PhoneTemplate pt = _phoneTemplateMap.GetTemplateFor(item, null, out PhoneDevice pd);
                if (pt == null || pd == null)
                {
                    // A contact without a template or device is logged and skipped, and the
                    // remaining contacts are still processed.
                    logger.LogWarning("Can't find a template for {Registrar}", item);
                    continue;
                }
                if (provisionNeeded.Invoke(pd.MAC))
                {
                    LocalPhoneDevice lpd = LocalPhoneDevice.GetPhoneDevice(pd);
                    logger.LogTrace("Reprovisioning {Registrar}", item);
                    SendReboot(pt, item, lpd, _psRoot);
                }
            }
        }

        /// <summary>
        /// Sends the "reboot-phone" command with the template's resync parameters, plus the contact
        /// and, for SBC devices, the proxy route.
        /// </summary>
        public void SendReboot(PhoneTemplate pt, RegistrarRecord reg, LocalPhoneDevice lpd, IPhoneSystem phoneSystem)
        {
            // Models without resync parameters cannot be rebooted this way; the call only logs a
            // warning.
            if (pt.ResyncPrms == null || pt.ResyncPrms.Count == 0)
            {
                logger.LogWarning("Reprovision in not supported for this model: {Name}", pt.Name);
                return;
            }
            // Copies the parameters so that adding contact and proxy never changes the template's
            // own dictionary.
            var prms = new Dictionary<string, string>(pt.ResyncPrms)
            {
                { "contact", reg.Contact }
            };
            // An SBC device gets its registrar route as the proxy; an empty route adds no proxy
            // entry.
            if (lpd.ProvisionType == ProvType.SBC)
            {
                var route = reg["route"];
                if (!string.IsNullOrEmpty(route))
                    prms.Add("proxy", route);
            }
            // The command result is discarded.
            _ = phoneSystem.InvokeCommand("reboot-phone", prms);
        }

        /// <summary>
        /// True only when the parameter is exactly "1"; a null or any other value gives false.
        /// </summary>
        public static bool UseLocalRps(IPhoneSystem root)
        {
            return root.GetParameterValue("RPS_LOCAL") == "1";
        }

        /// <summary>
        /// Picks the base provisioning URL for a local or remote device, preferring the secure
        /// parameter when SSL is allowed, and returns "" when no usable link is configured.
        /// </summary>
        public static string GetProvLink(IPhoneSystem root, ProvType provType, bool allowSsl, string selectedLocalIp = null)
        {
            if (provType == ProvType.LocalLan)
            {
                if (allowSsl)
                {
                    // A null IP or one equal to the PBX public IP returns the secure local link
                    // unchanged.
                    if ((selectedLocalIp == null) || (selectedLocalIp == root.GetParameterValue(ParameterDefinitions.PbxPublicIp.Name)))
                        return root.GetRequiredParameterValue("PROVISIONING_LINK_LOCAL_SEC");
                    else if (selectedLocalIp == root.GetParameterValue(ParameterDefinitions.DefaultConfiguredPublicIP.Name))
                        return ReplaceIp(root.GetRequiredParameterValue("PROVISIONING_LINK_LOCAL_SEC"), selectedLocalIp);
                }
                // Non-secure local link with its host swapped for selectedLocalIp, or unchanged
                // when no IP is given.
                var local = root.GetRequiredParameterValue("PROVISIONING_LINK_LOCAL");
                if (!string.IsNullOrEmpty(local))
                    return ReplaceIp(local, selectedLocalIp);
            }
            else
            {
                // Every type other than LocalLan is treated as remote; the selected local IP is
                // ignored here.
                string external = null;
                if (allowSsl)
                {
                    external = root.GetRequiredParameterValue("PROVISIONING_LINK_EXT_SEC");
                }
                // An empty secure external link, or SSL not allowed, falls back to the plain
                // external link.
                if (string.IsNullOrEmpty(external))
                {
                    external = root.GetRequiredParameterValue("PROVISIONING_LINK_EXT");
                }
                if (!string.IsNullOrEmpty(external))
                    return external;
            }

            return "";
        }

        private static string ReplaceIp(string link, string ip)
        {
            if (string.IsNullOrEmpty(ip))
                return link;
            var ub = new UriBuilder(link)
            {
                Host = ip
            };
            return ub.Uri.ToString();
        }

        /// <summary>
        /// Adds eight placeholders named prefix plus part, e.g. "%%PROVLINKLOCAL.HOST%%";
        /// Dictionary.Add throws if a key already exists, so each prefix can be used once per
        /// dictionary.
        /// </summary>
        private static void ReplaceLinkParts(Dictionary<string, string> args, string linksrc, string link)
        {
            var uri = new Uri(link);

            args.Add(linksrc + "PROTOCOL%%", uri.Scheme);
            args.Add(linksrc + "HOST%%", uri.Host);
            args.Add(linksrc + "PORT%%", uri.Port.ToString());
            args.Add(linksrc + "PATH%%", uri.AbsolutePath);
            // The numeric codes depend only on whether the scheme is http: http gives 1, 1, 2 and
            // 0 for these four keys, and any other scheme gives 2, 3, 3 and 1.
            args.Add(linksrc + "GS_PROTO%%", uri.Scheme == Uri.UriSchemeHttp ? "1" : "2");
            args.Add(linksrc + "GS_PROTO_PHB%%", uri.Scheme == Uri.UriSchemeHttp ? "1" : "3");
            args.Add(linksrc + "GSC_PROTO_PHB%%", uri.Scheme == Uri.UriSchemeHttp ? "2" : "3");
            args.Add(linksrc + "INT_PROTO%%", uri.Scheme == Uri.UriSchemeHttp ? "0" : "1");
        }

        public static string UriCombine(string baseuri, string relative)
        {
            if (!baseuri.EndsWith('/'))
            {
                baseuri += "/";
            }
            if (Uri.TryCreate(new Uri(baseuri), relative, out Uri uri))
            {
                return uri.ToString();
            }
            // When the relative part cannot form a URI, the two strings are joined as a path
            // instead.
            return Path.Combine(baseuri, relative);
        }

        /// <summary>
        /// Applies the direct replacements, then passes the collected placeholder map to
        /// ParamsReplacer.Replace to fill the rest.
        /// </summary>
        public static System.Text.StringBuilder SetProvLinks(IPhoneSystem root, System.Text.StringBuilder contents, ProvType provType, bool allowSsl, string selectedLocalIp, string secret)
        {
            var args = new Dictionary<string, string>();
            contents = SetProvLinks(args, root, contents, provType, allowSsl, selectedLocalIp, secret);
            contents = ParamsReplacer.Replace(contents, args);

            return contents;
        }

        /// <summary>
        /// Fills args with link placeholders and replaces fixed link patterns in contents directly;
        /// args must not already hold these keys.
        /// </summary>
        public static System.Text.StringBuilder SetProvLinks(Dictionary<string, string> args, IPhoneSystem root, System.Text.StringBuilder contents, ProvType provType, bool allowSsl, string selectedLocalIp, string secret)
        {
            // An explicit secret takes precedence; otherwise the provisioning folder parameter is
            // used, which is "" when unset.
            string provSecret;
            if (!string.IsNullOrEmpty(secret))
            {
                // If the secret is explicitly given, use it
                provSecret = secret;
            }
            else
            {
                provSecret = GetProvSubDir(root);
            }

            // The main link follows the requested type and SSL choice, while the others are
            // computed for every case so that templates can reference any of them.
            string link = UriCombine(GetProvLink(root, provType, allowSsl, selectedLocalIp), provSecret);
            string localProvLink = UriCombine(GetProvLink(root, ProvType.LocalLan, allowSsl, selectedLocalIp), provSecret);
            // Remote links always ignore the selected local IP, since GetProvLink uses it only for
            // LocalLan.
            string remoteProvLink = UriCombine(GetProvLink(root, ProvType.RemoteExt, allowSsl, null), provSecret);
            // The 80 variants force SSL off and the 443 or Secure variants force it on, whatever
            // allowSsl says.
            string localProvLink80 = UriCombine(GetProvLink(root, ProvType.LocalLan, false, selectedLocalIp), provSecret);
            string localProvLink443 = UriCombine(GetProvLink(root, ProvType.LocalLan, true, selectedLocalIp), provSecret);
            string remoteProvLink80 = UriCombine(GetProvLink(root, ProvType.RemoteExt, false, null), provSecret);
            string remoteProvLinkSecure = UriCombine(GetProvLink(root, ProvType.RemoteExt, true, null), provSecret);

            // Replaced right away in contents rather than through args.
            contents = contents.Replace("%%PROVLINK%%", link);

            args.Add("%%PROVLINKLOCAL%%", localProvLink);
            ReplaceLinkParts(args, "%%PROVLINKLOCAL.", localProvLink);

            args.Add("%%PROVLINKLOCALSEC%%", localProvLink443);
            args.Add("%%PROVLINKEXT%%", remoteProvLink80);
            args.Add("%%PROVLINKEXTSEC%%", remoteProvLinkSecure);

            ReplaceLinkParts(args, "%%PROVLINK.", link);
            ReplaceLinkParts(args, "%%PROVLINKLOCALSEC.", localProvLink443);
            ReplaceLinkParts(args, "%%PROVLINKEXT.", remoteProvLink80);
            ReplaceLinkParts(args, "%%PROVLINKEXTSEC.", remoteProvLinkSecure);

#pragma warning disable MA0110
            // The full patterns that include a scheme are replaced before the bare host:port
            // pattern below, because that pattern is a suffix of each of them; in the other order
            // the scheme text would stay in front of the inserted link.
            contents = contents.Replace("%%http_type%%://%%pbx_ip%%:%%pbx_http_port%%/provisioning/%%PROVSUBDIR%%", localProvLink);

            contents = contents.Replace("http://%%pbx_ip%%:%%pbx_http_port%%/provisioning/%%PROVSUBDIR%%", localProvLink80);
            contents = contents.Replace("https://%%pbx_ip%%:%%pbx_http_port%%/provisioning/%%PROVSUBDIR%%", localProvLink443);

            contents = contents.Replace("%%http_type%%://%%param::PBXPUBLICIP%%:%%pbx_http_port%%/provisioning/%%PROVSUBDIR%%", remoteProvLink);

            contents = contents.Replace("http://%%param::PBXPUBLICIP%%:%%pbx_http_port%%/provisioning/%%PROVSUBDIR%%", remoteProvLink80);
            contents = contents.Replace("https://%%param::PBXPUBLICIP%%:%%pbx_http_port%%/provisioning/%%PROVSUBDIR%%", remoteProvLinkSecure);

            contents = contents.Replace("%%pbx_ip%%:%%pbx_http_port%%/provisioning/%%PROVSUBDIR%%", localProvLink80.Substring(("http://").Length));
#pragma warning restore MA0110

            return contents;
        }

        /// <summary>
        /// Never null: a missing parameter gives "".
        /// </summary>
        public static string GetProvSubDir(IPhoneSystem root)
        {
            return root.GetParameterValue("PROVISIONING_FOLDER") ?? "";
        }

        /// <summary>
        /// Reads the flag that SetSecureProvisioning writes as "1" or "0"; any value other than "1"
        /// counts as off.
        /// </summary>
        public static bool IsSecureProvisioning(IPhoneSystem root)
        {
            return root.GetParameterValue("USE_PROV_SECRET") == "1";
        }
        public static void SetSecureProvisioning(IPhoneSystem root, bool value)
        {
            root.SetParameter("USE_PROV_SECRET", value ? "1" : "0");
        }
        /// <summary>
        /// Default template root, set once in the constructor.
        /// </summary>
        public string TemplateFolder { get; }

        /// <summary>Phone templates of TemplatesFactory</summary>
        public IEnumerable<PhoneTemplate> TemplateFiles => _phoneTemplateMap.TemplateFiles;

        /// <summary>
        /// Checks if the user agent is allowed
        /// </summary>
        public bool IsFxsUserAgentAllowed(FxsTemplate fxsTemplate, string model)
        {
            return this._fxsTemplates.IsFxsUserAgentAllowed(fxsTemplate, model);
        }

        public FxsTemplate? GetFxsTemplate(string brand, string model)
        {
            return this._fxsTemplates.GetFxsTemplate(brand, model);
        }

        public PhoneTemplate GetTemplateFor(RegistrarRecord registrar, Extension ext, out PhoneDevice device)
        {
            return _phoneTemplateMap.GetTemplateFor(registrar, ext, out device);
        }
    }

    /// <summary>
    /// Metadata for one template variable: the constructor reads the title and prompt, and derived
    /// classes call LoadOption to read the option attributes.
    /// </summary>
    public abstract class TemplateVariable
    {
        public string Name { get; private set; }
        public string Title { get; private set; }
        public string Prompt { get; private set; }
        public string Option { get; protected set; }
        public string OptionType { get; protected set; }
        public bool Secure { get; protected set; }
        public string Validation { get; protected set; }
        public string DefaultValue { get; protected set; }
        public string Pattern { get; protected set; }
        public bool? Required { get; protected set; }
        public int? MaxLength { get; protected set; }
        public int? MinLength { get; protected set; }
        public string Value { get; protected set; }

        /// <summary>
        /// Missing title or info elements become empty strings rather than null.
        /// </summary>
        public TemplateVariable(string name, XElement xmlVar)
        {
            Name = name;
            var title = xmlVar.Element("title");
            var prompt = xmlVar.Element("info");

            Title = title?.Value ?? "";
            Prompt = prompt?.Value ?? "";
        }

        /// <summary>
        /// Reads only the first option element; with none, every option property keeps its default
        /// (null, false or unset).
        /// </summary>
        protected virtual void LoadOption(XElement xmlVar)
        {
            var info = xmlVar.Elements("option").FirstOrDefault();
            if (info != null)
            {
                Option = info.Attribute("name")?.Value;
                OptionType = info.Attribute("type")?.Value;
                Validation = info.Attribute("validation")?.Value;
                DefaultValue = info.Attribute("defaultvalue")?.Value;
                Value = info.Value;

                // bool.TryParse accepts only "true" or "false" in any letter case, so a missing or
                // other value leaves Required null and Secure false.
                if (bool.TryParse(info.Attribute("required")?.Value, out bool req))
                {
                    Required = req;
                }

                if (bool.TryParse(info.Attribute("secure")?.Value, out bool sec))
                {
                    Secure = sec;
                }

                // MaxLength and MinLength stay null when the attribute is absent or not an
                // integer.
                if (int.TryParse(info.Attribute("maxlength")?.Value, out int len))
                {
                    MaxLength = len;
                }

                var pattern = info.Attribute("pattern")?.Value;
                // An empty pattern attribute is treated as no pattern, leaving Pattern null.
                if (pattern != null && !string.IsNullOrEmpty(pattern))
                {
                    Pattern = pattern;
                }

                if (int.TryParse(info.Attribute("minlength")?.Value, out int minLen))
                {
                    MinLength = minLen;
                }
            }
        }
    }
}
