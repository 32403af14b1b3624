/*
 * Defines the ordered columns of a compact extension spreadsheet and the callbacks that read and
 * write the less direct ones. The constructor builds the column list once. Each column targets an
 * Extension member, a DN property key, or a Function whose delegates do the work. On import,
 * validators return a message key or null, and setters either change the Extension directly or
 * store first-phone-device values in the runtime's Data dictionary under PD0 keys. On export,
 * getters read the first phone device, the primary group membership, the SBC entries and the BLF
 * XML, returning an empty string when a source is missing.
 */
using CsvHelper.Configuration;
using ConfigurationManagementModel;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using GenericUtilsNet;
using _BRIVOLIA.SBC;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;
using XAPI.Extensions;
using XAPI.Helpers;
using XAPI.Models;
using XAPI.Validators;

namespace XAPI.Services.ImportExport
{
    public partial class FriendlySlimCsvColumns : ICsvColumns
    {
        /// <summary>
        /// Used only by ValidateMacAddress, to reject a MAC that already belongs to a multi-account
        /// device.
        /// </summary>
        private readonly IMultiaccountDeviceRepository _multiaccountDeviceRepository;
        /// <summary>
        /// Looked up by SBC name in GetRouter to export the routing device of a remote phone.
        /// </summary>
        private readonly ISbcEntries _sbcs;
        /// <summary>
        /// Needed by GetDepartment to resolve the primary group's display name.
        /// </summary>
        private readonly IPhoneSystem _phoneSystem;

        /// <summary>
        /// Serves both as the column name and as the target name passed to the email column.
        /// </summary>
        public const string EmailAddressColumnName = "EmailAddress";

        public List<CsvColumn> Columns { get; } = new List<CsvColumn>();

        /// <summary>
        /// Each column's index comes from idx++, so a column's position is the order in which it is
        /// added. Inserting or removing a column shifts the index of every column after it.
        /// </summary>
        public FriendlySlimCsvColumns(IMultiaccountDeviceRepository multiaccountDeviceRepository, ISbcEntries sbcs, IPhoneSystem phoneSystem)
        {
            _multiaccountDeviceRepository = multiaccountDeviceRepository;
            _sbcs = sbcs;
            _phoneSystem = phoneSystem;
            var idx = 0;
            Columns.Add(new CsvColumn("Number", "Extension Number", idx++, ObjectType.Extension, nameof(Extension.Number)));
            Columns.Add(
                new CsvColumn("FirstName", "First Name", idx++, ObjectType.Extension, nameof(Extension.FirstName))
                {ValidateFunction = ValidateName});
            Columns.Add(new CsvColumn("LastName", "Last Name", idx++, ObjectType.Extension, nameof(Extension.LastName))
            {
                ValidateFunction = ValidateName
            });
            // A Function column: reading, writing and validating the email all go through the
            // FullCsvColumns delegates rather than a plain property.
            Columns.Add(new CsvColumn(EmailAddressColumnName, "Email address", idx++, ObjectType.Function,
                EmailAddressColumnName)
            {
                SetFunction = FullCsvColumns.SetEmail,
                GetFunction = FullCsvColumns.GetEmail,
                ValidateFunction = FullCsvColumns.ValidateFunction_EMail
            });
            // Stored as the MOBILENUMBER DN property; ValidateMobile replaces any message from the
            // shared mobile validator with its own key.
            Columns.Add(new CsvColumn("MobileNumber", "Mobile Number", idx++, ObjectType.DnProperty, "MOBILENUMBER")
            {
                ValidateFunction = ValidateMobile
            });
            Columns.Add(new CsvColumn("OutboundCallerID", "Outbound CID", idx++, ObjectType.Extension,
                nameof(Extension.OutboundCallerID)));
            Columns.Add(new CsvColumn("DID", "DID list of extension", idx++, ObjectType.Function, string.Empty)
            {
                SetFunction = FullCsvColumns.SetDID,
                GetFunction = FullCsvColumns.GetDID
            });
            // Role and Department both read the primary group membership. Only Role has a setter
            // here; Department is given a getter alone.
            Columns.Add(new CsvColumn("Role", "Role in Primary group", idx++, ObjectType.Function, string.Empty)
            {
                SetFunction = SetRole,
                GetFunction = GetRole
            });
            Columns.Add(new CsvColumn("Department", "Department name", idx++, ObjectType.Function, string.Empty)
            {
                GetFunction = GetDepartment
            });
            Columns.Add(new CsvColumn("ClickToCallAuth", "Live Chat Authentication", idx++, ObjectType.DnProperty,
                "CALL_US_REQ"));
            Columns.Add(new CsvColumn("WMApprove", "Approve participants", idx++, ObjectType.DnProperty,
                "WM_MODERATEPARTICIPANTS"));
            Columns.Add(new CsvColumn("WebMeetingFriendlyName", "Your Link Name", idx++, ObjectType.DnProperty,
                "WM_FRIENDLYNAME")
            {
                ValidateFunction = ValidateFriendlyName
            });
            // The MAC, Template, Model, Router, Language, Ringtone and QRingtone columns all name
            // PhoneDevices[0], so they describe only the extension's first phone device.
            Columns.Add(new CsvColumn("MAC", "Phone MAC Address", idx++, ObjectType.Function, "PhoneDevices[0]")
            {
                SetFunction = FullCsvColumns.SetMacAddress,
                GetFunction = FullCsvColumns.GetMacAddress,
                ValidateFunction = ValidateMacAddress
            });
            Columns.Add(new CsvColumn("Template", "Phone Template", idx++, ObjectType.Function, "PhoneDevices[0]")
            {
                SetFunction = FullCsvColumns.SetTemplate14,
                GetFunction = FullCsvColumns.GetTemplate14
            });
            Columns.Add(new CsvColumn("Model", "Phone Vendor & Model", idx++, ObjectType.Function, "PhoneDevices[0]")
            {
                SetFunction = FullCsvColumns.SetModel14,
                GetFunction = FullCsvColumns.GetModel14
            });
            Columns.Add(new CsvColumn("Router", "Routing device (for remote phones)", idx++, ObjectType.Function,
                "PhoneDevices[0]")
            {
                SetFunction = SetRouter,
                GetFunction = GetRouter
            });
            Columns.Add(new CsvColumn("Language", "Phone Language", idx++, ObjectType.Function, "PhoneDevices[0]")
            {
                SetFunction = SetLanguage,
                GetFunction = GetLanguage
            });
            Columns.Add(new CsvColumn("Ringtone", "Phone Ringtone", idx++, ObjectType.Function, "PhoneDevices[0]")
            {
                SetFunction = SetRingtone,
                GetFunction = GetRingtone
            });
            Columns.Add(new CsvColumn("QRingtone", "Phone Queue Ringtone", idx++, ObjectType.Function,
                "PhoneDevices[0]")
            {
                SetFunction = SetQRingtone,
                GetFunction = GetQRingtone
            });
            Columns.Add(new CsvColumn("VMEnable", "Enable Voicemail", idx++, ObjectType.Extension,
                nameof(Extension.VMEnabled)));
            Columns.Add(new CsvColumn("VMLanguage", "Voicemail Language", idx++, ObjectType.DnProperty, "PROMPTSETID"));
            Columns.Add(new CsvColumn("VMPlayMsgDateTime", "Read date and time (0-2)", idx++, ObjectType.Extension,
                nameof(Extension.VMPlayMsgDateTime)));
            Columns.Add(new CsvColumn("VMPIN", "PIN", idx++, ObjectType.Function, nameof(Extension.VMPIN))
            {
                ValidateFunction = FullCsvColumns.ValidateFunction_VMPin,
                SetFunction = FullCsvColumns.SetVMPIN,
                GetFunction = FullCsvColumns.GetVMPIN
            });
            Columns.Add(new CsvColumn("VMEmailOptions", "Email options (0-3)", idx++, ObjectType.Extension,
                "VMEmailOptions"));
            Columns.Add(new CsvColumn("VMNoPin", "Disable Voicemail PIN Auth", idx++, ObjectType.DnProperty,
                "VOICEMAILPINAUTH"));
            Columns.Add(new CsvColumn("VMPlayCallerID", "Play caller Id", idx++, ObjectType.Extension,
                nameof(Extension.VMPlayCallerID)));
            Columns.Add(new CsvColumn("RecordCalls", "Record calls", idx++, ObjectType.Extension,
                nameof(Extension.RecordCalls)));
            Columns.Add(new CsvColumn("RecordExternal", "Record only external calls", idx++, ObjectType.DnProperty,
                "RECORD_EXTERNAL_CALLS_ONLY"));
            Columns.Add(new CsvColumn("RecordCanSee", "Can see Recordings in BRIVOLIA MyPhone", idx++, ObjectType.DnProperty,
                "SEERECORDING"));
            Columns.Add(new CsvColumn("RecordCanDelete", "Can Delete recordings in BRIVOLIA MyPhone", idx++,
                ObjectType.DnProperty, "DELETERECORDING"));
            Columns.Add(new CsvColumn("RecordStartStop", "Alow user control his recording", idx++,
                ObjectType.DnProperty, "ALLOW_OWN_RECORDINGS"));
            Columns.Add(new CsvColumn("RecordNotify", "Recording email notification", idx++, ObjectType.DnProperty,
                "REC_NOTIFICATION"));
            // Labelled Disabled but targets Extension.Enabled; the FullCsvColumns delegates handle
            // the conversion between the two.
            Columns.Add(new CsvColumn("Disabled", "Disable extension", idx++, ObjectType.Function,
                nameof(Extension.Enabled))
            {
                SetFunction = FullCsvColumns.SetEnabled,
                GetFunction = FullCsvColumns.GetEnabled
            });
            Columns.Add(new CsvColumn("HideFWrules", "Hide FW rules Tab in BRIVOLIA MyPhone", idx++, ObjectType.DnProperty,
                "HIDEFORWARDRULESTAB"));
            Columns.Add(new CsvColumn("DisableExternalCalls", "Disable External Calls", idx++, ObjectType.Extension,
                nameof(Extension.Internal)));
            Columns.Add(new CsvColumn("HideInPhonebook", "Do not show extension in BRIVOLIA company phonebook", idx++,
                ObjectType.DnProperty, "DONT_SHOW_EXT_IN_PHBK"));
            Columns.Add(new CsvColumn("CallScreening", "Call screening on", idx++, ObjectType.DnProperty,
                "REBOUNDSCREENING"));
            Columns.Add(new CsvColumn("PinProtected", "Alow PIN protected feature", idx++, ObjectType.DnProperty,
                "PINPROTECTED"));
            Columns.Add(new CsvColumn("PinTimeout", "PIN timeout (seconds)", idx++, ObjectType.DnProperty,
                "PINPROTECTEDUNLOCKTIMEOUT"));
            Columns.Add(new CsvColumn("Transcription", "Transcription override mode", idx++, ObjectType.DnProperty,
                "TRANSCRIPTION_MODE"));
            Columns.Add(new CsvColumn("AllowLanOnly", "Disallow use of extension outside the LAN", idx++,
                ObjectType.DnProperty, "ALLOW_LAN_ONLY"));
            Columns.Add(new CsvColumn("SIPID", "Unique Sip ID", idx++, ObjectType.Extension, "SIPID"));
            Columns.Add(new CsvColumn("DeliverAudio", "PBX delivers audio", idx++, ObjectType.Extension,
                nameof(Extension.DeliverAudio)));
            Columns.Add(new CsvColumn("HotDesk", "Enable HotDesking", idx++, ObjectType.DnProperty,
                "HOTDESKING_ENABLED"));
            Columns.Add(new CsvColumn("SRTPMode", "RTPMode", idx++, ObjectType.Extension, nameof(Extension.SRTPMode)));
            Columns.Add(new CsvColumn("EmailMissedCalls", "Send email notification on missed call", idx++,
                ObjectType.DnProperty, "EMAILMISSEDCALL"));
            // The MS365 and Google columns pass an empty display text, unlike the other columns.
            Columns.Add(new CsvColumn("MS365SignInDisabled", string.Empty, idx++, ObjectType.DnProperty,
                "MS365_DISABLE_SSO"));
            Columns.Add(new CsvColumn("MS365CalendarDisabled", string.Empty, idx++, ObjectType.DnProperty,
                "MS365_DISABLE_EVENTS"));
            Columns.Add(new CsvColumn("MS365ContactsDisabled", string.Empty, idx++, ObjectType.DnProperty,
                "MS365_DISABLE_CONTACTS"));
            // Although this is a DnProperty column, it also has a SetFunction so that disabling
            // Teams can clear TEAMS_NUMBER as well.
            Columns.Add(new CsvColumn("MS365TeamsDisabled", string.Empty, idx++, ObjectType.DnProperty,
                "MS365_DISABLE_TEAMS")
            {
                SetFunction = SetTeamsDisabled
            });
            Columns.Add(new CsvColumn("GoogleSignInDisabled", string.Empty, idx++, ObjectType.DnProperty,
                "GOOGLE_DISABLE_SSO"));
            Columns.Add(new CsvColumn("GoogleContactsDisabled", string.Empty, idx++, ObjectType.DnProperty,
                "GW_DISABLE_SYNC_CONTACTS"));
            Columns.Add(new CsvColumn("GoogleCalendarDisabled", string.Empty, idx++, ObjectType.DnProperty,
                "GW_DISABLE_SYNC_CALENDAR_EVENTS"));
            // Must stay last if the other indexes are to keep their current positions; the BLF
            // value is a whole XML document held in one cell.
            Columns.Add(
                new CsvColumn("BLF", "Busy Lamp Field", idx++, ObjectType.Function, string.Empty)
                {
                    SetFunction = SetBlf,
                    GetFunction = GetBlf
                });
        }

        /// <summary>
        /// Empty or null names pass. Only the length is checked: 50 characters is accepted and 51
        /// returns the max-length key.
        /// </summary>
        string ValidateName(CsvColumn col, Extension ext, string value, ExtensionsImportRuntime data)
        {
            if (string.IsNullOrEmpty(value)) return null;

            return value.Length > 50
                ? "_i18n.MaxFieldLengthExceeded"
                : null;
        }
        
        /// <summary>
        /// Any non-empty message from the shared mobile validator becomes "_i18n.InvalidMobile",
        /// and a null or empty message counts as valid.
        /// </summary>
        static string ValidateMobile(CsvColumn col, Extension ext, string value, ExtensionsImportRuntime data)
            => FullCsvColumns.ValidateFunction_MobileNumber(col, ext, value, data) is { Length: > 0 } ? "_i18n.InvalidMobile" : null;
        
        /// <summary>
        /// Checks run in order: empty passes, the format must be a valid MAC, the MAC must not
        /// belong to a multi-account device, and then the import-wide MAC set is consulted.
        /// </summary>
        string ValidateMacAddress(CsvColumn col, Extension ext, string value, ExtensionsImportRuntime data)
        {
            if (string.IsNullOrEmpty(value)) return null;

            if (!GenericValidators.IsValidMAC(value))
                return "_i18n.InvalidMacAddress";

            if (_multiaccountDeviceRepository.Find(value) != null)
                return "_i18n.MacAddressAlreadyInUse";

            // The MACs set is checked only for new extensions (ID 0), so an existing extension can
            // keep a MAC that is already in the set.
            return ext.ID == 0 && data.MACs.Contains(value)
                ? "_i18n.MacAddressAlreadyInUse"
                : null;
        }

        /// <summary>
        /// Stores the routing device under PD0SBC. A blank cell writes nothing, so any earlier
        /// entry under that key stays.
        /// </summary>
        public static void SetRouter(CsvColumn col, Extension e, string value, ExtensionsImportRuntime data)
        {
            if (!string.IsNullOrEmpty(value))
                data.Data["PD0SBC"] = value;
        }

        /// <summary>
        /// Exports a value only for remote (RPS) first phone devices, and returns an empty string
        /// for any other device or when there is no device.
        /// </summary>
        public string GetRouter(CsvColumn col, Extension e, ExtensionsExportRuntime data)
        {
            if (e.PhoneDevices.Length == 0) return "";

            var p = LocalPhoneDevice.GetPhoneDevice(e.PhoneDevices[0]);

            // For a phone behind a known SBC, the SBC's phone MAC is preferred and its name is the
            // fallback. If the SBC name is not in the entries, the check below applies, which
            // returns an empty string for a non-SBC device.
            if (p.ProvisionType == ProvType.RPS && !p.IsSBC && _sbcs.SbcEntries.TryGetValue(p.SbcName, out var sbc))
            {
                if (!string.IsNullOrEmpty(sbc.PhoneMAC))
                    return sbc.PhoneMAC;
                return sbc.Name;
            }

            // When the device is itself an SBC, its own MAC is the router value.
            return p.ProvisionType == ProvType.RPS && p.IsSBC ? e.PhoneDevices[0].MAC : "";
        }

        /// <summary>
        /// SetLanguage, SetRingtone and SetQRingtone only record non-empty values in Data under
        /// PD0Language, PD0Ringtone and PD0QRingtone. The extension itself is not changed here.
        /// </summary>
        void SetLanguage(CsvColumn col, Extension ext, string value, ExtensionsImportRuntime data)
        {
            if (!string.IsNullOrEmpty(value))
                data.Data["PD0Language"] = value;
        }

        /// <summary>
        /// The getters for language, ringtone and queue ringtone return an empty string when the
        /// extension has no phone device, and otherwise read the first device through
        /// LocalPhoneDevice.
        /// </summary>
        string GetLanguage(CsvColumn col, Extension e, ExtensionsExportRuntime data)
        {
            if (e.PhoneDevices.Length == 0) return "";

            return LocalPhoneDevice.GetPhoneDevice(e.PhoneDevices[0]).PhoneLanguage;
        }

        void SetRingtone(CsvColumn col, Extension ext, string value, ExtensionsImportRuntime data)
        {
            if (!string.IsNullOrEmpty(value))
                data.Data["PD0Ringtone"] = value;
        }

        string GetRingtone(CsvColumn col, Extension e, ExtensionsExportRuntime data)
            =>
                e.PhoneDevices.Length == 0
                    ? ""
                    : LocalPhoneDevice.GetPhoneDevice(e.PhoneDevices[0]).RingTone;

        void SetQRingtone(CsvColumn col, Extension ext, string value, ExtensionsImportRuntime data)
        {
            if (!string.IsNullOrEmpty(value))
                data.Data["PD0QRingtone"] = value;
        }

        string GetQRingtone(CsvColumn col, Extension e, ExtensionsExportRuntime data)
            =>
                e.PhoneDevices.Length == 0
                    ? ""
                    : LocalPhoneDevice.GetPhoneDevice(e.PhoneDevices[0]).QueueRingTone;

        /// <summary>
        /// Kept static because building an XmlSerializer for a type is costly, and one instance can
        /// be reused for every call.
        /// </summary>
        private static readonly XmlSerializer XRightsSerializer = new XmlSerializer(typeof(XRights));
        /// <summary>
        /// Writes BLF XML with no declaration and no indentation, so the stored string stays on one
        /// line.
        /// </summary>
        private static readonly XmlWriterSettings XmlSettings = new XmlWriterSettings { OmitXmlDeclaration = true, Indent = false };

        /// <summary>
        /// Returns null for null, empty or whitespace input. Otherwise it deserializes the text as
        /// XRights with validation turned off, and the result is null if the root object is not an
        /// XRights.
        /// </summary>
        public static XRights ParseRights(string xmldoc)
        {
            if (string.IsNullOrWhiteSpace(xmldoc))
                return null;
                
            using (var textReader = new StringReader(xmldoc))
            {
                using (var reader = XmlReader.Create(textReader, new XmlReaderSettings() { ValidationType = ValidationType.None }))
                {
                    try
                    {
                        return XRightsSerializer.Deserialize(reader) as XRights;
                    }
                    catch (InvalidOperationException)
                    {
                        return null;
                    }
                }
            }
        }
        
        public static string GetRole(CsvColumn col, Extension e, ExtensionsExportRuntime data)
        {
            // Takes the RoleTag of the first membership marked primary, or an empty string when
            // there is none.
            var role = ((DN) e).GroupMembership.FirstOrDefault(x => x.IsPrimary)?.RoleTag ?? "";

            // A tag that parses to no XRights is exported as an empty string.
            if (ParseRights(role) == null)
                return "";

            // Line breaks of any style are removed so the XML fits on one CSV line. For example,
            // "<a>\r\n<b/>\n" becomes "<a><b/>".
            return NewLines().Replace(role, "");
        }

        /// <summary>
        /// Matches "\r\n", a lone "\r" or a lone "\n". CRLF is tried first so that it is removed as
        /// a single break.
        /// </summary>
        [GeneratedRegex("\\r\\n?|\\n")]
        private static partial Regex NewLines();

        /// <summary>
        /// A blank cell leaves the existing role tag unchanged. A non-empty value is written as it
        /// stands, without parsing it through ParseRights.
        /// </summary>
        public static void SetRole(CsvColumn col, Extension e, string value, ExtensionsImportRuntime data)
        {
            if (!string.IsNullOrEmpty(value))
            {
                var m = ((DN)e).GroupMembership.FirstOrDefault(x => x.IsPrimary);

                // If no user is a member of Primary group roles are ignored
                if (m != null) m.RoleTag = value;
            }
        }

        /// <summary>
        /// Reads the C2CID property, returning an empty string when the property is absent.
        /// </summary>
        public static string GetClick2Call(CsvColumn col, Extension e, ExtensionsExportRuntime data)
            => e.GetPropertyByName("C2CID")?.Value ?? string.Empty;

        public static void SetClick2Call(CsvColumn col, Extension e, string value, ExtensionsImportRuntime data)
        {
        }

        /// <summary>
        /// Only the exact string "1" disables Teams. Any other value, including "true" or an empty
        /// cell, sets the property to "0" and keeps TEAMS_NUMBER.
        /// </summary>
        void SetTeamsDisabled(CsvColumn col, Extension ext, string value, ExtensionsImportRuntime data)
        {
            if (value == "1")
            {
                ext.SetProperty("MS365_DISABLE_TEAMS", "1");
                ext.DeleteProperty("TEAMS_NUMBER");
            }
            else
            {
                ext.SetProperty("MS365_DISABLE_TEAMS", "0");
            }
        }

        /// <summary>
        /// Null-conditional steps give an empty string when there is no primary membership or the
        /// membership has no group.
        /// </summary>
        public string GetDepartment(CsvColumn col, Extension e, ExtensionsExportRuntime data)
            => ((DN)e).GroupMembership.FirstOrDefault(x => x.IsPrimary)?.Group?.GetDisplayName(_phoneSystem) ?? "";

        public static string GetBlf(CsvColumn col, Extension ext, ExtensionsExportRuntime data) => ext.GetBLFConfigurationAsString() ?? "";

        /// <summary>
        /// Rewrites imported BLF XML so that every key refers to a DN of this tenant by ID. Keys
        /// that cannot be resolved become empty keys of type None. A blank cell leaves the current
        /// BLF configuration untouched.
        /// </summary>
        public static void SetBlf(CsvColumn col, Extension ext, string value, ExtensionsImportRuntime data)
        {
            if (string.IsNullOrEmpty(value))
                return;

            var xml = SafeXDocument.Parse(value);
            var blfs = xml.Element("PhoneDevice").Element("BLFS");
            // Each child of PhoneDevice/BLFS is one key. Its BLFTypeID may hold an enum name or a
            // number, since Enum.Parse accepts both.
            foreach (var blf in blfs.Elements())
            {
                var blfType = (BLFType) Enum.Parse(typeof (BLFType), blf.GetAttribute("BLFTypeID"));
                // Keys of these types are kept exactly as imported: their ID, type and text are
                // not touched.
                if (blfType == BLFType.CallPark ||
                    blfType == BLFType.Queue ||
                    blfType == BLFType.RingGroup ||
                    blfType == BLFType.Conference ||
                    blfType == BLFType.None)
                {
                    continue;
                }

                // The element text is the DN number. The DN is disposed once the key has been
                // processed.
                using var dn = data.Tenant.GetDNByNumber(blf.Value);
                int? blfExt = dn?.ID;

                // DND and Forward keys cannot point at a system extension, so such keys are marked
                // as unresolved.
                if (dn != null && dn.IsSystemExtension())
                    if (blfType == BLFType.DND || blfType == BLFType.Forward)
                        blfExt = -1;

                // A DND key that points at a queue is likewise marked as unresolved.
                if (dn is Queue && blfType == BLFType.DND)
                    blfExt = -1;

                blf.SetAttributeValue("ID", blfExt ?? -1);
                // An unknown number or a rejected target clears the key. For example, a DND key
                // with text "800" where 800 is a queue ends up with ID -1, BLFTypeID set to None's
                // number, and empty text.
                if ((blfExt ?? -1) == -1)
                {
                    blf.SetAttributeValue("BLFTypeID", (int)BLFType.None);
                    blf.Value = "";
                }
            }

            // Only the root element is saved, with XmlSettings, so the stored configuration has no
            // declaration and no line breaks.
            var sb = new StringBuilder();
            using (var writer = XmlWriter.Create(sb, XmlSettings))
            {
                xml.Root.Save(writer);
            }

            value = sb.ToString();

            ext.SetBLFConfigurationAsString(value);
        }
        /// <summary>
        /// An empty value passes. Any other value must satisfy ClickToCallIdAttribute.IsValid with
        /// true as its second argument, or the generic invalid-value key is returned.
        /// </summary>
        static string ValidateFriendlyName(CsvColumn col, Extension ext, string value, ExtensionsImportRuntime data)
        {
            if (string.IsNullOrEmpty(value) || ClickToCallIdAttribute.IsValid(value, true)) return null;

            return "WARNINGS.XAPI.INVALID";
        }


    }
}
