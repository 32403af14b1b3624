/*
 * Defines the XML model of the setup file and converts it to and from text. Deserialize parses the
 * XML, makes sure the console-or-web option exists and creates empty wizard settings when they are
 * absent. It then runs ValidateSetupConfig, which throws InvalidAnswerException on the first
 * problem it finds with extensions. Options are compared by Code alone, which drives both
 * ReplaceOrAddOption and the de-duplication during Deserialize. Serialize writes the same shape
 * back as UTF-8 XML, to a string or to a stream.
 */
using System.Text;
using System.Xml.Serialization;
using PostInstall.DataProviders;
using Option = PostInstall.Option;

namespace PostInstall
{
    /// <summary>
    /// A setup answer keyed by Code. Equality and hashing ignore Answer, so two options with the
    /// same code and different answers count as equal in sets, Union and Distinct.
    /// </summary>
    public class Option : IEquatable<Option>
    {
        [XmlElement(ElementName = "code")]
        public string Code { get; set; }
        [XmlElement(ElementName = "answer")]
        public string Answer { get; set; }

        /// <summary>
        /// The hash follows Code so that it agrees with Equals; Code is compared ordinally and
        /// case-sensitively.
        /// </summary>
        public override int GetHashCode()
        {
            return Code.GetHashCode();
        }

        /// <summary>
        /// Null and non-Option objects compare unequal; Options go to the typed overload.
        /// </summary>
        public override bool Equals(object obj)
        {
            Option objAsOption = obj as Option;
            return objAsOption != null && Equals(objAsOption);
        }

        public bool Equals(Option other)
        {
            return Code.Equals(other.Code);
        }
    }

    /// <summary>
    /// Wizard answers stored in the mcwizard element. Properties with XmlElement use the names
    /// given there, and the rest use their own property names as element names.
    /// </summary>
    public class ManagementConsoleWizardSettings
    {
        /// <summary>
        /// Not serialized; it tracks which of these properties came from a backup so callers can
        /// query them by property expression.
        /// </summary>
        [XmlIgnore] public RestoredFromBackupFields<ManagementConsoleWizardSettings> RestoredFromBackupFields { get; } = new();

        [XmlElement(ElementName = "ExtensionLength")] public int ExtensionLength { get; set; }
        [XmlElement(ElementName = "AdminEmail")] public string AdminEmail { get; set; }
        [XmlElement(ElementName = "SmtpServer")] public string SmtpServer { get; set; }
        [XmlElement(ElementName = "SmtpReplyToAddress")] public string SmtpReplyToAddress { get; set; }
        [XmlElement(ElementName = "SmtpUsername")] public string SmtpUserName { get; set; }
        [XmlElement(ElementName = "SmtpPassword")] public string SmtpPassword { get; set; }
        [XmlElement(ElementName = "SmtpEnableSsl")] public bool SmtpEnableSsl { get; set; }
        [XmlElement(ElementName = "OperatorExtension")] public string OperatorExtension { get; set; }
        [XmlElement(ElementName = "VoicemailExtension")] public string VoicemailExtension { get; set; }
        [XmlElement(ElementName = "LicenseContactName")] public string LicenseContactName { get; set; }
        [XmlElement(ElementName = "LicenseCompanyName")] public string LicenseCompanyName { get; set; }
        /// <summary>
        /// The element name differs from the property name, so setup files must spell it exactly as
        /// given here.
        /// </summary>
        [XmlElement(ElementName = "LicensEmail")] public string LicenseMail { get; set; }
        [XmlElement(ElementName = "LicensePhone")] public string LicensePhone { get; set; }
        [XmlElement(ElementName = "LicenseCountry")] public string LicenseCountry { get; set; }
        public string LicenseCountryName { get; set; }
        [XmlElement(ElementName = "LicenseResellerName")] public string LicenseResellerName { get; set; }
        public string LicenseResellerId { get; set; }
        public string SystemLanguage { get; set; }
        public string TimezoneId { get; set; }
        public string TimezoneOffset { get; set; }
        public string CountryName { get; set; }
        public string CountryCode { get; set; }
        public string CountryExitCode { get; set; }
        public string NotAllowedCountryCodes { get; set; }
        public string PromptSetNodeName { get; set; }
        public string PrompSetId { get; set; }
        /// <summary>
        /// These operator fields feed SetupSettings.FillOperator, which builds the single default
        /// extension from them.
        /// </summary>
        public string OperatorExtensionFirstName { get; set; }
        public string OperatorExtensionLastName { get; set; }
        public string OperatorExtensionEmailAddress { get; set; }
        public string OperatorExtensionPassword { get; set; }
        public string Continent { get; set; }
        public int RegenerateCertificateExpiredInDays { get; set; }

        public SmtpServerSettings SmtpServerSettings { get; set; }
    }

    /// <summary>
    /// A trunk definition; SetupConfig stores these as repeated siptrunk elements with no wrapper
    /// element.
    /// </summary>
    public class SipTrunk
    {
        /// <summary>
        /// Keeps 120 when the file omits the element, because the serializer creates the object,
        /// running this initializer, before it reads elements.
        /// </summary>
        public int TimeBetweenReg { get; set; } = 120;
        public string Name { get; set; }
        public string TemplateFilename { get; set; }
        public string Host { get; set; }
        public ushort Port { get; set; }
        public string ProxyHost { get; set; }
        public ushort ProxyPort { get; set; }
        public int SimultaneousCalls { get; set; }
        public SOLLAVEX.Configuration.RequireRegistrationForType RequireRegistrationFor { get; set; }
        public string AuthID { get; set; }
        public string AuthPassword { get; set; }
        public bool Use3WayAuth { get; set; }
        public string SeparateAuthPassword { get; set; }
        public string ExternalNumber { get; set; }
        public SOLLAVEX.Configuration.DestinationType OfficeHoursDestinationType { get; set; }
        public string OfficeHoursDestination { get; set; }
        public SOLLAVEX.Configuration.DestinationType OutOfOfficeHoursDestinationType { get; set; }
        public string OutOfOfficeHoursDestination { get; set; }
        public string DIDNumbers { get; set; }
        public string OutboundCallerID { get; set; }
        public SOLLAVEX.Configuration.DirectionType Direction { get; set; }
        public bool DeliverAudio { get; set; }
        public bool SupportReinvite { get; set; }
        public bool SupportReplaces { get; set; }
        public bool DisableVideoCalls { get; set; }
        public bool EnableSRTP { get; set; }
        public string PublicIpInSipViaHeader { get; set; }
        public IPInRegistrationType IPInRegistrationContact { get; set; }
        public string SpecifiedIPForRegistrationContact { get; set; }
        public string AlternativeProxy { get; set; }
        public string TransportProtocol { get; set; }
        public string IPMode { get; set; }

        /// <summary>
        /// Each codec is its own codec element inside a Codecs wrapper.
        /// </summary>
        [XmlArrayItem(ElementName = "codec")]
        public string[] Codecs { get; set; }

        [XmlArray(ElementName = "InboundRules")]
        [XmlArrayItem(ElementName = "InboundRule")]
        public InboundRule[] InboundRules { get; set; }
    }

    public class InboundRule
    {
        public string Name { get; set; }
        public string DID { get; set; }
        public SOLLAVEX.Configuration.DestinationType OfficeHoursDestinationType { get; set; }
        public string OfficeHoursDestination { get; set; }
        public SOLLAVEX.Configuration.DestinationType OutOfOfficeHoursDestinationType { get; set; }
        public string OutOfOfficeHoursDestination { get; set; }

        [XmlArray(ElementName = "SpecificHours")]
        [XmlArrayItem(ElementName = "HoursRange")]
        public HoursRange[] SpecificHours { get; set; }

    }

    /// <summary>
    /// StartTime and EndTime are raw strings, so no time format is enforced here. DayOfWeek is
    /// written as the enum name, for example Monday.
    /// </summary>
    public class HoursRange
    {
        public string StartTime { get; set; }
        public string EndTime { get; set; }
        public DayOfWeek DayOfWeek { get; set; }
    }

    /// <summary>
    /// One extension entry. ValidateSetupConfig checks Number against the length option and checks
    /// EmailAddress for format and uniqueness.
    /// </summary>
    public class Extension
    {
        public string Number { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string EmailAddress { get; set; }
        public string MobileNumber { get; set; }
        public string OutboundCallerId { get; set; }
        public string AuthPassword { get; set; }
        public string WebclientPassword { get; set; }
        public string AuthID { get; set; }
        public bool AllowLanOnly { get; set; }
        public bool RecordCalls { get; set; }

        /// <summary>
        /// Read from and written to the ProvisioningFilename2 element, not an element named after
        /// the property.
        /// </summary>
        [XmlElement(ElementName = "ProvisioningFilename2")]
        public string PhoneModel { get; set; }
        public string TemplateFilename { get; set; }
        public string MAC { get; set; }

        [XmlArrayItem(ElementName = "codec")]
        public string[] Codecs { get; set; }

        public string Language { get; set; }
        public SOLLAVEX.Configuration.Templates.ProvType ProvisionType { get; set; }
        public bool PbxDeliversAudio { get; set; }
        public bool SupportReinvites { get; set; }
        public bool SupportReplacesHeader { get; set; }
        public ushort SipPort { get; set; }
        /// <summary>
        /// Together with AudioLast this bounds the extension's audio port range; FillOperator uses
        /// 14000 to 14019.
        /// </summary>
        public ushort AudioFirts { get; set; }
        public ushort AudioLast { get; set; }
        /// <summary>
        /// Nullable, so a missing value stays distinct from false.
        /// </summary>
        public bool? AllowOwnRecordings { get; set; }
        public SOLLAVEX.Configuration.VMEmailOptionsType VMEmailOptions { get; set; }

        [XmlArray(ElementName = "CustomParameters")]
        [XmlArrayItem(ElementName = "CustomParameter")]
        public CustomParameter[] CustomParameters { get; set; }
    }

    /// <summary>
    /// From and To are strings, so no ordering between them is checked here.
    /// </summary>
    public class DNRange
    {
        public string To { get; set; }
        public string From { get; set; }
    }

    public class OutboundRoute
    {
        public string Append { get; set; }
        public string Prepend { get; set; }
        /// <summary>
        /// A byte, so values outside 0 to 255 make reading the file fail.
        /// </summary>
        public byte StripDigits { get; set; }
        public string Gateway { get; set; }
    }

    public class OutboundRule
    {
        public string Name { get; set; }
        public string NumberLengthRanges { get; set; }
        public string Prefix { get; set; }

        [XmlArray(ElementName = "DNRanges")]
        [XmlArrayItem(ElementName = "DNRange")]
        public DNRange[] DNRanges { get; set; }

        /// <summary>
        /// Groups are Group items inside a wrapper named after the property, DNGroups.
        /// </summary>
        [XmlArrayItem(ElementName = "Group")]
        public string[] DNGroups { get; set; }

        [XmlArray(ElementName = "OutboundRoutes")]
        [XmlArrayItem(ElementName = "OutboundRoute")]
        public OutboundRoute[] OutboundRoutes { get; set; }
    }

    public class GlobalParameter
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class CustomParameter
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public ParameterType ParameterType { get; set; }
        public string Description { get; set; }
        public bool Create { get; set; }
    }

    public class IpEntry
    {
        public string Address { get; set; }
        public string Mask { get; set; }
        public string Description { get; set; }
        public bool Allowed { get; set; }
    }

    /// <summary>
    /// Root object of the setup file.
    /// </summary>
    public class SetupConfig
    {
        /// <summary>
        /// Drops every option with a matching Code, then appends the new one at the end. For [A, B,
        /// A2], where A2 shares A's code, adding A' gives [B, A']. A null Options array is treated
        /// as empty.
        /// </summary>
        public void ReplaceOrAddOption(Option option)
        {
            // The code match is ordinal and case-sensitive, unlike the case-insensitive lookups in
            // ValidateSetupConfig.
            Options = (Options ?? []).ToList().Where(x => x.Code != option.Code).Append(option).ToArray();
        }

        /// <summary>
        /// The answer value that means console mode, and the option code that Deserialize looks up
        /// to find or add that choice.
        /// </summary>
        public const string ConsoleAnswerCode = "console";
        public const string WebOrConsoleRequestCode = "WebOrConsole";

        [XmlArray(ElementName = "tcxinit")]
        [XmlArrayItem(ElementName = "option")]
        public Option[] Options { get; set; }

        /// <summary>
        /// No wrapper element: each trunk is a siptrunk element directly under the root.
        /// </summary>
        [XmlElement(ElementName = "siptrunk")]
        public SipTrunk[] SipData { get; set; }

        [XmlArray(ElementName = "extensions")]
        [XmlArrayItem(ElementName = "extension")]
        public Extension[] Extensions { get; set; }

        [XmlArray(ElementName = "OutboundRules")]
        [XmlArrayItem(ElementName = "OutboundRule")]
        public OutboundRule[] OutboundRules { get; set; }

        [XmlElement(ElementName = "mcwizard")]
        public ManagementConsoleWizardSettings ManagementConsoleWizardSettings { get; set; }

        [XmlArray(ElementName = "CustomParameters")]
        [XmlArrayItem(ElementName = "CustomParameter")]
        public CustomParameter[] CustomParameters { get; set; }

        [XmlArray(ElementName = "IpBlackList")]
        [XmlArrayItem(ElementName = "IpBlackListEntry")]
        public IpEntry[] IpBlackList { get; set; }

        [XmlArray(ElementName = "GlobalParameters")]
        [XmlArrayItem(ElementName = "GlobalParameter")]
        public GlobalParameter[] GlobalParameters { get; set; }

        public string ReportInstallationProgressUrl { get; set; }

        /// <summary>
        /// Called by Deserialize after defaults are applied. It throws InvalidAnswerException at
        /// the first failure, so each call reports only one problem.
        /// </summary>
        private static void ValidateSetupConfig(SetupConfig setupConfig)
        {
            // Matched case-insensitively. When a backup file is named, the two requirements below
            // are skipped and the extension list may be empty.
            string backupFile = setupConfig.Options?.FirstOrDefault(x => x.Code.Equals("BackupFile", StringComparison.OrdinalIgnoreCase))?.Answer;

            if (string.IsNullOrEmpty(backupFile))
            {
                if (setupConfig.Extensions == null || setupConfig.Extensions.Length == 0)
                {
                    throw new InvalidAnswerException("Extensions", "Extensions are required when using SetupConfig.xml");
                }

                // Only the first extension must have an address at this step; the loop below still
                // checks every extension's address.
                if (string.IsNullOrEmpty(setupConfig.Extensions[0].EmailAddress))
                {
                    throw new InvalidAnswerException("Extensions", "First extension should have email address");
                }
            }

            if (setupConfig.Extensions != null)
            {
                // Stays null when the NumberOfExtensions option is missing or not an integer,
                // which skips number checks. An answer of 3 passes 3 as the length to
                // ValidateExtensionNumber for every extension.
                int? extensionLength = null;
                string intStr = setupConfig.Options?.FirstOrDefault(x => x.Code.Equals("NumberOfExtensions", StringComparison.OrdinalIgnoreCase))?.Answer;
                if (intStr != null && int.TryParse(intStr, out int intValue))
                {
                    extensionLength = intValue;
                }

                foreach (Extension extension in setupConfig.Extensions)
                {
                    if (extensionLength.HasValue)
                    {
                        // A non-null result describes the failure; its translation key and
                        // parameters are passed into the exception.
                        Repeat invalidResult = ExtensionNumberProvider.ValidateExtensionNumber(extension.Number, extensionLength.Value, false);
                        if (invalidResult != null)
                        {
                            throw new InvalidAnswerException("Extensions", invalidResult.TranslationKey, invalidResult.Parameters);
                        }
                    }

                    // Every extension's address is checked with a 254-character limit, not only
                    // the first one's.
                    if (!GenericUtilsNet.GenericValidators.IsValidEmail(extension.EmailAddress, 254))
                    {
                        throw new InvalidAnswerException("Extensions", $"Invalid email address '{extension.EmailAddress}' in extension='{extension.Number}'");
                    }
                }

                var emailDuplicate = setupConfig.Extensions
                    .Where(e => !string.IsNullOrEmpty(e.EmailAddress))
                    .GroupBy(e => e.EmailAddress.Trim().ToLowerInvariant())
                    .FirstOrDefault(g => g.Count() > 1)?.FirstOrDefault();

                if (emailDuplicate != null)
                {
                    throw new InvalidAnswerException("Extensions", $"Duplicate extension email {emailDuplicate.EmailAddress} SetupConfig.xml");
                }
            }
        }

        /// <summary>
        /// Parses XML text, then applies defaults and validation. The serializer throws
        /// InvalidOperationException on malformed XML, and validation throws
        /// InvalidAnswerException. forceConsole only rewrites an existing choice, because a missing
        /// choice is added as console anyway.
        /// </summary>
        public static SetupConfig Deserialize(string content, bool forceConsole = false)
        {
            var deserializer = new XmlSerializer(typeof(SetupConfig));
            SetupConfig setupConfig;

            using (StringReader reader = new StringReader(content))
            {
                setupConfig = (SetupConfig)deserializer.Deserialize(reader);
            }

            // Guarantees a non-null array, so this lookup and later option lookups need no null
            // check.
            setupConfig.Options ??= [];

            // An ordinal, case-sensitive match on the code.
            Option fromBoost = setupConfig.Options.FirstOrDefault(o => string.Equals(o.Code, WebOrConsoleRequestCode, StringComparison.Ordinal));

            if (fromBoost == null)
            {
                // If missing then console by default
                fromBoost = new Option()
                {
                    Code = WebOrConsoleRequestCode,
                    Answer = ConsoleAnswerCode
                };

                // Union compares options by Code. Besides putting the new option first, it drops
                // any later option whose Code repeats an earlier one, so [X, Y, X2] becomes [new,
                // X, Y].
                setupConfig.Options = new[] { fromBoost }.Union(setupConfig.Options).ToArray();
            }
            else if (forceConsole)
            {
                fromBoost.Answer = ConsoleAnswerCode;
            }

            // Created before validation so callers can always read the wizard settings without a
            // null check.
            if (setupConfig.ManagementConsoleWizardSettings == null)
            {
                setupConfig.ManagementConsoleWizardSettings = new ManagementConsoleWizardSettings();
            }

            ValidateSetupConfig(setupConfig);

            return setupConfig;
        }

        /// <summary>
        /// Returns the XML as a string whose declaration names UTF-8.
        /// </summary>
        public string Serialize()
        {
            var serializer = new XmlSerializer(typeof(SetupConfig));

            // Utf8StringWriter to get utf8 encoding in xml header
            using var writer = new Utf8StringWriter();
            serializer.Serialize(writer, this);
            return writer.ToString();
        }

        /// <summary>
        /// Writes the XML through a UTF-8 encoder onto the caller's stream; Encoding.UTF8 carries a
        /// byte order mark preamble.
        /// </summary>
        public void Serialize(Stream sw)
        {
            var serializer = new XmlSerializer(typeof(SetupConfig));

            serializer.Serialize(new StreamWriter(sw, Encoding.UTF8), this);
        }


        private class Utf8StringWriter : StringWriter
        {
            /// <summary>
            /// A StringWriter otherwise reports UTF-16, which the serializer would copy into the
            /// declaration; the returned text itself is unaffected.
            /// </summary>
            public override Encoding Encoding => Encoding.UTF8;
        }
    }
}
