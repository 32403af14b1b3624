/*
 * Turns one template file into the provisioning bytes for a single multi-port FXS device.
 * GenerateFor takes the raw template text held in Content and evaluates its conditional blocks. It
 * then runs a fixed chain of substitutions: global placeholders and provisioning links, the
 * language option, the per-port account placeholders built by FillAccounts, template variables,
 * codecs, the time zone and finally custom parameters. The languages, codec priority tables,
 * variables, time zones and enabled/disabled strings all come from the owning FxsTemplate, so an
 * instance is only meaningful once that template has loaded its XML. The result is returned as
 * UTF-8 bytes.
 */
using System.Text;
using _BRIVOLIA.SBC;
using GenericUtilsNet.Directories;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;

namespace SOLLAVEX.Configuration.Templates
{
    /// <summary>
    /// Class that encapsulates common properties of provision files for one particular type/version of IP device.
    /// E.g. request may contain several files to override, with such class, response generation is much easier.
    /// </summary>
    public class FxsDeviceProvContent
    {
        private readonly ILogger logger;
        /// <summary>
        /// Owning template: every lookup table used during generation is read from it on each call,
        /// so it must stay loaded for as long as this instance is used.
        /// </summary>
        private readonly FxsTemplate _owner;

        public StringBuilder Content { get; internal set; } = new StringBuilder(); // actually content of the file by specific vendor

        /// <summary>
        /// Internal, so only code in this assembly builds instances; Content and AllowDownload are
        /// filled in afterwards through their internal setters.
        /// </summary>
        internal FxsDeviceProvContent(ILogger logger, FxsTemplate owner, string filename)
        {
            FileName = filename;
            this.logger = logger;
            _owner = owner;
        }

        public string FileName { get; internal set; }

        public bool AllowDownload { get; internal set; } // taken from XML, there are some HTTP methods enabled to download anyway tho, just need this to sort out whether this is static file or generated one

        /// <summary>
        /// Passes the three remote and SBC methods through unchanged and folds every other method
        /// into LocalLan, so SetProvLinks only ever receives one of four link types.
        /// </summary>
        private static ProvType ProvMethod2ProvType(ProvType mtd)
        {
            return mtd switch
            {
                ProvType.RemoteExt => ProvType.RemoteExt,
                ProvType.RemoteExtSipProxyMgr => ProvType.RemoteExtSipProxyMgr,
                ProvType.SBC => ProvType.SBC,
                _ => ProvType.LocalLan,
            };
        }

        /// <summary>
        /// Resolves the PBX address from the device's provisioning method and local interface; the
        /// only caller passes true for checkIPv6.
        /// </summary>
        private static string GetPBXIP(MultiaccountDevice d, bool checkIPv6)
        {
            return ProvisioningWriter.GetPBXIP(PhoneSystem.Root, d.Provisioning.Method, d.Provisioning.LocalInterface, checkIPv6);
        }

        /// <summary>
        /// Each step works on the output of the one before, so reordering them changes which
        /// placeholders are still present when a later step runs; for example, placeholders brought
        /// in by a language option are still replaced because account, variable, codec and time
        /// zone filling all come after ApplySelectedOption. Throws TemplateException when a
        /// template variable has no stored choice on the device, or when the stored choice is not
        /// one of its listed values.
        /// </summary>
        public byte[] GenerateFor(MultiaccountDevice device, ISbcItemsManager sbcManager)
        {
            var ctx = new FxsContext(_owner, device, sbcManager);

            string content = Content.ToString();
            // Splits the whole template, from offset 0, into conditional and plain segments; each
            // segment's Evaluate returns the text to keep for this device, and empty results are
            // dropped.
            var ifElementsList = ProvisioningWriter.IfElseParser(content, 0);
            var sb = new StringBuilder(content.Length);
            foreach (var templCond in ifElementsList)
            {
                var partial = templCond.Evaluate(content, ctx);
                if (partial.Length > 0)
                    sb.Append(partial);
            }

            // Global placeholders; %%vm_number%% is added only when at least one special menu
            // exists, and it uses the first one.
            Dictionary<string, string> parameters = new()
            {
                {"%%mac_address%%", device.MacAddress},
            };
            using var specMenus = PhoneSystem.Root.GetSpecialMenus().GetDisposer();
            if (specMenus.Length > 0)
            {
                parameters.Add("%%vm_number%%", specMenus[0].Number);
            }
            
            parameters.Add("%%DEVICE_PASSWORD%%", device.Password);
            // A missing SIPPORT parameter yields an empty port rather than leaving the placeholder
            // in the text.
            parameters.Add("%%pbx_sip_port%%", PhoneSystem.Root.GetParameterValue("SIPPORT") ?? string.Empty);

            // SBC-provisioned devices get no %%pbx_ip%% entry, so this dictionary never replaces
            // that placeholder for them.
            if (device.Provisioning.Method != ProvType.SBC)
            {
                parameters.Add("%%pbx_ip%%", GetPBXIP(device, true));
            }

            // The parameters dictionary is passed in along with the text, ahead of the
            // ParamsReplacer call that consumes it.
            sb = TemplatesFactory.SetProvLinks(
                parameters, 
                PhoneSystem.Root, 
                sb, 
                ProvMethod2ProvType(device.Provisioning.Method), 
                _owner.AllowSSLProvisioning, 
                device.Provisioning.LocalInterface, 
                device.Secret
            );

            sb = ParamsReplacer.Replace(sb, parameters);

            // options (if any) must be applied early
            sb = ProvisioningWriter.ApplySelectedOption(sb, _owner.LangNameToVars, device.Language, "english"); // before feeling the parameters

            // apply FXS edition
            sb = FillAccounts(device, sb);

            // apply device-specific variables
            foreach (var variable in _owner.Variables)
            {
                // Every template variable must have a choice stored on the device; a single
                // missing choice aborts the whole file.
                if (!device.VariableChoices.TryGetValue(variable.Name, out string choice))
                {
                    throw new TemplateException($"Variable {variable.Name} is not set");
                }
                // A variable with no listed choices takes the device's stored string verbatim.
                if (variable.Choices.Length == 0)
                {   // single value variable
                    sb = sb.Replace(variable.Name, choice);
                }
                else
                {   // multi-valued variable
                    // Choice names are matched with exact, case-sensitive string equality.
                    if (variable.Choices.FirstOrDefault(x => x.Name.Equals(choice)) is not { } selected) // selected choice
                    {
                        throw new TemplateException($"Value {choice} for variable {variable.Name} is invalid");
                    }
                    if (selected.SingleValue != null)
                    {   // the choice itself has value, just replace the whole variable
                        sb = sb.Replace(variable.Name, selected.SingleValue);
                    }
                    else
                    {   // complex value, need to do two passes: firstly replace all "inner" variables, then finally replace the outer one
                        // Example: for variable %%line%% and a selected choice holding the key
                        // port, the placeholder %%line.port%% is replaced with that pair's value;
                        // the bare %%line%% is not replaced in this branch.
                        var prefix = variable.Name.Replace("%%", "");
                        foreach (var pair in selected.Values) // for each key-value pair in the choice
                        {
                            var key = string.Format("%%{0}.{1}%%", prefix, pair.Key);
                            sb = sb.Replace(key, pair.Value);
                        }
                    }
                }
            }

            // The device's codecs are ordered by priority: the codec at index i is looked up in
            // the table for priority i + 1, so the second codec is searched in the list under key
            // "2". A codec missing from that list adds null, and a priority with no table entry
            // throws KeyNotFoundException.
            var codecPriorities = new List<CodecPriority>();
            for (int i = 0; i < device.Codecs.Length; i++)
            {
                codecPriorities.Add(
                    _owner.Codecs.CodecPrToCodecs[(i + 1).ToString()] // list of codecs with current priority
                        .FirstOrDefault(x => x.Value == device.Codecs[i]) // pick up the one we need
                );
            }
            sb = ProvisioningWriter.ParseCodecs(sb, _owner.Codecs, codecPriorities);

            // An explicit device time zone is resolved by name through ParseTimeZone; an empty one
            // switches to the automatic selection below.
            if (!string.IsNullOrEmpty(device.TimeZone))
            {
                sb = ProvisioningWriter.ParseTimeZone(logger, sb, _owner.TimeZones, device.TimeZone, "%%timezone%%");
            }
            else
            {
                // Auto mode
                using var group = PhoneSystem.Root.GetDNByNumber(device.Group) as Group;
                // The group is disposed when this else block ends. If the group has no zone, the
                // template default is used. If it has one, the zone is matched first by Id and
                // then by offset. The last resort is the zone with Id "36".
                Timezone groupTimezone = group?.GetInternalTimezone();
                TimeZoneData pickedTimezone = null;

                if (groupTimezone == null)
                {
                    pickedTimezone = ProvisioningWriter.GetDefaultTimeZone(logger, _owner.TimeZones);
                }
                else
                {
                    // Only an exact Id match counts at this step.
                    pickedTimezone = _owner.TimeZones.Values.FirstOrDefault(x => x.Id == groupTimezone.Id);
                }

                if (pickedTimezone != null)
                {
                    var sourceString = groupTimezone == null ? "globally" : "by group";
                    logger.LogInformation("PRV: Timezone '{DeviceTimezoneName}' is assigned {Source} to the DECT {DeviceName}", pickedTimezone.Name, sourceString, device.Name);
                }
                else if (groupTimezone != null)
                {
                    // picking by offset if previous steps didn't succeed
                    var timeZones = _owner.TimeZones.Values.Where(x => x.Zone == groupTimezone.Offset).ToArray();
                    if (timeZones.Length == 0)
                    {
                        logger.LogInformation("PRV: No timezone has matched by offset {Offset} for the DECT {Name}", groupTimezone.Offset, device.Name);
                    }
                    else
                    {
                        // When several zones share the offset, the first one in the dictionary's
                        // enumeration order is taken.
                        pickedTimezone = timeZones[0];
                        if (timeZones.Length == 1)
                        {
                            logger.LogInformation("PRV: Timezone '{DeviceTimezoneName}' has matched by offset {GroupTimezoneOffset} for the DECT {DeviceName}", pickedTimezone.Name, groupTimezone.Offset, device.Name);
                        }
                        else
                        {
                            logger.LogInformation("PRV: Timezone '{DeviceTimezoneName}' has been selected by offset {GroupTimezoneOffset} (from {Length}) for the DECT {DeviceName}", pickedTimezone.Name, groupTimezone.Offset, timeZones.Length, device.Name);
                        }
                    }
                }

                // default zone if nothing was found
                if (pickedTimezone == null)
                {
                    logger.LogInformation("PRV: Failed to find a suitable timezone, forcing GMT 0:00");
                    // Still yields null when the template defines no zone with Id "36", and in
                    // that case ReplaceTimeZoneParameter receives null.
                    pickedTimezone = _owner.TimeZones.Values.Where(x => x.Id == "36").FirstOrDefault(); // GMT 0:00
                }

                sb = ProvisioningWriter.ReplaceTimeZoneParameter(sb, "%%timezone%%", pickedTimezone);
            }

            bool unknownEncountered = false;
            string unformatted = sb.ToString();
            // Custom parameters are replaced last, on a plain string, after all template-specific
            // placeholders.
            unformatted = ProvisioningWriter.ReplaceCustomParameters(PhoneSystem.Root, unformatted, ref unknownEncountered);

            return Encoding.UTF8.GetBytes(unformatted);
        }

        /// <summary>
        /// "No" is optional for "Extension enabled" value
        /// </summary>
        private StringBuilder FillAccounts(MultiaccountDevice device, StringBuilder contents)
        {
            // Six placeholders per port, so the capacity matches exactly what the loop adds.
            var parameters = new Dictionary<string, string>(device.FxsLineCount * 6); // we fill variables for each FXS port

            // Keyed by port number. Empty lines are left out, so their ports fall through to the
            // disabled values below. Two non-empty lines with the same Key make ToDictionary
            // throw.
            var definedLines = device.FxsLines.Where(x => !x.IsEmpty).ToDictionary(x => x.Key, x => x); // just to make processing a bit simpler

            // Ports are numbered from 1 and formatted with two digits: port 3 fills
            // %%ext_03_enabled%%, %%ext_first_name_03%% and so on.
            for (int i = 1; i <= device.FxsLineCount; i++)
            {
                FaxExtension faxExtension = null;
                Extension extension = null;

                if (definedLines.TryGetValue(i, out var line))
                {
                    // A line whose number no longer resolves to a DN is written as disabled with
                    // blank fields instead of failing the file.
                    if (PhoneSystem.Root.GetDNByNumber(line.Number) is not DN dn)
                    {   // looks like a deleted ext - HTTP edition is bad as it doesn't catch these cases,
                        //  however MC does it better, so fill with dummies
                        parameters.Add($"%%ext_{i:00}_enabled%%", _owner.ExtensionDisabledString);
                        parameters.Add($"%%ext_first_name_{i:00}%%", "");
                        parameters.Add($"%%ext_last_name_{i:00}%%", "");
                        parameters.Add($"%%ext_int_num_{i:00}%%", "");
                        parameters.Add($"%%ext_auth_id_{i:00}%%", "");
                        parameters.Add($"%%ext_auth_pw_{i:00}%%", "");
                        continue;
                    }

                    // A DN of neither type still marks the port enabled and fills the number, but
                    // leaves the names and credentials empty.
                    extension = dn as Extension;
                    faxExtension = dn as FaxExtension;
                }

                // line is null here when the port has no defined line, which selects the disabled
                // string.
                parameters.Add($"%%ext_{i:00}_enabled%%", line != null ? _owner.ExtensionEnabledString : _owner.ExtensionDisabledString);
                parameters.Add($"%%ext_first_name_{i:00}%%", extension?.FirstName ?? "");
                parameters.Add($"%%ext_last_name_{i:00}%%", extension?.LastName ?? "");

                parameters.Add($"%%ext_int_num_{i:00}%%", line?.Number ?? "");

                // Credentials come from the extension when the DN is one, otherwise from the fax
                // extension.
                parameters.Add($"%%ext_auth_id_{i:00}%%", extension?.AuthID ?? faxExtension?.AuthID ?? "");
                parameters.Add($"%%ext_auth_pw_{i:00}%%", extension?.AuthPassword ?? faxExtension?.AuthPassword ?? "");

                // Disposed per port once its values have been copied into the dictionary.
                extension?.Dispose();
                faxExtension?.Dispose();
            }

            return ParamsReplacer.Replace(contents, parameters);
        }
    }
}
