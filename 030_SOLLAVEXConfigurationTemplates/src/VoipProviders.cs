/*
 * Keeps a name-sorted array of VoIP provider templates read from the provider template subfolder,
 * and rebuilds it lazily after that folder changes. A change callback from ITemplateFolders only
 * clears a ready flag under the lock. The next read of Providers then re-enumerates the folder
 * through TemplateFactory, which keeps a file only when its header type and device type mark it as
 * a provider gateway template. The extension methods group the cached list by country and look
 * templates up by file name, or by country and name.
 */
using GenericUtilsNet;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SOLLAVEX.Configuration.Templates
{
    public sealed class VoipProviders : IDisposable, IVoipProviders
    {
        private const string SubfolderName = "provider";

        private readonly ILogger<VoipProviders> logger;
        private readonly ITemplateFolders _templateFolders;
        /// <summary>
        /// False until the first build and after each folder change; it is read and written only
        /// under _syncRoot.
        /// </summary>
        private bool _isTemplateMapReady;
        /// <summary>
        /// The array is replaced as a whole on each rebuild, so an array handed out earlier stays
        /// an unchanged snapshot.
        /// </summary>
        private VoipProviderTemplate[] _models = Array.Empty<VoipProviderTemplate>();
        private readonly object _syncRoot = new();

        public VoipProviders(ILogger<VoipProviders> logger, ITemplateFolders templateFolders)
        {
            this.logger = logger;
            _templateFolders = templateFolders;
            _templateFolders.SubscribeToSubfolderChanges(SubfolderName, Cache_PhoneTemplateChange);
        }

        /// <summary>
        /// Fits the TemplatesFactory&lt;T&gt; delegate so ITemplateFolders can call it once per
        /// file; the XDocument overload decides whether the file is kept.
        /// </summary>
        static VoipProviderTemplate TemplateFactory(IPhoneSystem ps, IGatewayParameterStore parameters, string provs,
            string fileName, bool isCustom)
        {
            XDocument doc;
            using (FileStream fs = new FileStream(Path.Combine(provs, fileName), FileMode.Open, FileAccess.Read))
            {
                doc = XDocument.Load(fs);
            }

            return TemplateFactory(doc, parameters, isCustom, provs, fileName);
        }

        public static VoipProviderTemplate? TemplateFactory(XDocument doc, IGatewayParameterStore parameters,
            bool isCustom,
            string provs, string fileName)
        {
            var type = doc.Root.SelectSingleNode("header/type");
            var name = doc.Root.SelectSingleNode("header/name");
            var dtype = doc.Root.SelectSingleNode("data/device/type");

            // Requires all three nodes, a header type of "gateway-template" and a device type
            // equal to the subfolder name, both compared case-insensitively; any other file yields
            // null.
            if (type != null && name != null && dtype != null &&
                string.Equals(type.Value, "gateway-template",
                    StringComparison.OrdinalIgnoreCase) &&
                string.Equals(dtype.Value, SubfolderName,
                    StringComparison.OrdinalIgnoreCase))
                return new VoipProviderTemplate(PhoneSystem.Root, parameters, fileName, SubfolderName, doc)
                {
                    IsCustom = isCustom
                };

            return null;
        }

        public IEnumerable<VoipProviderTemplate> Providers
        {
            get
            {
                lock (_syncRoot)
                {
                    // Rebuilds only when the list has been invalidated; doing this inside the lock
                    // keeps a rebuild and a change callback from interleaving.
                    PopulateList();
                    return _models;
                }
            }
        }

        void Cache_PhoneTemplateChange()
        {
            lock (_syncRoot)
            {
                logger.LogTrace("Invalidate gateway template map");
                _isTemplateMapReady = false;
            }
        }

        void PopulateList()
        {
            if (_isTemplateMapReady)
                return;

            logger.LogTrace("Build gateway template map");
            // OfType drops the nulls returned for rejected files before the sort.
            _models = _templateFolders.EnumerateFiles<VoipProviderTemplate>(SubfolderName, TemplateFactory)
                .OfType<VoipProviderTemplate>().OrderBy(x => x.Name).ToArray();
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

    public static class VoipProvidersExtensions
    {
        public static IImmutableDictionary<string, VoipProviderTemplate[]> ProvidersByCountry(
            this IVoipProviders voipProviders)
        {
            // Built fresh on each call, and a provider appears under every country it lists.
            // Example: A with DE and AT plus B with DE gives DE → [A, B] and AT → [A], in name
            // order.
            return voipProviders.Providers
                .SelectMany(prov =>
                    prov.Countries.Select(country => (country, prov))
                )
                .ToLookup(tuple => tuple.country, tuple => tuple.prov)
                .ToImmutableDictionary(v => v.Key, v => v.ToArray());
        }

        public static IEnumerable<string> GetVoipProviderCountries(this IVoipProviders templatesFactory)
        {
            // A country is kept if any of its providers is not Deleted; the keys come in no
            // guaranteed order.
            return templatesFactory.ProvidersByCountry()
                .Where(pair => pair.Value.Any(prov => prov.ProviderType != TemplateType.Deleted)).Select(pair => pair.Key);
        }

        public static IEnumerable<VoipProviderTemplate> GetVoipProviderTemplates(this IVoipProviders templatesFactory,
            string country)
        {
            // An unknown country throws KeyNotFoundException instead of returning an empty
            // sequence.
            return templatesFactory.ProvidersByCountry()[country];
        }

        public static VoipProviderTemplate? GetVoipProviderTemplate(this IVoipProviders templatesFactory,
            string templateFilename)
        {
            // Compares file names ignoring case by current culture rules, and returns null when
            // none match.
            return templatesFactory.Providers
                .FirstOrDefault(x => x.TemplateFilename.Equals(templateFilename,
                     StringComparison.CurrentCultureIgnoreCase));
        }

        public static VoipProviderTemplate GetVoipProviderTemplate(this IVoipProviders templatesFactory,
            string country, string name)
        {
            // Names must match exactly. An unknown country throws KeyNotFoundException, and a
            // missing name throws InvalidOperationException.
            return templatesFactory.ProvidersByCountry()[country].First(x => x.Name == name);
        }

        public static void InitializeSIPFieldWithDID(this VoipProvider voipProvider)
        {
            // With no "$CalledNum" binding the field is set to null; more than one match throws
            // InvalidOperationException.
            var inboundParameterBinding = voipProvider.InboundParams.SingleOrDefault(x => x.Value.Name == "$CalledNum");
            voipProvider.SIPFieldWithDID = inboundParameterBinding?.Param;
        }
    }
}
