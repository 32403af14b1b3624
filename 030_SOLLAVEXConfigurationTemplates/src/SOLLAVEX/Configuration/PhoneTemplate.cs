/*
 * Parses a phone provisioning template XML into lookup tables and exposes them as properties for
 * provisioning. The LoadFromXml override fills PhoneTemplate's fields by reading the header
 * sections one after another. CreatePhoneTemplForModel then makes per-model variants that keep a
 * reference to the loaded template and read almost every property through it, so the template's
 * tables are shared by all its variants. MulticastGroups holds the optional multicast ring group
 * settings. GetDeviceConfig reopens the template file on disk to return one device configuration
 * body by its index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using SOLLAVEX.Configuration.Templates;
using GenericUtilsNet;
using System.Xml;
using System.Xml.Linq;

namespace SOLLAVEX.Configuration
{
	namespace Templates
	{
		/// <summary>
		/// Holds the multicast ring group settings; Existed stays false and the defaults stay in
		/// place until Load receives a non-null element.
		/// </summary>
		public class MulticastGroups
		{
			public bool Existed { get; private set; }
			internal void Load(XElement root)
			{
				if (root == null)
				{
					return;
				}

				// Existed is set as soon as the element is present, even when none of its
				// attributes or children are given.
				Existed = true;
				// no such XML element will be provided for templates without multicast ringtone groups
                if (int.TryParse(root.Attribute("maxgroupcount")?.Value ?? "5", out int mgc))
				{
					// A missing maxgroupcount attribute parses the literal "5", and an unparseable
					// value leaves MaxGroupCount at its initial 5.
					MaxGroupCount = mgc;
				}
				BlankValue = root.Attribute("blankvalue")?.Value ?? "";
				Enabled.Load(root.Element("multicastrg"));
			}
			public BoolOption Enabled { get; } = new BoolOption();
			public int MaxGroupCount { get; private set; } = 5;
			public string BlankValue { get; private set; } = "";
		}
		/// <summary>
		/// A template loaded from a file has a null _parent and owns its data; a model variant has
		/// _parent set, and most properties below return the parent's value through the
		/// null-conditional chain.
		/// </summary>
		public class PhoneTemplate : Template
		{
			private readonly string _fullPathFilename;
			private readonly PhoneTemplate _parent;
			private Dictionary<string, string> _modelMap;
			private Dictionary<string, ModelInfo> _modelInfos;
			private Dictionary<string, string> _RebootPrms;
			private Dictionary<string, string> _ResyncPrms;
			private Dictionary<string, string>[] _DeviceConfigFilenameTemplate;
			private bool _HasDeviceConfigDataStream;
			private Dictionary<string, TimeZoneData> _timeZoneDict;
			private string _defaultQueueRingTone;
			private string _timeZonePrmName;
			private string[] _allowedNetConfigs;
			private bool _rpsEnabled;
			private StringPair _dstEnDsbValues;
			private string _dstVarName;
			private Dictionary<string, string> _firmwarePrm;
			private bool _allowChangeWebPassword;
			private bool _allowSSLProvisioning;
			private bool _isObsolete;
			private bool _hotDeskingAllowed;
			private int _maxQueueCustomRingTones;
			private CodecSet _codecSet;

			/// <summary>
			/// Fills options with one list of name/text pairs per option value. For example, an
			/// option element with value "r1" that has a child with name "X" and text "v" gives
			/// options["r1"] = [("X","v")].
			/// </summary>
			private static void LoadOptionsWithItems(XDocument doc, string path, Dictionary<string, List<StringPair>> options, ref string defaultValue)
			{
				XElement node = doc.Root.SelectSingleNode(path);
				if (node != null && node.HasElements)
				{
                    // defaultValue changes only when the section exists and has children; it
                    // becomes null if the default attribute is absent.
                    defaultValue = node.Attribute("default")?.Value;
					foreach (XElement opNode in node.Elements())
					{
						if (opNode.NodeType != XmlNodeType.Comment)
						{
							if (opNode.HasAttributes && opNode.Attribute("value") != null)
							{
								// A repeated value attribute adds to the existing list instead of
								// replacing it.
								if (!options.ContainsKey(opNode.Attribute("value").Value))
								{
									options[opNode.Attribute("value").Value] = new List<StringPair>();
								}
								foreach (XElement innerNode in opNode.Elements())
								{
									if (innerNode.NodeType != XmlNodeType.Comment)
									{
										if (innerNode.Attribute("name") != null)
										{
											options[opNode.Attribute("value").Value].Add(new StringPair(innerNode.Attribute("name").Value, innerNode.Value));
										}
									}
								}

							}
						}
					}
				}
			}
			/// <summary>
			/// The caller must ensure the value attribute exists, because it is read without a null
			/// check. Variables stays unset when the option has no child elements.
			/// </summary>
			internal static TimeZoneData ReadTimeZoneData(string name, XElement option)
			{
				TimeZoneData data = new TimeZoneData()
				{
					Name = name,
					Value = option.Attribute("value").Value
				};
				if (option.Attribute("id") != null)
				{
					data.Id = option.Attribute("id").Value;
				}
				if (option.Attribute("zone") != null)
				{
					data.Zone = option.Attribute("zone").Value;
				}
				if (option.HasElements)
				{
					data.Variables = new Dictionary<string, string>();
					foreach (XElement varEl in option.Elements())
					{
						if (varEl.HasAttributes && varEl.Attribute("name") != null)
						{
							// Children with no name attribute are skipped, and a repeated name
							// keeps the last text.
							data.Variables[varEl.Attribute("name").Value] = varEl.Value;
						}
					}
				}
				return data;
			}
			private void LoadTimeZones(XDocument doc)
			{
				var node = doc.Root.SelectSingleNode("header/timezoneParams");
				if (node == null)
				{
					return;
				}
				if (node.Attribute("param") != null)
				{
					// The parameter name is stored upper-cased, so it matches regardless of the
					// case used in the template.
					_timeZonePrmName = node.Attribute("param").Value.ToUpperInvariant();
				}

				if (!node.HasElements)
				{
					return;
				}

				_timeZoneDict = new Dictionary<string, TimeZoneData>();
				foreach (XElement opNode in node.Elements().Where(x => x.NodeType != XmlNodeType.Comment))
				{
					if (opNode.Attribute("value") != null)
					{
						// The display name is the displaytext attribute or, failing that, the
						// element text; a repeated name overwrites the earlier entry.
						string name = opNode.Attribute("displaytext")?.Value ?? opNode.Value;
						_timeZoneDict[name] = ReadTimeZoneData(name, opNode);
					}
				}
			}
			/// <summary>
			/// The variant takes this template as its parent, so ua must be a key of ModelInfos or
			/// the constructor throws.
			/// </summary>
			public PhoneTemplate CreatePhoneTemplForModel(string model, string ua)
			{
				return new PhoneTemplate(this, model, ua);
			}
			private void LoadAllowedNetwConfigs(XDocument doc)
			{
				// Each flag is true only when the element text is exactly "1"; a missing element
				// gives false.
				_rpsEnabled = doc.Root.SelectSingleNode("header/rps")?.Value == "1";
				_hotDeskingAllowed = doc.Root.SelectSingleNode("header/hotdesking")?.Value == "1";
				// Only children whose text is exactly "1" are kept, each giving its value
				// attribute, which is null where that attribute is missing; with no
				// AllowedNetworkConfig element the result is an empty array.
				_allowedNetConfigs = doc.Root.SelectSingleNode("header/AllowedNetworkConfig")?.Elements().Where(opNode => opNode.NodeType == XmlNodeType.Element && opNode.Value == "1").Select(opNode => opNode.Attribute("value")?.Value).ToArray() ?? Array.Empty<string>();
			}
			private readonly Dictionary<BLFType, Dictionary<string, string>> _blfTypeToBlfValues = new Dictionary<BLFType, Dictionary<string, string>>();
			private readonly List<BLFType> _supportedBlfTypes = new List<BLFType>();
			private void LoadBlfValues(XDocument doc)
			{
				ReadBlfValues(doc, "blftype/linekey", BLFType.Line);
				ReadBlfValues(doc, "blftype/extension", BLFType.BLF);
				ReadBlfValues(doc, "blftype/speeddial", BLFType.SpeedDial);
				ReadBlfValues(doc, "blftype/customspeeddial", BLFType.CustomSpeedDial);
				ReadBlfValues(doc, "blftype/queuelogin", BLFType.QueueLogin);
				ReadBlfValues(doc, "blftype/profilestatus", BLFType.ProfileStatus);
				ReadBlfValues(doc, "blftype/parkextension", BLFType.SharedParking);
			}
			private void ReadBlfValues(XDocument doc, string path, BLFType blfType)
			{
				XElement blfEl = doc.Root.SelectSingleNode(path);
				if (blfEl != null)
				{
					// A key type counts as supported unless enabled is exactly "false"
					// (case-sensitive), but its values are stored either way.
					if (blfEl.Attribute("enabled")?.Value != "false")
					{
						_supportedBlfTypes.Add(blfType);
					}
					Dictionary<string, string> dict = _blfTypeToBlfValues[blfType] = new Dictionary<string, string>();
					foreach (XElement child in blfEl.Elements())
					{
						if (child.NodeType != XmlNodeType.Comment)
						{
							// Values are keyed by child element name and trimmed, and a repeated
							// child name keeps the last value.
							dict[child.Name.LocalName] = child.Value.Trim();
						}
					}
				}
			}

			private readonly Dictionary<string, List<StringPair>> _langNameToVars = new Dictionary<string, List<StringPair>>();
			private readonly Dictionary<string, List<StringPair>> _ringTones = new Dictionary<string, List<StringPair>>();
			private readonly Dictionary<string, List<StringPair>> _dateFormats = new Dictionary<string, List<StringPair>>();
			private readonly Dictionary<string, List<StringPair>> _timeFormats = new Dictionary<string, List<StringPair>>();
			private readonly Dictionary<string, List<StringPair>> _powerLed = new Dictionary<string, List<StringPair>>();
			private readonly Dictionary<string, List<StringPair>> _backlight = new Dictionary<string, List<StringPair>>();
			private readonly Dictionary<string, List<StringPair>> _screenSaver = new Dictionary<string, List<StringPair>>();
			private readonly Dictionary<string, List<StringPair>> _srtp = new Dictionary<string, List<StringPair>>();
			private readonly Dictionary<string, List<StringPair>> _queueRingTones = new Dictionary<string, List<StringPair>>();
			private TemplateType _templateType = TemplateType.Unknown;
			private readonly XferTypeData _xferType = new XferTypeData();
			private readonly List<BaseOption> _vlanOptions = new List<BaseOption>();
			private readonly List<BaseOption> _lldpOptions = new List<BaseOption>();
			private readonly MulticastGroups _multicastGroups = new MulticastGroups();

            /// <summary>
            /// Each of the three dictionaries is keyed by child element name and stays null when
            /// its section is missing or empty.
            /// </summary>
            private void LoadResyncFirmwarePrms(XDocument doc)
            {
                var rebootPrmsNode = doc.Root.SelectSingleNode("header/rebootParams");
                if (rebootPrmsNode != null && rebootPrmsNode.HasElements)
                {
                    _RebootPrms = new Dictionary<string, string>();

                    foreach (XElement child in rebootPrmsNode.Elements())
                    {
                        _RebootPrms[child.Name.LocalName] = child.Value;
                    }
                }

				var resyncPrmsNode = doc.Root.SelectSingleNode("header/resyncParams");
				if (resyncPrmsNode != null && resyncPrmsNode.HasElements)
				{
					_ResyncPrms = new Dictionary<string, string>();

					foreach (XElement child in resyncPrmsNode.Elements())
					{
						_ResyncPrms[child.Name.LocalName] = child.Value;
					}
				}

				var firmwarePrmsNode = doc.Root.SelectSingleNode("header/firmwareParams");
				if (firmwarePrmsNode != null && firmwarePrmsNode.HasElements)
				{
					_firmwarePrm = new Dictionary<string, string>();

					foreach (XElement child in firmwarePrmsNode.Elements())
					{
						_firmwarePrm[child.Name.LocalName] = child.Value;
					}
				}
			}

			public PhoneTemplate(IPhoneSystem ps, string filename, XDocument doc, string fullPathFilename) : base(ps, filename, doc)
			{
                // The path is kept so GetDeviceConfig can reread the file later.
                _fullPathFilename = fullPathFilename;
                LoadFromXml(doc);
            }

			private PhoneTemplate(PhoneTemplate templToCopy, string model, string ua) : base(templToCopy)
			{
				_phonesystem = templToCopy._phonesystem;
				// _parent must be set before ModelInfos is read on the next lines, because
				// ModelInfos resolves through it to the parent's loaded table.
				_parent = templToCopy;
				_userAgent = ua;
				_name = model;
				// A template file "base" with model "M1" gives the variant filename "base_M1".
				_templateFilename = templToCopy.TemplateFilename + "_" + model;

				ModelInformation = ModelInfos[ua];
			}

			// same attribute for all template variants
			internal XferTypeData XferType => _parent?._xferType ?? _xferType;
			public bool XferTypeEnabled => _parent?.XferTypeEnabled ?? _xferType.Enabled;
			public int MaxQueueCustomRingTones => _parent?.MaxQueueCustomRingTones ?? _maxQueueCustomRingTones;
			public ModelInfo ModelInformation { get; }
			public bool IsObsolete => _parent?.IsObsolete ?? _isObsolete;
			public TemplateType TemplateType => _parent?.TemplateType ?? _templateType;
			public Dictionary<string, string>[] DeviceConfigFilenameTemplate => _parent?.DeviceConfigFilenameTemplate ?? _DeviceConfigFilenameTemplate;
            public bool RpsEnabled => _parent?.RpsEnabled ?? _rpsEnabled;
			/// <summary>
			/// CanBeSBC is per model, so it comes from ModelInformation rather than the parent; it
			/// is false on the loaded template itself, where ModelInformation is never set.
			/// </summary>
			public bool CanBeSBC => ModelInformation?.CanBeSBC ?? false;

            public bool HotDeskingAllowed => _parent?.HotDeskingAllowed ?? _hotDeskingAllowed;
			/// <summary>
			/// This is null on the loaded template and the parent's filename on a variant.
			/// </summary>
			public string ActualFileName => _parent?.TemplateFilename;
			public Dictionary<string, string> RebootPrms => _parent?.RebootPrms ?? _RebootPrms;
			public Dictionary<string, string> ResyncPrms => _parent?.ResyncPrms ?? _ResyncPrms;
			/// <summary>
			/// Builds a new display name to value dictionary on each call, or returns null when no
			/// time zones were loaded.
			/// </summary>
			public IDictionary<string, string> TimeZoneDict => TimeZones?.ToDictionary(x => x.Key, y => y.Value.Value);
			public IDictionary<string, TimeZoneData> TimeZones => _parent?.TimeZones ?? _timeZoneDict;
			public Dictionary<string, List<StringPair>> LangNameToVars => _parent?.LangNameToVars ?? _langNameToVars;
			public Dictionary<string, List<StringPair>> RingTones => _parent?.RingTones ?? _ringTones;
			public Dictionary<string, List<StringPair>> QueueRingTones => _parent?.QueueRingTones ?? _queueRingTones;
			public string DefaultQueueRingTone => _parent?.DefaultQueueRingTone ?? _defaultQueueRingTone;
			public Dictionary<string, List<StringPair>> DateFormats => _parent?.DateFormats ?? _dateFormats;
			public Dictionary<string, List<StringPair>> TimeFormats => _parent?.TimeFormats ?? _timeFormats;
			public Dictionary<string, List<StringPair>> PowerLed => _parent?.PowerLed ?? _powerLed;
			public Dictionary<string, List<StringPair>> Backlight => _parent?.Backlight ?? _backlight;
			public Dictionary<string, List<StringPair>> ScreenSaver => _parent?.ScreenSaver ?? _screenSaver;
			public Dictionary<string, List<StringPair>> Srtp => _parent?.Srtp ?? _srtp;
			public Dictionary<string, string> FirmwarePrms => _parent?.FirmwarePrms ?? _firmwarePrm;
			public Dictionary<string, List<CodecPriority>> CodecPrToCodecs => _parent?.CodecPrToCodecs ?? _codecSet?.CodecPrToCodecs;
			public CodecSet Codecs => _parent?.Codecs ?? _codecSet;
			public string[] AllowedNetConfigs => _parent?.AllowedNetConfigs ?? _allowedNetConfigs;
			public bool AllowChangeWebPassword => _parent?.AllowChangeWebPassword ?? _allowChangeWebPassword;
			public bool AllowSslProvisioning => _parent?.AllowSslProvisioning ?? _allowSSLProvisioning;
			/// <summary>
			/// The values come from the user agent to model map, so a model listed under two user
			/// agents appears twice.
			/// </summary>
			public string[] Models => ModelMapping?.Values.ToArray();
			public Dictionary<string, string> ModelMapping => _parent?.ModelMapping ?? _modelMap;
			public Dictionary<string, ModelInfo> ModelInfos => _parent?.ModelInfos ?? _modelInfos;
			public string TimeZonePrmName => _parent?.TimeZonePrmName ?? _timeZonePrmName;
			public Dictionary<BLFType, Dictionary<string, string>> BLFTypeToBlfValues => _parent?.BLFTypeToBlfValues ?? _blfTypeToBlfValues;
			public IEnumerable<BLFType> SupportedBlfTypes => _parent?.SupportedBlfTypes ?? _supportedBlfTypes;
			internal string DSTVarName => _parent?.DSTVarName ?? _dstVarName;
			internal StringPair DSTEnDsbValues => _parent?.DSTEnDsbValues ?? _dstEnDsbValues;
			/// <summary>
			/// Takes the first space-separated word of Name, so "Vendor Model" gives "Vendor".
			/// </summary>
			public string Vendor => Name.Split(' ')[0];
			public IEnumerable<BaseOption> DynamicOptions => _parent?.DynamicOptions ?? _vlanOptions;
			public IEnumerable<BaseOption> LldpOptions => _parent?.LldpOptions ?? _lldpOptions;
			public MulticastGroups MulticastGroups => _parent?.MulticastGroups ?? _multicastGroups;
			public string GetInterfaceLink(string ip, string phonePassword)
			{
				// Both placeholders are replaced literally; with no model information the result
				// is null.
				return ModelInformation?.InterfaceLink?.Replace("%%PHONE_IP%%", ip).Replace("%%PHONE_WEB_PASSWORD%%", phonePassword);
			}
			/// <summary>
			/// fileIndex counts the first deviceconfig of each device when it has a filename
			/// attribute, in document order; an index outside that range throws.
			/// </summary>
			public string GetDeviceConfig(int fileIndex)
			{
				// A variant hands the call to its parent, because its own _fullPathFilename is
				// never assigned.
				if (_parent?._HasDeviceConfigDataStream == true)
				{
					return _parent.GetDeviceConfig(fileIndex);
				}
				else
				{
					using (var fstream = new FileStream(_fullPathFilename, FileMode.Open, FileAccess.Read))
					{
						return XDocument.Load(fstream).Root
							.Elements("data")
							.Elements("device")
							.Select(x => x.Element("deviceconfig"))
							.Where(x => x != null && x.Attribute("filename") != null).ToArray()[fileIndex].Value;
					}
				}
			}
			/// <summary>
			/// A header element is required, since its obsolete attribute is read without a null
			/// check; "1" or any casing of "true" marks the template obsolete.
			/// </summary>
			protected override void LoadFromXml(XDocument doc)
			{
				base.LoadFromXml(doc);
				string obs = doc.Root.SelectSingleNode("header").Attribute("obsolete")?.Value ?? "false";
				_isObsolete = obs.Equals("1") || obs.Equals("true", StringComparison.OrdinalIgnoreCase);

				string tt = (doc.Root.SelectSingleNode("header/templatetype")?.Value ?? "").ToLowerInvariant();
				// The type text is compared in lower case, and any other value leaves
				// _templateType unchanged.
				if (tt == "supported")
				{
					_templateType = TemplateType.Supported;
				}
				else if (tt == "preferred")
				{
					_templateType = TemplateType.Preferred;
				}
				else if (tt == "thirdparty")
				{
					_templateType = TemplateType.ThirdParty;
				}
				else if (tt == "deleted")
				{
					_templateType = TemplateType.Deleted;
				}

				IEnumerable<XElement> models = doc.Root.SelectNodes("header/models", "model");
				_xferType.Load(doc.Root.SelectSingleNode("header/xfertype"));

				XElement vlan = doc.Root.Element("header").Element("vlan");
				if (vlan != null)
				{
					foreach (XElement ele in vlan.Elements())
					{
						_vlanOptions.Add(BaseOption.Create(ele));
					}
				}

				XElement lldp = doc.Root.Element("header").Element("lldp");
				if (lldp != null)
				{
					foreach (XElement ele in lldp.Elements())
					{
						_lldpOptions.Add(BaseOption.Create(ele));
					}
				}

				// On a loaded template this property resolves to its own _multicastGroups because
				// _parent is null.
				MulticastGroups.Load(doc.Root.SelectSingleNode("multicastringgroup"));

				//link to the page that allows to reprovision a phone, in form http://phoneIP
				string defaultLink = doc.Root.SelectSingleNode("header/interfaceLink")?.Value?.Trim() ?? "http://%%PHONE_IP%%";
				// Both maps are keyed by user agent, which falls back to the model text when the
				// ua attribute is missing or empty; a repeated user agent keeps the last entry.
				_modelMap = new Dictionary<string, string>();
				_modelInfos = new Dictionary<string, ModelInfo>();
				if (models != null)
				{
					foreach (XElement el in models)
					{
						string model = el.Value;
						string linksForModel = el.Attribute("interfaceLink")?.Value;
						if (string.IsNullOrEmpty(linksForModel))
						{
							// A model without its own interfaceLink uses the header link, or the
							// placeholder default when the header has none.
							linksForModel = defaultLink;
						}

						string ua = el.Attribute("ua")?.Value;
						if (string.IsNullOrEmpty(ua))
						{
							ua = model;
						}

						_modelMap[ua] = model;

						string defaultLogo = el.Attribute("defaultlogo")?.Value;
						// If a logo or SBC attribute is missing or unparseable, TryParse leaves it
						// at 0 or false.
						UInt32.TryParse(el.Attribute("logowidth")?.Value, out UInt32 logowidth);
						UInt32.TryParse(el.Attribute("logoheight")?.Value, out UInt32 logoheight);
						Int32.TryParse(el.Attribute("logobitdepth")?.Value, out Int32 logobitdepth);
						Boolean.TryParse(el.Attribute("canbesbc")?.Value, out Boolean canBeSbc);
						_modelInfos[ua] = new ModelInfo()
						{
							UA = ua,
							URL = el.Attribute("url")?.Value,
							InterfaceLink = linksForModel,
							DefaultLogo = defaultLogo,
							LogoWidth = logowidth,
							LogoHeight = logoheight,
							BitDepth = logobitdepth,
							CanBeSBC = canBeSbc
						};
					}
				}

                LoadResyncFirmwarePrms(doc);

                // load parameter options
                string ignored = null;
				LoadOptionsWithItems(doc, "header/languages", _langNameToVars, ref ignored);
				LoadOptionsWithItems(doc, "header/ringtones", _ringTones, ref ignored);
				LoadOptionsWithItems(doc, "header/dateformat", _dateFormats, ref ignored);
				LoadOptionsWithItems(doc, "header/timeformat", _timeFormats, ref ignored);
				LoadOptionsWithItems(doc, "header/powerled", _powerLed, ref ignored);
				LoadOptionsWithItems(doc, "header/backlight", _backlight, ref ignored);
				LoadOptionsWithItems(doc, "header/screensaver", _screenSaver, ref ignored);
				LoadOptionsWithItems(doc, "header/srtp", _srtp, ref ignored);
                // Queue ring tones are the only options whose default attribute is kept; the other
                // sections write their default into a value that is then discarded.
                LoadOptionsWithItems(doc, "header/queueringtones", _queueRingTones, ref _defaultQueueRingTone);
                // A missing or unparseable maxcount leaves the limit at 0.
                int.TryParse(doc.Root.SelectSingleNode("header/queueringtones")?.Attribute("maxcount")?.Value, out _maxQueueCustomRingTones);

				XElement dstEl = doc.Root.SelectSingleNode("header/dst");
				if (dstEl != null)
				{
					// DST settings are taken only when variableName, enable and disable are all
					// present; otherwise both fields stay null.
					if (dstEl.HasAttributes && dstEl.Attribute("variableName") != null && dstEl.Attribute("enable") != null && dstEl.Attribute("disable") != null)
					{
						_dstVarName = dstEl.Attribute("variableName").Value;
						_dstEnDsbValues = new StringPair(dstEl.Attribute("enable").Value, dstEl.Attribute("disable").Value);
					}
				}

				LoadTimeZones(doc);
				_codecSet = new CodecSet(doc);

				LoadBlfValues(doc);
				LoadAllowedNetwConfigs(doc);

				var webPwCh = doc.Root.SelectSingleNode("header/AllowWebPasswordChange");
				_allowChangeWebPassword = false;
				if (webPwCh != null)
				{
					// Web password change is allowed only when the element text is exactly "1".
					_allowChangeWebPassword = webPwCh.Value.Equals("1");
				}

				var allowSslProv = doc.Root.SelectSingleNode("header/AllowSSLProvisioning");
				_allowSSLProvisioning = allowSslProv?.Value?.Equals("1") ?? false;

				// device configs
                List<XElement> devConfigEls = new List<XElement>();
                // Only the first deviceconfig under each device element is collected, and only
                // when it has a filename attribute.
                foreach (XElement node in doc.Root.Elements("data"))
                {
                    foreach (XElement deviceNode in node.Elements("device"))
                    {
                       XElement childNode = deviceNode.Element("deviceconfig");
                       if (childNode != null && childNode.Attribute("filename") != null)
                       {
                          devConfigEls.Add(childNode);
                       }
                    }
                }

				if (devConfigEls != null)
                {
                    // The array has one dictionary per collected deviceconfig, in document order,
                    // matching the indexes that GetDeviceConfig uses.
                    this._DeviceConfigFilenameTemplate = new Dictionary<string, string>[devConfigEls.Count];
                    _HasDeviceConfigDataStream = true;
                    int i = 0;
                    foreach (XElement devConfigEl in devConfigEls)
                    {
                        try
                        {
                            _DeviceConfigFilenameTemplate[i] = new Dictionary<string, string>();
                            string filenameEl = devConfigEl.Attribute("filename").Value;
                            // Key "d" holds the default filename. For example, filename "cfg" with
                            // a model entry named "M2" and filename "m2cfg" gives
                            // {"d":"cfg","M2":"m2cfg"}.
                            this._DeviceConfigFilenameTemplate[i]["d"] = filenameEl;
							var modelNodes = devConfigEl.SelectNodes("filename", "model");
							if (modelNodes != null)
							{
								foreach (XElement modelEl in modelNodes)
								{
									if (modelEl.HasAttributes)
									{
										if (modelEl.Attribute("name") != null && modelEl.Attribute("filename") != null)
										{
											// Model entries without both a name and a filename
											// attribute are ignored, and a repeated name keeps the
											// last filename.
											_DeviceConfigFilenameTemplate[i][modelEl.Attribute("name").Value] = modelEl.Attribute("filename").Value;
										}
									}
								}
							}
							i++;
						}
						catch
                        {

                        }
                    }
                }
			}
		}
	}
}
