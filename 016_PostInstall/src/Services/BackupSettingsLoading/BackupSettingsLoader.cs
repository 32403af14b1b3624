/*
 * Reads a backup archive through _brivoliaRestore, which yields the archive's database XML, and
 * maps that XML into BackupSettings that prefill the setup wizard. Load owns the file stream and
 * the restore object, and turns expected file, archive and XML failures into a logged null result.
 * GetBackupSettingsInternal fills the header, license, certificate and FQDN fields first, then
 * calls the wizard and owner builders. It passes its partly filled result to the wizard builder so
 * the country-code rules can compare against the parsed backup version and countries version.
 * Lookups are null-conditional chains, so missing elements mostly leave fields null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using _BRIVOLIA.BackupRestore;
using _BRIVOLIA.Mail;
using GenericUtilsNet.Directories;
using Microsoft.Extensions.Logging;
using PostInstall.Logger;
using static GenericUtilsNet.ParameterDefinitions;

namespace PostInstall.Services.BackupSettingsLoading
{
    internal sealed class BackupSettingsLoader : IBackupSettingsLoader
    {
        private ILogger<BackupSettingsLoader> _logger;

        public BackupSettingsLoader(ILogger<BackupSettingsLoader> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Returns null when the XML can't be read or when one of the caught exceptions occurs. Any
        /// other exception type reaches the caller.
        /// </summary>
        public BackupSettings Load(string pathToFile, string password)
        {
            var passwordSet = !string.IsNullOrEmpty(password);
            _logger.LogInformation("Reading backup from `{Path}`, encrypted = {Value}", pathToFile, passwordSet);
            BackupSettings result = null;

            try
            {
                XDocument xml = null;
                // The stream and the restore object are disposed before the XML is mapped, so
                // everything later works only on the in-memory XDocument.
                using (var fs = File.OpenRead(pathToFile))
                using (var restoreLib = new _brivoliaRestore(_logger))
                {
                    // A null or empty password means the archive is read unencrypted. Any other
                    // value switches on decryption before reading.
                    if (passwordSet)
                    {
                        // Enable Cryptography
                        restoreLib.EncryptionEnabled = true;

                        restoreLib.SetPassword(password);
                    }

                    xml = restoreLib.ReadDbXml(fs);
                }

                if (xml is null)
                {
                    _logger.LogInformation("Can't read XML from backup");
                    return null;
                }

                result = GetBackupSettingsInternal(xml);
            }
            catch (PathTooLongException ex)
            {
                _logger.LogInformation(ex, "Path To Long");
            }
            catch (IOException ex)
            {
                _logger.LogInformation(ex, "IO exception");
            }
            catch (UnauthorizedAccessException ex)
            {
                _logger.LogInformation(ex, "Unauthorized Access");
            }
            catch (NotSupportedException ex)
            {
                _logger.LogInformation(ex, "Not supported (invalid archive)");
            }
            catch (InvalidDataException ex)
            {
                _logger.LogInformation(ex, "Invalid data (invalid archive)");
            }
            catch (XmlException ex)
            {
                if (passwordSet)
                {
                    // Most probably the password is invalid here.
                    _logger.LogInformation("Password is invalid");
                }
                else
                {
                    _logger.LogInformation(ex, "Xml Exception (invalid xml in archive)");
                }
            }
            return result;
        }

        /// <summary>
        /// Assumes xml.Root is present, because root is dereferenced without a null check. Each
        /// section is read independently, so one missing section doesn't stop the others.
        /// </summary>
        private static BackupSettings GetBackupSettingsInternal(XDocument xml)
        {
            var result = new BackupSettings();

            XElement root = xml.Root;
            var backupVersion = root.Element("header")?.Element("version")?.Value;
            // Example: a header version "15.0.60903.0" parses to a Version. An empty or unparsable
            // header leaves result.Version null, which the country-code rules treat as older than
            // every threshold.
            if (!string.IsNullOrEmpty(backupVersion) && Version.TryParse(backupVersion, out var version) && version != null)
            {
                result.Version = version;
            }

            // Starts at 0 so that a missing or non-numeric parameter counts as older than
            // Countries.Version and triggers the extra codes added later.
            result.CountriesVersion = 0;
            var countriesVersion = GetParameterValue(xml, "CURRENT_COUNTRIES_VERSION");
            if (!string.IsNullOrEmpty(countriesVersion) && int.TryParse(countriesVersion, out var countriesVersionInt))
            {
                result.CountriesVersion = countriesVersionInt;
            }


            result.LicenseKey = root.Element("license")?.Element("licensekey")?.Value;
            result.Certificate = ExtractCertificate(root.Element("certificate"));
            result.FqdnSettings = ExtractFqdnSettings(root.Element("fqdn"));

            var enableDnsHelperValue = GetParameterValue(xml, "ENABLE_DNS_HELPER");
            // Only the exact strings "0" and "1" change EnableDnsHelper. Any other value, or no
            // parameter at all, leaves the property unchanged.
            if (string.Equals(enableDnsHelperValue, "0", StringComparison.Ordinal))
            {
                result.EnableDnsHelper = false;
            }
            else if (string.Equals(enableDnsHelperValue, "1", StringComparison.Ordinal))
            {
                result.EnableDnsHelper = true;
            }

            result.ManagementConsoleWizardSettings = GetManagementConsoleWizardSettings(result, xml);
            result.SystemOwnerSettings = GetSystemOwnerSettings(xml);

            return result;
        }

        /// <summary>
        /// Reads result.Version and result.CountriesVersion, so it must run after
        /// GetBackupSettingsInternal has set them.
        /// </summary>
        private static ManagementConsoleWizardSettings GetManagementConsoleWizardSettings(BackupSettings result, XDocument xml)
        {
            var mcws = new ManagementConsoleWizardSettings();
            mcws.ExtensionLength = GetIntValue(xml, ExtNoLength.Name);
            // GetIntValue returns 0 when the value is missing or unparsable, so only a positive
            // length is marked as restored.
            if (mcws.ExtensionLength > 0)
            {
                mcws.RestoredFromBackupFields.Add(s => s.ExtensionLength);
            }

            mcws.CountryName = GetParameterValue(xml, CountryIndexName.Name);
            var country = Countries.GetCountry(mcws.CountryName ?? string.Empty);
            mcws.CountryCode = country?.CountryCode;
            mcws.CountryExitCode = country?.ExitCode;

            // The three states are kept apart: null when the parameter is absent, which skips the
            // code merging below; empty string when the parameter exists with no value; otherwise
            // the stored list.
            mcws.NotAllowedCountryCodes = HasParameter(xml, NotAllowedCountryCodes.Name) ? GetParameterValue(xml, NotAllowedCountryCodes.Name) ?? string.Empty : null;

            if (mcws.NotAllowedCountryCodes != null)
            {
                // HashSet<> to store already existing country codes to not replicate them.
                var existingCodes = new HashSet<string>(mcws.NotAllowedCountryCodes.Split(','));

                // Starting from `15.0.60903.0` version the codes list was changed.
                if (result.Version == null || result.Version < new Version("15.0.60903.0"))
                {
                    // Each listed code is added in two forms, the country exit code followed by
                    // the digits and "+" followed by the digits. That makes 26 candidates. With
                    // exit code "00", "870" gives "00870" and "+870". With a null exit code, the
                    // first form is just "870".
                    var codesToAdd = new[] { "870", "871", "873", "874", "875", "876", "877", "878", "879", "881", "882", "883", "979" }.SelectMany(s => new[] { mcws.CountryExitCode + s, $"+{s}" }).ToArray();
                    mcws.NotAllowedCountryCodes = AddCodes(mcws.NotAllowedCountryCodes, existingCodes, codesToAdd);
                }

                if (result.CountriesVersion < Countries.Version)
                {
                    mcws.NotAllowedCountryCodes = AddCodes(mcws.NotAllowedCountryCodes, existingCodes, new[] { $"{mcws.CountryExitCode}383", "+383" });
                }
            }

            mcws.OperatorExtension = GetParameterValue(xml, OperatorExt.Name);
            mcws.PrompSetId = GetParameterValue(xml, CurrPromptName.Name);

            // The port is folded into the host string only when it differs from the default for
            // the chosen mode, 587 with TLS and 25 without.
            mcws.SmtpServer = GetMailSetting(xml, "mailServerHost");
            var smtpPortValue = GetMailSetting(xml, "mailServerPort");
            var hasPort = int.TryParse(smtpPortValue, out var smtpPort);
            var smtpUseTLSValue = GetMailSetting(xml, "mailServerUseTLS");
            mcws.SmtpEnableSsl = string.Equals(smtpUseTLSValue, "true", StringComparison.OrdinalIgnoreCase);
            // Marked whenever the backup has any TLS value, so a restored false is recorded too.
            if (!string.IsNullOrEmpty(smtpUseTLSValue))
            {
                mcws.RestoredFromBackupFields.Add(s => s.SmtpEnableSsl);
            }

            if (hasPort)
            {
                // Example: host "smtp.example.com", TLS "true", port 587 gives no suffix. TLS
                // "false" with port 2525 gives "smtp.example.com:2525". An unparsable or missing
                // port also gives no suffix.
                if ((mcws.SmtpEnableSsl && smtpPort == 587) || (!mcws.SmtpEnableSsl && smtpPort == 25))
                {
                    smtpPortValue = string.Empty;
                }
                else
                {
                    smtpPortValue = $":{smtpPortValue}";
                }
            }
            else
            {
                smtpPortValue = string.Empty;
            }

            if (!string.IsNullOrEmpty(mcws.SmtpServer))
            {
                mcws.SmtpServer += smtpPortValue;
            }

            mcws.SmtpReplyToAddress = GetMailSetting(xml, "mailFromAddress");
            mcws.SmtpUserName = GetMailSetting(xml, "mailServerUser");
            mcws.SmtpPassword = GetMailSetting(xml, "mailServerPassword");
            var smtpServerType = GetParameterValue(xml, "MAIL_SERVER_TYPE");
            // Any server type not in MailServerTypes.WellKnownTypes becomes "Custom". A settings
            // object is created when either a type or a host exists, and its name falls back to
            // "Custom" when the type is empty.
            if (!string.IsNullOrEmpty(smtpServerType) && !MailServerTypes.WellKnownTypes.Contains(smtpServerType))
            {
                smtpServerType = "Custom";
            }
            if ((!string.IsNullOrEmpty(smtpServerType)) || !string.IsNullOrEmpty(mcws.SmtpServer))
            {
                mcws.SmtpServerSettings = new SmtpServerSettings
                {
                    Name = string.IsNullOrEmpty(smtpServerType) ? "Custom" : smtpServerType,
                };
            }

            mcws.SystemLanguage = GetParameterValue(xml, "SYSTEM_LANGUAGE_OVERRIDE");
            mcws.TimezoneId = GetParameterValue(xml, "TIMEZONE_GLOBAL_ID");
            if (!string.IsNullOrEmpty(mcws.TimezoneId))
            {
                mcws.TimezoneOffset = Timezones.GetTimezone(mcws.TimezoneId)?.Offset;
            }

            // Only the first Tenant element is used, both for the voicemail menu number and for
            // the operator extension lookup below.
            var voicemailExtension = xml.Root?.Element("Tenants")?.Elements("Tenant")?.FirstOrDefault();
            mcws.VoicemailExtension = voicemailExtension?.Element("DN")?.Element("SpecialMenu")?.Element("Number")?.Value;

            mcws.LicenseCompanyName = GetLicenseSetting(xml, "company");
            mcws.LicenseContactName = GetLicenseSetting(xml, "contact");
            mcws.LicenseCountry = GetLicenseSetting(xml, "country");
            mcws.LicenseMail = GetLicenseSetting(xml, "adminemail");
            // The admin email is taken from the license contact email.
            mcws.AdminEmail = mcws.LicenseMail;
            mcws.LicensePhone = GetLicenseSetting(xml, "phone");
            mcws.LicenseResellerName = GetLicenseSetting(xml, "reseller");
            // Finds the first-tenant extension whose Number matches the operator extension,
            // ignoring case. Its name, email and SERVICES_ACCESS_PASSWORD property value fill the
            // operator fields.
            var operatorExtData = voicemailExtension?.Element("DN")?.Elements("Extension")?.FirstOrDefault(e => string.Equals(e.Element("Number")?.Value, mcws.OperatorExtension, StringComparison.OrdinalIgnoreCase));
            mcws.OperatorExtensionFirstName = operatorExtData?.Element("FirstName")?.Value;
            mcws.OperatorExtensionLastName = operatorExtData?.Element("LastName")?.Value;
            mcws.OperatorExtensionEmailAddress = operatorExtData?.Element("EmailAddress")?.Value;
            mcws.OperatorExtensionPassword = operatorExtData?.Element("Properties")?.Elements()?.FirstOrDefault(e => string.Equals(e.Element("Name")?.Value, "SERVICES_ACCESS_PASSWORD", StringComparison.Ordinal))?.Element("Value")?.Value;

            // Runs last, after every field has been assigned.
            mcws.RestoredFromBackupFields.SetNotEmptyFieldsAsRestoredFromBackup(mcws);

            return mcws;
        }

        /// <summary>
        /// Walks Tenants/Tenant/Groups/Group/Members/Member in the first tenant and keeps members
        /// that have a role element whose name attribute is exactly "system_owners". The first such
        /// member whose DN attribute matches an extension Number wins. Returns null if none match.
        /// </summary>
        private static SystemOwnerSettings GetSystemOwnerSettings(XDocument xml)
        {
            var tenant = xml.Root?.Element("Tenants")?.Elements("Tenant")?.FirstOrDefault();
            var systemOwnerExtensions = tenant?.Element("Groups")
                ?.Elements("Group")
                .Elements("Members")
                .Elements("Member")
                .Where(m => m.Elements("role").Any(r => string.Equals("system_owners", r?.Attribute("name")?.Value, StringComparison.Ordinal)));
            foreach (var systemOwner in systemOwnerExtensions ?? Array.Empty<XElement>())
            {
                var systemOwnerExtensionNumber = systemOwner?.Attribute("DN")?.Value;
                if (!string.IsNullOrEmpty(systemOwnerExtensionNumber))
                {
                    var firstSystemOwnerExtension = tenant?.Element("DN")?.Elements("Extension")?.FirstOrDefault(e => string.Equals(e.Element("Number")?.Value, systemOwnerExtensionNumber, StringComparison.OrdinalIgnoreCase));
                    if (firstSystemOwnerExtension != null)
                    {
                        var result = new SystemOwnerSettings
                        {
                            Email = firstSystemOwnerExtension.Element("EmailAddress")?.Value,
                        };
                        var isUniqEmail = tenant?.Element("DN")?.Elements("Extension")?.Any(e => !string.Equals(e.Element("Number")?.Value, systemOwnerExtensionNumber, StringComparison.OrdinalIgnoreCase) && string.Equals(e.Element("EmailAddress")?.Value?.Trim(), result.Email?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? false;
                        result.Username = isUniqEmail || string.IsNullOrEmpty(result.Email) ? systemOwnerExtensionNumber : result.Email;
                        return result;
                    }
                }
            }

            return null;
        }

        private static string GetParameterValue(XDocument xmlDocument, string parameterName)
        {
            // Searches all Parameter descendants under Parameters, compares names ignoring case,
            // and returns the first match's Value. Returns null if the parameter is absent or has
            // no Value element.
            return xmlDocument.Root?.Element("Parameters")?.Descendants("Parameter")?.Where(d => string.Equals(d.Element("Name")?.Value, parameterName, StringComparison.OrdinalIgnoreCase))?.FirstOrDefault()?.Element("Value")?.Value;
        }

        private static bool HasParameter(XDocument xmlDocument, string parameterName)
        {
            // Tells a parameter that is present with no Value apart from one that is absent, which
            // GetParameterValue alone cannot do.
            return xmlDocument.Root?.Element("Parameters")?.Descendants("Parameter")?.Where(d => string.Equals(d.Element("Name")?.Value, parameterName, StringComparison.OrdinalIgnoreCase))?.Any() == true;
        }

        private static int GetIntValue(XDocument xmlDocument, string parameterName)
        {
            var parameterValue = GetParameterValue(xmlDocument, parameterName);
            // A failed parse leaves result at 0, so a missing parameter and "0" give the same
            // value.
            _ = int.TryParse(parameterValue, out var result);
            return result;
        }

        private static string GetMailSetting(XDocument xmlDocument, string parameterName)
        {
            // Returns the first element with this name anywhere under mailSettings, at any depth.
            return xmlDocument.Root?.Element("mailSettings")?.Descendants(parameterName).FirstOrDefault()?.Value;
        }

        private static string GetLicenseSetting(XDocument xmlDocument, string parameterName)
        {
            return xmlDocument.Root?.Element("license")?.Element(parameterName)?.Value;
        }

        /// <summary>
        /// Appends each code not in existingCodes after a comma. Example: "a,b" with codes
        /// {"b","c"} gives "a,b,c".
        /// </summary>
        private static string AddCodes(string sourceString, HashSet<string> existingCodes, string[] codesToAdd)
        {
            foreach (var codeToAdd in codesToAdd)
            {
                if (!existingCodes.Contains(codeToAdd))
                {
                    sourceString = sourceString + "," + codeToAdd;
                }
            }

            return sourceString;
        }

        /// <summary>
        /// Each part is Base64 text in its own child element. A missing child gives a null byte
        /// array, while a missing certificate element gives a null Certificate.
        /// </summary>
        internal static Certificate ExtractCertificate(XElement element)
        {
            if (element != null)
            {
                var cert = ConvertFromTextToBytes(element.Element("certificate")?.Value);
                var certKey = ConvertFromTextToBytes(element.Element("certificateKey")?.Value);
                var csr = ConvertFromTextToBytes(element.Element("csr")?.Value);

                var result = new Certificate
                {
                    CertificateContent = cert,
                    CertificateKeyContent = certKey,
                    CsrContent = csr,
                };
                return result;
            }

            return null;
        }

        internal static byte[] ConvertFromTextToBytes(string value)
        {
            if (value != null)
            {
                // Throws FormatException for text that isn't valid Base64.
                return Convert.FromBase64String(value);
            }

            return null;
        }

        /// <summary>
        /// A missing fqdn element gives null. Missing child elements give null strings.
        /// </summary>
        internal static FqdnSettings ExtractFqdnSettings(XElement fqdnElement)
        {
            if (fqdnElement != null)
            {
                var result = new FqdnSettings
                {
                    ExternalFqdn = fqdnElement.Element("externalFqdn")?.Value,
                    InternalFqdn = fqdnElement.Element("internalFqdn")?.Value,
                    FqdnDomainCode = fqdnElement.Element("domainCode")?.Value,
                };

                return result;
            }

            return null;
        }
    }
}
