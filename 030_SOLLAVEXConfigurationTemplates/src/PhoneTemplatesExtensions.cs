/*
 * Extension helpers over phone templates and devices. They build codec lists, look up entries in
 * the Phones list by filename and model, and match a device to a template while honouring its
 * custom flag. They also write a time zone parameter into the phone system once for each distinct
 * parameter name, and split a device's model string into vendor and model number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace SOLLAVEX.Configuration.Templates;

public static class PhoneTemplatesExtensions
{
    public static string[] GetSupportedCodecs(this PhoneTemplate _template)
    {
        if (_template.CodecPrToCodecs != null && _template.CodecPrToCodecs.Count > 0)
        {
            // The supported codecs are those listed under priority key "1".
            return _template.CodecPrToCodecs["1"].Select(codec => codec.DisplayText)
                            .ToArray() ?? [];
        }

        return [];
    }

    public static string[] GetDefaultCodecSet(this PhoneTemplate _template)
    {
        if (_template.CodecPrToCodecs == null || _template.CodecPrToCodecs.Count == 0)
        {
            return [];
        }

        string[] keys = _template.CodecPrToCodecs.Keys.ToArray();
        // The keys are strings, so they are ordered by length and then by character, which puts
        // numeric keys 1, 2 and 10 in priority order 1, 2 and 10.
        Array.Sort(keys, (a, b) => a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b));

        return keys.Select(key => _template.CodecPrToCodecs[key].First().DisplayText).ToArray();
    }

    public static PhoneTemplate? GetPhoneTemplateByName(this IPhoneTemplates factory, string templateFileName,
                                                        string model)
    {
        foreach (PhoneTemplate templ in factory.Phones)
        {
            // Both comparisons ignore case, and the first match in Phones order wins, so a stock
            // template beats a custom one with the same file and model.
            if (templ.ActualFileName.Equals(templateFileName, StringComparison.OrdinalIgnoreCase) &&
                templ.Name.Equals(model, StringComparison.OrdinalIgnoreCase))
            {
                return templ;
            }
        }

        return null;
    }

    private static bool StringToBool(string? val)
    {
        if (string.IsNullOrEmpty(val))
            return false;
        // Only "true" in any letter case, or exactly "1", counts as true.
        return val.Equals("true", StringComparison.OrdinalIgnoreCase) || val.Equals("1");
    }

    public static PhoneTemplate? GetPhoneTemplateOfDevice(this IPhoneTemplates factory, PhoneDevice d)
    {
        // Here ProvisioningFilename carries the device's custom flag, which StringToBool parses.
        bool isCustom = StringToBool(d.ProvisioningFilename);
        PhoneTemplate? defTempl = null;
        foreach (var templ in factory.Phones)
        {
            // Matches filename and model exactly and case-sensitively. A match with the same
            // custom flag returns at once; otherwise the last other match is kept as the fallback.
            if (templ.ActualFileName == d.TemplateFilename && templ.Name == d.ProvisioningFilename2)
            {
                if (isCustom == templ.IsCustom)
                    return templ;
                defTempl = templ;
            }
        }

        return defTempl;
    }

    internal enum UiTemplateType
    {
        Supported,
        Preferred,
        Custom,
        Thirdparty
    }

    public static void SetTimezone(this IPhoneTemplates factory, IPhoneSystem root, string timeZoneId,
                                          string timeZoneOffset)
    {
        Dictionary<string, PhoneTemplate> timeZonesParameters = new();
        foreach (var templ in factory.Phones)
        {
            // Keeps one template per parameter name, the first in Phones order, so a stock
            // template supplies the zone table when stock and custom templates share a name.
            if (templ.TimeZonePrmName != null && !timeZonesParameters.ContainsKey(templ.TimeZonePrmName))
            {
                timeZonesParameters[templ.TimeZonePrmName] = templ;
            }
        }

        foreach (KeyValuePair<string, PhoneTemplate> templPair in timeZonesParameters)
        {
            string prmName = templPair.Key;
            PhoneTemplate templ = templPair.Value;
            if (string.IsNullOrEmpty(prmName))
                continue;

            TimeZoneData tzCountryFirst = new TimeZoneData() { Name = null! };
            TimeZoneData tzOffset = new TimeZoneData() { Name = null! };
            TimeZoneData tzUtcFirst = new TimeZoneData() { Name = null! };
            if (templ.TimeZones != null)
                foreach (var kv in templ.TimeZones)
                {
                    // A match on Id wins and ends the scan. The offset match and the "0:00" match
                    // are first-seen fallbacks, used in that order.
                    if (kv.Value.Id == timeZoneId)
                    {
                        tzCountryFirst = kv.Value;
                        break;
                    }

                    if (string.IsNullOrEmpty(tzOffset.Name) && kv.Value.Zone == timeZoneOffset)
                    {
                        tzOffset = kv.Value;
                    }

                    if (string.IsNullOrEmpty(tzUtcFirst.Name) && kv.Value.Zone == "0:00")
                    {
                        tzUtcFirst = kv.Value;
                    }
                }

            // If no zone matched, the parameter is left unchanged.
            if (!string.IsNullOrEmpty(tzCountryFirst.Name))
            {
                root.SetParameter(prmName.ToUpperInvariant(), tzCountryFirst.Name, ParameterType.NoTranslate);
            }
            else if (!string.IsNullOrEmpty(tzOffset.Name))
            {
                root.SetParameter(prmName.ToUpperInvariant(), tzOffset.Name, ParameterType.NoTranslate);
            }
            else if (!string.IsNullOrEmpty(tzUtcFirst.Name))
            {
                root.SetParameter(prmName.ToUpperInvariant(), tzUtcFirst.Name, ParameterType.NoTranslate);
            }
        }
    }

    public static string GetModel(this PhoneDevice pd) => pd.ProvisioningFilename2;

    public static (string vendor, string model) GetVendorModel(this PhoneDevice pd)
    {
        var model = pd.GetModel();
        // Splits at the first space: "Vendor X100 Pro" gives ("Vendor", "X100 Pro"), and a model
        // with no space gives two empty strings.
        int i = model.IndexOf(' ');
        if (i == -1)
            return ("", "");
        var vendor = model.Substring(0, i);
        var modelNum = model.Substring(i + 1);
        return (vendor, modelNum);
    }
}
