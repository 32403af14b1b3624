/*
 * Keeps an in-memory list of the gateway templates read from the "gateway" template subfolder,
 * plus the same list grouped by brand. Both views are built lazily under one lock on first read.
 * The folder-change callback clears the ready flag, and the next read rebuilds them; until then
 * every read returns the same cached arrays. Extension methods add lookups by file name, brand and
 * name on top of the two cached views.
 */
using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SOLLAVEX.Configuration.Templates
{
    internal class GatewayTemplates : IDisposable, IGatewayTemplates
    {
        private const string SubfolderName = "gateway";

        private readonly ILogger<GatewayTemplates> logger;
        private readonly ITemplateFolders _templateFolders;
        /// <summary>
        /// Cleared by the change callback and set only at the end of PopulateList, always under
        /// _syncRoot.
        /// </summary>
        private bool _isTemplateMapReady;
        private GatewayTemplate[] _models = Array.Empty<GatewayTemplate>();
        private IImmutableDictionary<string, GatewayTemplate[]> _templatesByBrand = ImmutableDictionary<string, GatewayTemplate[]>.Empty;
        private readonly object _syncRoot = new object();

        public GatewayTemplates(ILogger<GatewayTemplates> logger, ITemplateFolders templateFolders)
        {
            this.logger = logger;
            _templateFolders = templateFolders;
            // Subscribing here means any later change in the subfolder marks the cache stale;
            // Dispose removes this handler.
            _templateFolders.SubscribeToSubfolderChanges(SubfolderName, Cache_PhoneTemplateChange);
        }

        /// <summary>
        /// Returns null for files that are not gateway templates, and PopulateList drops these
        /// through OfType. A file qualifies only if header/name exists, header/type is
        /// "gateway-template" and data/device/type equals the subfolder name, both compared
        /// ignoring case.
        /// </summary>
        private static GatewayTemplate TemplateFactory(IPhoneSystem ps, IGatewayParameterStore parameters, string gateways, string fileName, bool isCustom)
        {
            // Load from disk and test if it's a gateway template
            XDocument doc;
            using (var fs = new FileStream(Path.Combine(gateways, fileName), FileMode.Open, FileAccess.Read))
                doc = XDocument.Load(fs);
            XElement templateType = doc.Root.SelectSingleNode("header/type");
            XElement templateName = doc.Root.SelectSingleNode("header/name");
            XElement gwType = doc.Root.SelectSingleNode("data/device/type");
            if (templateType != null && templateName != null && gwType != null &&
                string.Equals(templateType.Value, "gateway-template", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(gwType.Value, SubfolderName, StringComparison.OrdinalIgnoreCase))
            { // Looks like a gateway template
                return new GatewayTemplate(ps, parameters, fileName, gateways, doc) { IsCustom = isCustom };
            }
            return null;
        }

        public IEnumerable<GatewayTemplate> Gateways
        {
            get
            {
                lock (_syncRoot)
                {
                    PopulateList();
                    // A rebuild assigns new arrays instead of changing these, so a sequence
                    // returned earlier keeps the set it had.
                    return _models;
                }
            }
        }

        public IImmutableDictionary<string, GatewayTemplate[]> GatewaysByBrand
        {
            get
            {
                lock (_syncRoot)
                {
                    PopulateList();
                    return _templatesByBrand;
                }
            }
        }

        private void Cache_PhoneTemplateChange()
        {
            lock (_syncRoot)
            {
                logger.LogTrace("Invalidate gateway template map");
                _isTemplateMapReady = false;
            }
        }

        private void PopulateList()
        {
            if (_isTemplateMapReady)
                return;
            logger.LogTrace("Build gateway template map");
            // Templates are sorted by Name, and GroupBy keeps source order, so each brand's array
            // below is also in name order.
            _models = _templateFolders.EnumerateFiles(SubfolderName, TemplateFactory).OfType<GatewayTemplate>().OrderBy(x => x.Name).ToArray();
            // The dictionary uses the default key comparer, so brand lookups through
            // GetGatewayList are case-sensitive.
            _templatesByBrand = _models.GroupBy(t => t.GetBrandName()).ToImmutableDictionary(x => x.Key, x => x.ToArray());
            _isTemplateMapReady = true;
        }

        public void Dispose()
        {
            // The lock keeps the unsubscription from overlapping an invalidation or a rebuild.
            lock (_syncRoot)
                _templateFolders.UnsubscribeToSubfolderChanges(SubfolderName, Cache_PhoneTemplateChange);
        }
    }

    public static class GatewayTemplatesExtensions
    {
        public static GatewayTemplate GetGatewayTemplate(this IGatewayTemplates gateways, string templateFilename)
        {
            // Matches ignoring case under the current culture and returns the first hit in name
            // order, or null when nothing matches.
            return gateways.Gateways.FirstOrDefault(x => x.TemplateFilename.Equals(templateFilename, StringComparison.CurrentCultureIgnoreCase));
        }

        public static bool HasConfiguraion(this IGatewayTemplates gateways, Gateway gateway)
        {
            // False when no template has the gateway's file name; otherwise the matching template
            // decides.
            return gateways.GetGatewayTemplate(gateway.TemplateFilename)?.HasConfiguraion(gateway) ?? false;
        }

        public static GatewayTemplate GetGatewayTemplate(this IGatewayTemplates gateways, string brand, string name)
        {
            // Name must match exactly, including case; an unknown brand yields the empty list and
            // so null.
            return gateways.GetGatewayList(brand).FirstOrDefault(t => t.Name == name);
        }

        public static IEnumerable<string> GetGatewayBrands(this IGatewayTemplates gateways)
        {
            return gateways.GatewaysByBrand.Keys;
        }

        static readonly GatewayTemplate[] Empty = Array.Empty<GatewayTemplate>();

        public static IEnumerable<GatewayTemplate> GetGatewayList(this IGatewayTemplates gateways, string brand)
        {
            // Unknown brands get a shared empty array rather than null, so callers can enumerate
            // without checking.
            if (!gateways.GatewaysByBrand.TryGetValue(brand, out var result))
                return Empty;
            return result;
        }
    }
}
