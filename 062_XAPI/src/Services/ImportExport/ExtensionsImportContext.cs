/*
 * Loads, once per import, the reference data that CSV extension rows are checked against. The
 * constructor reads the tenant, templates, default group and all DNs from the phone-system
 * accessor, then builds lookup sets from them: numbers in use, click-to-call IDs, friendly names
 * and MACs. It also maps each external line's DID numbers to that line. Dispose the context after
 * the import so the tenant and DN objects are released.
 */
using ConfigurationManagementModel;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using System;
using System.Collections.Generic;
using System.Linq;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;
using Tenant = SOLLAVEX.Configuration.Tenant;

namespace XAPI.Services.ImportExport;

public sealed class ExtensionsImportContext : IDisposable
{
    public Tenant Tenant { get; }
    public ICsvColumns CsvColumns { get; }
    public int Enl { get; }
    public HashSet<string> TemplateNames { get; } = new();
    public Dictionary<string, PhoneTemplate> Templates { get; }
    public string DefaultGroupName { get; }
    public HashSet<string> Numbers { get; }
    public DN[] DNs { get; }
    /// <summary>
    /// Friendly names, click-to-call IDs and MACs ignore case, so "AA:BB" and "aa:bb" count as one
    /// entry; Numbers compares case-sensitively.
    /// </summary>
    public HashSet<string> FriendlyNames { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> C2CIDs { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> MACs { get; } = new(StringComparer.OrdinalIgnoreCase);
    public string[] ExcludeNumbers { get; }
    public Dictionary<string, Tuple<ExternalLine, Extension>> Routes { get; }

    public ExtensionsImportContext(ITenant tenant, IPhoneTemplates templateService, IPhoneSystem phoneSystemAccessor, ICsvColumns csvColumns)
    {
        Tenant = phoneSystemAccessor.GetTenant();
        Enl = phoneSystemAccessor.GetENL();
        ExcludeNumbers = phoneSystemAccessor.GetEmergencyNumbers();
        CsvColumns = csvColumns;
        var templates = templateService.Phones.ToArray();
        foreach (var t in templates) TemplateNames.Add(t.ActualFileName);
        // ToDictionary throws if two templates share a TemplateFilename; TemplateNames above uses
        // ActualFileName instead.
        Templates = templates.ToDictionary(x => x.TemplateFilename);
        DefaultGroupName = phoneSystemAccessor.GetDefaultGroupName();
        DNs = phoneSystemAccessor.GetDN();
        // Emergency numbers are added to the DN numbers, so a row reusing either kind of number
        // counts as taken.
        Numbers = new HashSet<string>(DNs.Select(x => x.Number).Concat(phoneSystemAccessor.GetEmergencyNumbers()));
        Routes = new Dictionary<string, Tuple<ExternalLine, Extension>>();
        foreach (var i in tenant.GetExternalLines())
        {
            // A DID listed on two external lines maps to the line enumerated last; the Extension
            // half stays null here.
            foreach (var k in i.GetDIDNumbers()) Routes[k] = new Tuple<ExternalLine, Extension>(i, null);
        }

        foreach (var extension in DNs)
        {
            var x = extension.GetPropertyValue("C2CID");
            if (!string.IsNullOrEmpty(x)) C2CIDs.Add(x);
            var y = extension.GetPropertyValue("WM_FRIENDLYNAME");
            if (!string.IsNullOrEmpty(y)) FriendlyNames.Add(y);
            // Only Extension objects with at least one phone device add MACs.
            if (extension is Extension { PhoneDevices.Length: > 0 } e) MACs.UnionWith(e.PhoneDevices.Select(m => m.MAC));
        }
    }

    public void Dispose()
    {
        Tenant?.Dispose();
        DNs.GetDisposer().Dispose();
    }
}
