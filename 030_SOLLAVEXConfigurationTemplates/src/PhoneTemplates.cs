/*
 * Keeps a lazily built, lock-guarded cache of the phone templates in the "phones" template
 * subfolder. The cache is rebuilt on the first read after the folder-change callback clears the
 * ready flag. PopulateList loads each file through TemplateFactory, which keeps only XML documents
 * that declare a phone template, and then expands each template into one entry per model mapping.
 * GetTemplateFor walks an extension's devices through that Phones list to find the template whose
 * model mapping fits the registering user agent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using GenericUtilsNet;

using Microsoft.Extensions.Logging;

namespace SOLLAVEX.Configuration.Templates;

public sealed class PhoneTemplates : IDisposable, IPhoneTemplates
{
    private const string SubfolderName = "phones";
    private readonly ILogger<PhoneTemplates> logger;
    private readonly ITemplateFolders _templateFolders;
    /// <summary>
    /// False until PopulateList finishes and cleared by the change callback, so the next read of
    /// TemplateFiles or Phones rebuilds both arrays.
    /// </summary>
    private          bool                  _isTemplateMapReady;

    private PhoneTemplate[] _templateFiles = [];
    /// <summary>
    /// Holds the per-model templates, with non-custom ones first. The array is replaced whole on
    /// each rebuild, so a caller holding an older array keeps a stable snapshot.
    /// </summary>
    private PhoneTemplate[] _phTemplNameToTempl = [];
    private readonly object _syncRoot = new();

    public PhoneTemplates(ILogger<PhoneTemplates> logger, ITemplateFolders templateFolders)
    {
        this.logger = logger;
        _templateFolders = templateFolders;
        // Removed again in Dispose; until then, every folder change invalidates the cache.
        _templateFolders.SubscribeToSubfolderChanges(SubfolderName, Cache_PhoneTemplateChange);
    }

    private static PhoneTemplate TemplateFactory(IPhoneSystem ps, IGatewayParameterStore parameters, string folder,
        string intFileName, bool isCustom)
    {
        XDocument doc;
        string file = Path.Combine(folder, intFileName);
        // Opened read-only; a missing file or malformed XML throws to the caller instead of
        // yielding null.
        using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read))
        {
            doc = XDocument.Load(fs);
        }

        return TemplateFactory(ps, doc, file, intFileName, isCustom);
    }

    public PhoneTemplate? GetTemplateFor(RegistrarRecord registrar, Extension? ext, out PhoneDevice? device)
    {
        device = null;
        try
        {
            // Without an explicit extension, falls back to the registrar's DN if that is an
            // Extension; any other DN returns null.
            if (ext == null)
                ext = registrar.DN as Extension;
            logger.LogTrace("GetTemplateFor(registrar={Registrar}, ext={Ext})", registrar, ext);
            if (ext == null)
                return null;
            foreach (var dev in ext.PhoneDevices)
            {
                var tmpl = this.GetPhoneTemplateOfDevice(dev);
                if (tmpl != null)
                {
                    logger.LogTrace(
                        "GetTemplateFor() found template {Name} for device {MAC} ({UserAgent}), {ProvisioningFilename2}",
                            tmpl.Name, dev.MAC, registrar.UserAgent, dev.ProvisioningFilename2);
                    // A device matches only when some mapping key occurs inside the user agent and
                    // the model mapped to that key equals the device's ProvisioningFilename2. For
                    // example, key "X100" mapped to "Vendor X100" matches agent "Vendor X100 1.2"
                    // for a device with that model.
                    foreach (var kv in tmpl.ModelMapping)
                    {
                        if (registrar.UserAgent.Contains(kv.Key) && kv.Value.Equals(dev.ProvisioningFilename2))
                        {
                            device = dev;
                            logger.LogTrace("GetTemplateFor(registrar={Registrar}) returns {Name}", registrar, tmpl.Name);
                            return tmpl;
                        }
                    }
                }
            }
        }
        catch (Exception ex) { logger.LogError(ex, "GetTemplateFor"); }
        // Reached when nothing matched or an exception was logged; device is null in both cases.
        logger.LogTrace("GetTemplateFor(registrar={Registrar}) returns null!", registrar);
        return null;
    }

    public static PhoneTemplate? TemplateFactory(IPhoneSystem ps, XDocument doc, string fullPathFilename, string intFileName,
        bool isCustom)
    {
        XElement? typeElm = doc.Root.SelectSingleNode("header/type");
        XElement? nameElm = doc.Root.SelectSingleNode("header/name");
        XElement? devTypeElm = doc.Root.SelectSingleNode("data/device/type");
        // All three elements must exist and the type checks ignore case; any other document yields
        // null, which OfType in PopulateList then drops.
        if (typeElm != null && nameElm != null && devTypeElm != null &&
            string.Equals(typeElm.Value, "phone-template", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(devTypeElm.Value, "phone", StringComparison.OrdinalIgnoreCase))
        {
            var templ = new PhoneTemplate(ps, intFileName, doc, fullPathFilename);
            templ.IsCustom = isCustom;
            return templ;
        }

        return null;
    }

    public IEnumerable<PhoneTemplate> TemplateFiles
    {
        get
        {
            lock (_syncRoot)
            {
                PopulateList();
                return _templateFiles;
            }
        }
    }

    public IEnumerable<PhoneTemplate> Phones
    {
        get
        {
            lock (_syncRoot)
            {
                PopulateList();
                return _phTemplNameToTempl;
            }
        }
    }

    private void Cache_PhoneTemplateChange()
    {
        lock (_syncRoot)
        {
            logger.LogTrace("Invalidate phone template map");
            _isTemplateMapReady = false;
        }
    }

    private void PopulateList()
    {
        // Called only while _syncRoot is held, so a rebuild and an invalidation cannot interleave.
        if (_isTemplateMapReady)
            return;
        logger.LogTrace("Build phone template map");

        Dictionary<string, PhoneTemplate> map = new();
        _templateFiles = _templateFolders.EnumerateFiles<PhoneTemplate>(SubfolderName, TemplateFactory)
                                   .OfType<PhoneTemplate>()
                                   .OrderBy(tpl => tpl.TemplateType)
                                   .ThenBy(tpl => tpl.TemplateFilename)
                                   .ToArray();
        foreach (PhoneTemplate t in _templateFiles)
        {
            if (t.Models != null)
            {
                // Templates with null or empty Models still appear in TemplateFiles but get no
                // entry in Phones.
                if (t.Models.Length > 0)
                {
                    foreach (var kv in t.ModelMapping)
                    {
                        var modelTempl = t.CreatePhoneTemplForModel(kv.Value, kv.Key);
                        // Custom and stock copies of one filename get distinct keys, so both
                        // survive; a repeated key is overwritten by the template that comes later
                        // in sort order.
                        var templateKey = modelTempl.IsCustom ? modelTempl.TemplateFilename + "[custom]" : modelTempl.TemplateFilename;
                        map[templateKey] = modelTempl;
                    }
                }
            }
        }
        // Sorting on the bool puts non-custom entries first, which decides the winner in lookups
        // that stop at the first match.
        _phTemplNameToTempl = map.Values.OrderBy(x => x.IsCustom).ToArray();
        _isTemplateMapReady = true;
    }



    public void Dispose()
    {
        lock (_syncRoot)
        {
            _templateFolders.UnsubscribeToSubfolderChanges(SubfolderName, Cache_PhoneTemplateChange);
        }
    }
}
