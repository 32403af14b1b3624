/*
 * Holds one phone's provisioning settings and converts them to and from an XML string whose root
 * element is PhoneDevice. GetPhoneDevice parses the stored Settings text and runs
 * LoadProvSettings, LoadCodecs and LoadBlfs on a fresh instance. ToXml writes the root attributes,
 * child elements, multicast groups and options, then codecs and BLFs, and Save puts that string
 * back on the PhoneDevice. BLF lists go through static helpers, so the same element layout also
 * backs the shared BLF property of an extension. Dynamic and LLDP option values are kept as
 * strings keyed by option name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Linq;
using ExtensionUtils;
using GenericUtilsNet;

namespace SOLLAVEX.Configuration.Templates
{
    /// <summary>
    /// Instances come only from CreatePhoneDevice or GetPhoneDevice, because the constructor is
    /// private.
    /// </summary>
    public class LocalPhoneDevice
    {
        public const int MAX_BLF_LENGTH = 20480; //max length of BlfS attribute  (one blf entry about 100 bytes)
        /// <summary>
        /// ValidateBlfs uses this as the highest accepted BLF number, so valid numbers run from 1
        /// to 200.
        /// </summary>
        public const int MAX_BLF_NUMBER = 200; //max number of blfs in one phone
        /// <summary>
        /// These constants are the element and attribute names of the stored XML, and both the load
        /// and the save methods use them, so renaming one makes settings stored earlier unreadable.
        /// </summary>
        public const string BLFIDAttr = "ID";
        public const string BLFNoAttr = "BLFNo";
        public const string BLFNode = "BLF";
        public const string BLFsNode = "BLFS";
        public const string BlfTypeAttr = "BLFType";
        public const string BlfTypeAttrID = "BLFTypeID";
        public const string CodecNode = "Codec";
        public const string CodecsNode = "CodecsPriority";
        public const string CodecVarName = "PriorityVarName";
        public const string PayLoadAttrName = "payload";
        public const string FileNameNode = "FileNameNode";
        public const string PayLoadVarAttrName = "PayloadTypeName";
        public const string PhDevNode = "PhoneDevice";
        public const string Priority = "Priority";
        public const string TextAtt = "DisplayText";

        public string Firmware { get; set; }
        public string FirmwareLang { get; set; }
        public int LocalRTPPortEnd { get; set; }
        public int LocalRTPPortStart { get; set; }
        public int LocalSipPort { get; set; }
        public bool OwnBlfs { get; set; }
        public string PhoneLanguage { get; set; }
        public string TimeZone { get; set; }
        /// <summary>
        /// ToXml uses this value to decide whether it writes the local port attributes or the SBC
        /// attributes.
        /// </summary>
        public ProvType ProvisionType { get; set; }

        /// <summary>
        /// This is stored as the text of an ExtendedData child element, and only when it is not
        /// empty.
        /// </summary>
        public string? ProvisionExtendedData { get; set; }

        public string SbcName { get; set; }
        public string RemoteSpmHost { get; set; }
        public int RemoteSpmPort { get; set; }
        public XferTypeEnum XferType { get; set; }
        public string RingTone { get; set; }
        public string QueueRingTone { get; set; }

        public string DateFormat { get; set; }
        public string TimeFormat { get; set; }
        public string PowerLed { get; set; }
        public string Backlight { get; set; }
        public string ScreenSaver { get; set; }

        public string Srtp { get; set; }
        /// <summary>
        /// ToXml writes a null secret as an empty attribute, and GetSbcName turns that empty value
        /// back into null.
        /// </summary>
        public string Secret { get; set; }
        public bool IsSBC { get; set; }
        public bool RpsRemoved { get; set; }
        public string CustomLogoFile { get; set; }
        /// <summary>
        /// Only null counts as unset here; ToXml omits an empty name, so an empty name reads back
        /// as null after a save and reload.
        /// </summary>
        public bool IsCustomLogoSet => CustomLogoFile != null;

        /// <summary>
        /// Keys are option names and values may be null; ToXml writes a null value as an empty
        /// string.
        /// </summary>
        private readonly Dictionary<string, string> _dynamicOptions = new();
        private readonly Dictionary<string, string> _lldpOptions = new();

        /// <summary>
        /// Keys are queue values. Loading uses Add, so a queue that is repeated in stored XML
        /// throws instead of overwriting the earlier entry.
        /// </summary>
        public Dictionary<string, string> CustomQueueRingtones { get; set; } = new();

        /// <summary>
        /// Keys are BLF numbers. XmlToBlfs assigns by key, so when two entries share a number the
        /// later one wins.
        /// </summary>
        public Dictionary<string, BLF> BLFS { get; internal set; } = new();
        /// <summary>
        /// Keys are the Priority strings, so two codecs with the same priority keep only the last
        /// one read.
        /// </summary>
        public Dictionary<string, CodecPriority> Codecs { get; internal set; } = new();
        /// <summary>
        /// The property has no setter; Load clears this object and refills it in place.
        /// </summary>
        public MulticastGroupsSettings MulticastGroups { get; } = new();

        private LocalPhoneDevice()
        {
        }

        public static string GenerateSecret()
        {
            return GenerateSecret(PhoneSystem.Root);
        }

        /// <summary>
        /// Returns null when secure provisioning is off, otherwise a new password from
        /// PasswordGenerator. A null result is later saved as an empty Secret attribute.
        /// </summary>
        public static string GenerateSecret(IPhoneSystem phoneSystem)
        {
            if (!phoneSystem.IsSecureProvisioning())
                return null;

            return PasswordGenerator.GenerateRandomPassword(15, 15, (PasswordGenerationOptions) 0x02);
        }

        public static LocalPhoneDevice CreatePhoneDevice()
        {
            return new LocalPhoneDevice();
        }

        /// <summary>
        /// Fills the root-level settings and returns without changes when the document has no root.
        /// Numeric attributes use TryParse, so a missing or unparseable value leaves the property
        /// at its default; for example, LocalSipPort="abc" leaves 0 on a fresh instance.
        /// </summary>
        private void LoadProvSettings(XDocument doc)
        {
            var root = doc.Root;
            if (root == null)
                return;

            Secret = GenericUtilsNet.XmlExtensions.GetAttribute(root, "Secret");

            int tmp;
            if (int.TryParse(GenericUtilsNet.XmlExtensions.GetAttribute(root, "ProvType"), out tmp))
                ProvisionType = (ProvType)tmp;

            if (int.TryParse(GenericUtilsNet.XmlExtensions.GetAttribute(root, "LocalSipPort"), out tmp))
                LocalSipPort = tmp;

            if (int.TryParse(GenericUtilsNet.XmlExtensions.GetAttribute(root, "LocalRTPPortStart"), out tmp))
                LocalRTPPortStart = tmp;

            if (int.TryParse(GenericUtilsNet.XmlExtensions.GetAttribute(root, "LocalRTPPortEnd"), out tmp))
                LocalRTPPortEnd = tmp;

            SbcName = GenericUtilsNet.XmlExtensions.GetAttribute(root, "SbcName");
            // Both flags are true only for the exact text "1", matching the "1" and "0" that ToXml
            // writes.
            IsSBC = GenericUtilsNet.XmlExtensions.GetAttribute(root, "IsSbc") == "1";
            RpsRemoved = GenericUtilsNet.XmlExtensions.GetAttribute(root, "RpsRemoved") == "1";
            RemoteSpmHost = GenericUtilsNet.XmlExtensions.GetAttribute(root, "RemoteSpmHost");

            if (int.TryParse(GenericUtilsNet.XmlExtensions.GetAttribute(root, "RemoteSpmPort"), out tmp))
                RemoteSpmPort = tmp;

            PhoneLanguage = GenericUtilsNet.XmlExtensions.GetAttribute(root, "PhoneLanguage");
            Firmware = GenericUtilsNet.XmlExtensions.GetAttribute(root, "Firmware");
            FirmwareLang = GenericUtilsNet.XmlExtensions.GetAttribute(root, "FirmwareLang");
            TimeZone = GenericUtilsNet.XmlExtensions.GetAttribute(root, "TimeZone");
            ProvisionExtendedData = root.Element("ExtendedData")?.Value;

            // A missing XferType attribute falls back to BXfer. ToXml always writes the enum name,
            // which Enum.Parse reads back.
            XferType = Enum.Parse<XferTypeEnum>(root.Attribute("XferType")?.Value ??
                                                XferTypeEnum.BXfer.ToString());

            // These read the attribute directly, so a missing attribute gives null.
            RingTone = root.Attribute("RingTone")?.Value;
            QueueRingTone = root.Attribute("QueueRingTone")?.Value;

            DateFormat = root.Attribute("DateFormat")?.Value;
            TimeFormat = root.Attribute("TimeFormat")?.Value;
            PowerLed = root.Attribute("PowerLed")?.Value;
            Backlight = root.Attribute("Backlight")?.Value;
            ScreenSaver = root.Attribute("ScreenSaver")?.Value;
            Srtp = root.Attribute("Srtp")?.Value;
            CustomLogoFile = root.Attribute("CustomLogoFile")?.Value;

            // MulticastGroups.Load resets the enabled flag and the group list before it reads the
            // mcgroups element.
            MulticastGroups.Load(root);

            var customQueueRingTones = root.Element("CustomQueueRingTones")?.Elements("QueueRingTone");
            if (customQueueRingTones != null)
            {
                foreach (var customQueueRingtone in customQueueRingTones)
                {
                    CustomQueueRingtones.Add(customQueueRingtone.Attribute("queue").Value,
                        customQueueRingtone.Attribute("ringtone").Value);
                }
            }

            var dynamicOptions = root.Element("DynamicOptions")?.Elements("option");
            if (dynamicOptions is not null)
            {
                foreach (var option in dynamicOptions)
                {
                    // The indexer is used, so a repeated option name keeps the last value in
                    // document order.
                    _dynamicOptions[option.Attribute("name").Value] = option.Attribute("value").Value;
                }
            }

            var lldpOptions = root.Element("LldpOptions")?.Elements("option");
            if (lldpOptions is not null)
            {
                foreach (var option in lldpOptions)
                {
                    _lldpOptions[option.Attribute("name").Value] = option.Attribute("value").Value;
                }
            }
        }

        /// <summary>
        /// A null device gives null, and empty Settings give a default instance with empty
        /// collections. Otherwise all three loaders read the same parsed document, in the order of
        /// root settings, codecs and then BLFs.
        /// </summary>
        public static LocalPhoneDevice GetPhoneDevice(PhoneDevice pd)
        {
            if (pd is null)
            {
                return null;
            }

            if (string.IsNullOrEmpty(pd.Settings))
                return CreatePhoneDevice();

            var localPhoneDevice = CreatePhoneDevice();
            var doc = SafeXDocument.Parse(pd.Settings);
            localPhoneDevice.LoadProvSettings(doc);
            localPhoneDevice.LoadCodecs(doc);
            localPhoneDevice.LoadBlfs(doc);
            return localPhoneDevice;
        }

        /// <summary>
        /// Reads only the SbcName, IsSbc and Secret root attributes, without building a full
        /// object. Returns (null, false, null) for a null device or empty Settings. An empty Secret
        /// becomes null because ToXml writes a null secret as "".
        /// </summary>
        public static (string, bool, string) GetSbcName(PhoneDevice pd)
        {
            if (string.IsNullOrEmpty(pd?.Settings))
                return (null, false, null);

            var xmldoc = SafeXDocument.Parse(pd.Settings);
            var res = xmldoc?.Root?.GetAttribute("SbcName");
            var isSBC = xmldoc?.Root?.GetAttribute("IsSbc") == "1";
            var secret = xmldoc?.Root?.GetAttribute("Secret");
            if (secret == "")
                secret = null;

            return (res, isSBC, secret);
        }

        /// <summary>
        /// Checks the Number of every BLF value and stops at the first failure. For example, "0",
        /// "201" and "A1" each fail with a message that names the number, while "1" to "200" pass.
        /// The message is null on success.
        /// </summary>
        public static bool ValidateBlfs(Dictionary<string, BLF> blfs, [NotNullWhen(false)] out string message)
        {
            foreach (var blf in blfs.Values)
            {
                int blfNumber;
                if (!int.TryParse(blf.Number, out blfNumber) || (blfNumber > MAX_BLF_NUMBER) || (blfNumber < 1))
                {
                    message = blf.Number + " is not a valid blf number";
                    return false;
                }
            }

            message = null;
            return true;
        }

        /// <summary>
        /// Reads the BLF list stored in the extension's SHARED_BLFS property. A missing or empty
        /// property gives an empty dictionary, and so does any exception thrown while parsing or
        /// reading.
        /// </summary>
        public static Dictionary<string, BLF> LoadCommonBlfs(Extension ext)
        {
            try
            {
                var xmldoc = (XDocument) null;
                string propertyValue = ext.GetPropertyValue("SHARED_BLFS");
                if (!string.IsNullOrEmpty(propertyValue))
                    xmldoc = SafeXDocument.Parse(propertyValue);
                var Blfs = new Dictionary<string, BLF>();
                if (xmldoc != null)
                    XmlToBlfs(xmldoc, Blfs);
                return Blfs;
            }
            catch
            {
                return new Dictionary<string, BLF>();
            }
        }

        /// <summary>
        /// Wraps the BLFs in a PhoneDevice root with Version="1" and stores the unformatted XML in
        /// SHARED_BLFS; the OwnBlfs attribute is not written here. When save is false, the
        /// extension is changed in memory only and the caller must persist it.
        /// </summary>
        public static void SaveCommonBlfs(Extension ext, Dictionary<string, BLF> blfs, bool save)
        {
            var xmldoc = new XDocument();
            var element = new XElement(PhDevNode, new XAttribute("Version", "1"));
            xmldoc.Add(element);
            BlfsToXml(blfs, xmldoc);
            ext.SetProperty("SHARED_BLFS", xmldoc.ToString(SaveOptions.DisableFormatting), PropertyType.String,
                "Shared BLFs for this extension (used for all phones belong to this extension)");
            if (!save)
                return;
            ext.Save();
        }

        /// <summary>
        /// OwnBlfs is true only when the BLFS element carries OwnBlfs="1". The dictionary is
        /// cleared first, so the result holds only the BLFs from this document.
        /// </summary>
        private void LoadBlfs(XDocument doc)
        {
            OwnBlfs = doc.Root.Element(BLFsNode).GetAttribute("OwnBlfs") == "1";
            BLFS.Clear();
            XmlToBlfs(doc, BLFS);
        }

        /// <summary>
        /// Reads the BLF children of the BLFS element. An entry needs a type, a number and an ID;
        /// without them it is skipped. The type is parsed by name first and falls back to the
        /// numeric BLFTypeID. For example, an unknown name with BLFTypeID="3" gives (BLFType)3,
        /// while BLFTypeID="9" drops the entry. The target dictionary is not cleared here, so
        /// entries merge into what the caller passes.
        /// </summary>
        public static void XmlToBlfs(XDocument doc, Dictionary<string, BLF> blfs)
        {
            var elements = doc.Root.SelectNodes(BLFsNode, BLFNode);
            if (elements == null)
                return;
            foreach (var blfElement in elements)
            {
                if (blfElement.Attribute(BlfTypeAttr) != null & blfElement.Attribute(BLFNoAttr) != null &&
                    blfElement.Attribute(BLFIDAttr) != null)
                {
                    var blf = new BLF() { Number = blfElement.Attribute(BLFNoAttr).Value };
                    try
                    {
                        blf.Type = Enum.Parse<BLFType>(blfElement.Attribute(BlfTypeAttr).Value);
                    }
                    catch
                    {
                        int typeId;
                        // Only numeric IDs from 0 to 5 are accepted; anything else skips the entry
                        // through continue.
                        if (!int.TryParse(blfElement.Attribute(BlfTypeAttrID).Value, out typeId) || typeId < 0 ||
                            typeId > 5)
                            continue;
                        blf.Type = (BLFType)typeId;
                    }

                    blf.BLFID = blfElement.Attribute(BLFIDAttr).Value;
                    // The element's text content is the BLF value, which BlfsToXml writes back as
                    // the element content.
                    blf.BLFValue = blfElement.Value;
                    blfs[blf.Number] = blf;
                }
            }
        }

        /// <summary>
        /// Adds codecs that carry DisplayText, Priority and PriorityVarName and skips all others.
        /// The Codecs dictionary is not cleared, and a later entry with the same priority replaces
        /// an earlier one.
        /// </summary>
        private void LoadCodecs(XDocument doc)
        {
            var elements = doc.Root.SelectNodes(CodecsNode, CodecNode);
            if (elements == null)
                return;
            foreach (var element in elements)
            {
                if (element.Attribute(TextAtt) != null && element.Attribute(Priority) != null &&
                    element.Attribute(CodecVarName) != null)
                {
                    var codecPriority = new CodecPriority()
                    {
                        CodecVarName = element.Attribute(CodecVarName).Value,
                        DisplayText = element.Attribute(TextAtt).Value,
                        Priority = element.Attribute(Priority).Value
                    };
                    // PayloadTypeName is read only together with a payload attribute. SaveCodecs,
                    // for its part, writes the payload only together with PayloadTypeName.
                    if (element.Attribute(PayLoadAttrName) != null)
                    {
                        codecPriority.PayLoad = element.Attribute(PayLoadAttrName).Value;
                        if (element.Attribute(PayLoadVarAttrName) != null)
                            codecPriority.PayLoadVarName = element.Attribute(PayLoadVarAttrName).Value;
                    }

                    // The element's text is the codec value, matching the content that SaveCodecs
                    // writes.
                    codecPriority.Value = element.Value;
                    Codecs[codecPriority.Priority] = codecPriority;
                }
            }
        }

        /// <summary>
        /// Ignores a null device; otherwise it replaces the device's Settings with the full XML
        /// from ToXml.
        /// </summary>
        public void Save(PhoneDevice dev)
        {
            if (dev is null)
            {
                return;
            }

            dev.Settings = ToXml();
        }

        public void DeleteAllDynamicOptions()
        {
            _dynamicOptions.Clear();
        }

        /// <summary>
        /// ThrowIfInvalid runs before the store, so a rejected value leaves any earlier entry
        /// unchanged. The value is kept as its ToString text, and null stays null.
        /// </summary>
        public void SetDynamicOptionValue(BaseOption option, object value)
        {
            option.ThrowIfInvalid(value);

            _dynamicOptions[option.Name] = value?.ToString();
        }

        /// <summary>
        /// Returns null for an option that was never set or loaded.
        /// </summary>
        public string GetDynamicOptionValue(BaseOption option)
        {
            _dynamicOptions.TryGetValue(option.Name, out var strValue);
            return strValue;
        }

        public void DeleteLldpOptions()
        {
            _lldpOptions.Clear();
        }

        /// <summary>
        /// Works like SetDynamicOptionValue but on the separate LLDP dictionary, so the same option
        /// name can hold different values in the two sets.
        /// </summary>
        public void SetLldpOptionValue(BaseOption option, object value)
        {
            option.ThrowIfInvalid(value);

            _lldpOptions[option.Name] = value?.ToString();
        }

        public string GetLldpOptionValue(BaseOption option)
        {
            _lldpOptions.TryGetValue(option.Name, out var strValue);
            return strValue;
        }

        /// <summary>
        /// These return the private dictionaries themselves, so changes made through them show up
        /// in ToXml.
        /// </summary>
        internal IDictionary<string, string> DynamicOptions => _dynamicOptions;

        internal IDictionary<string, string> LldpOptions => _lldpOptions;

        /// <summary>
        /// Builds the whole settings document. Optional string settings are left out when they are
        /// empty and therefore load back as null. The child containers for ringtones and options
        /// are always written, even when empty. Codecs and BLFs come last, and their helpers
        /// replace any element of the same name.
        /// </summary>
        public string ToXml()
        {
            var xmldoc = new XDocument();
            var ph = new XElement(PhDevNode);
            xmldoc.Add(ph);
            ph.Add(new XAttribute("ProvType", ((int) ProvisionType).ToString()));
            ph.Add(new XAttribute("Secret", Secret ?? ""));

            // Port attributes are written only for RemoteExt, so with another type, for example
            // SBC, a LocalSipPort of 5060 is not stored and reads back as 0.
            if (ProvisionType == ProvType.RemoteExt)
            {
                ph.Add(new XAttribute("LocalSipPort", LocalSipPort.ToString()));
                ph.Add(new XAttribute("LocalRTPPortStart", LocalRTPPortStart.ToString()));
                ph.Add(new XAttribute("LocalRTPPortEnd", LocalRTPPortEnd.ToString()));
            }
            else if (ProvisionType == ProvType.SBC || ProvisionType == ProvType.LocalHTTPS)
            {
                if (!string.IsNullOrEmpty(SbcName))
                    ph.Add(new XAttribute("SbcName", SbcName));
                if (!string.IsNullOrEmpty(RemoteSpmHost))
                    ph.Add(new XAttribute("RemoteSpmHost", RemoteSpmHost));
                // RemoteSpmPort and IsSbc are written for SBC and LocalHTTPS even when they are 0
                // or false; SbcName and RemoteSpmHost are written only when they are not empty.
                ph.Add(new XAttribute("RemoteSpmPort", RemoteSpmPort.ToString()));

                ph.Add(new XAttribute("IsSbc", IsSBC ? "1" : "0"));
            }

            if (!string.IsNullOrEmpty(PhoneLanguage)) ph.Add(new XAttribute("PhoneLanguage", PhoneLanguage));
            if (!string.IsNullOrEmpty(TimeZone)) ph.Add(new XAttribute("TimeZone", TimeZone));
            if (!string.IsNullOrEmpty(Firmware)) ph.Add(new XAttribute("Firmware", Firmware));
            if (!string.IsNullOrEmpty(FirmwareLang)) ph.Add(new XAttribute("FirmwareLang", FirmwareLang));
            ph.Add(new XAttribute("XferType", XferType.ToString()));
            if (!string.IsNullOrEmpty(RingTone)) ph.Add(new XAttribute("RingTone", RingTone));
            if (!string.IsNullOrEmpty(QueueRingTone)) ph.Add(new XAttribute("QueueRingTone", QueueRingTone));

            if (!string.IsNullOrEmpty(DateFormat)) ph.Add(new XAttribute("DateFormat", DateFormat));
            if (!string.IsNullOrEmpty(TimeFormat)) ph.Add(new XAttribute("TimeFormat", TimeFormat));
            if (!string.IsNullOrEmpty(PowerLed)) ph.Add(new XAttribute("PowerLed", PowerLed));
            if (!string.IsNullOrEmpty(Backlight)) ph.Add(new XAttribute("Backlight", Backlight));
            if (!string.IsNullOrEmpty(ScreenSaver)) ph.Add(new XAttribute("ScreenSaver", ScreenSaver));
            if (!string.IsNullOrEmpty(Srtp)) ph.Add(new XAttribute("Srtp", Srtp));
            if (!string.IsNullOrEmpty(CustomLogoFile)) ph.Add(new XAttribute("CustomLogoFile", CustomLogoFile));

            // RpsRemoved is always written, unlike the optional strings, so it always round-trips
            // as "1" or "0".
            ph.Add(new XAttribute("RpsRemoved", RpsRemoved ? "1" : "0"));

            var customQueueRingTones = new XElement("CustomQueueRingTones");
            ph.Add(customQueueRingTones);
            foreach (var pair in CustomQueueRingtones)
            {
                customQueueRingTones.Add(new XElement("QueueRingTone", new XAttribute("queue", pair.Key),
                    new XAttribute("ringtone", pair.Value)));
            }

            MulticastGroups.Save(ph);

            var dynamicOptions = new XElement("DynamicOptions");
            ph.Add(dynamicOptions);
            foreach (var pair in _dynamicOptions)
            {
                dynamicOptions.Add(new XElement("option", new XAttribute("name", pair.Key),
                    new XAttribute("value", pair.Value ?? "")));
            }

            var lldpOptions = new XElement("LldpOptions");
            ph.Add(lldpOptions);
            foreach (var pair in _lldpOptions)
            {
                lldpOptions.Add(new XElement("option", new XAttribute("name", pair.Key),
                    new XAttribute("value", pair.Value ?? "")));
            }

            if (!string.IsNullOrEmpty(ProvisionExtendedData))
            {
                var node = new XElement("ExtendedData", ProvisionExtendedData);
                ph.Add(node);
            }

            SaveCodecs(xmldoc);
            SaveBlfs(xmldoc);
            // DisableFormatting produces a single line without indentation, and this string is
            // what Save stores.
            return xmldoc.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Removes any existing CodecsPriority element and rebuilds it from Codecs, skipping null
        /// entries.
        /// </summary>
        private void SaveCodecs(XDocument doc)
        {
            var oldCodecs = doc.Root.Element(CodecsNode);
            if (oldCodecs != null)
                oldCodecs.Remove();
            var codecsElement = new XElement(CodecsNode);
            doc.Root.Add(codecsElement);
            foreach (var codec in Codecs.Values)
            {
                if (codec != null)
                {
                    var content = new XElement(CodecNode, codec.Value);
                    content.Add(new XAttribute(Priority, codec.Priority));
                    content.Add(new XAttribute(CodecVarName, codec.CodecVarName));
                    content.Add(new XAttribute(TextAtt, codec.DisplayText));
                    if (!string.IsNullOrEmpty(codec.PayLoadVarName))
                    {
                        content.Add(new XAttribute(PayLoadVarAttrName, codec.PayLoadVarName));
                        if (!string.IsNullOrEmpty(codec.PayLoad))
                            content.Add(new XAttribute(PayLoadAttrName, codec.PayLoad));
                    }

                    codecsElement.Add(content);
                }
            }
        }

        /// <summary>
        /// BlfsToXml must run first, because it creates the BLFS element that then receives the
        /// OwnBlfs attribute.
        /// </summary>
        private void SaveBlfs(XDocument doc)
        {
            BlfsToXml(BLFS, doc);
            doc.Root.Element(BLFsNode)
                .Add(new XAttribute("OwnBlfs", OwnBlfs ? "1" : "0"));
        }

        /// <summary>
        /// Replaces any BLFS element under the root. Each BLF stores both its type name and its
        /// numeric ID; for example, a type whose value is 2 also gets BLFTypeID="2", which
        /// XmlToBlfs falls back on when the name does not parse.
        /// </summary>
        public static void BlfsToXml(Dictionary<string, BLF> blfs, XDocument doc)
        {
            var oldBlfs = doc.Root.Element(BLFsNode);
            if (oldBlfs != null)
                oldBlfs.Remove();
            var blfsElement = new XElement(BLFsNode);
            doc.Root.Add(blfsElement);
            foreach (var blf in blfs.Values)
            {
                var content = new XElement(BLFNode, blf.BLFValue);
                content.Add(new XAttribute(BLFNoAttr, blf.Number));
                content.Add(new XAttribute(BlfTypeAttr, blf.Type.ToString()));
                content.Add(new XAttribute(BlfTypeAttrID, ((int)blf.Type).ToString()));
                content.Add(new XAttribute(BLFIDAttr, blf.BLFID));
                blfsElement.Add(content);
            }
        }
    }
}
