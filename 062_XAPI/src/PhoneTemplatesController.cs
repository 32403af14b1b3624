/*
 * Serves the phone provisioning templates over OData as a read-only listing plus single-template
 * lookup. The template behaviour it plugs into the shared base controller is audit typing, content
 * validation and cleanup after a delete. ToXAPI flattens a PhoneTemplate into the API model: one
 * entry per phone model, plus option lists built from the keys of the template's lookup tables.
 * File contents are read from disk only when a caller asks for them. Deleting a template removes,
 * in one batch, every phone device on any extension that was provisioned from it.
 */
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Query;
using SOLLAVEX.Configuration;
using static SOLLAVEX.Configuration.ArrayDisposerExtension;
using ExtensionUtils;
using XAPI.Extensions;
using XAPI.Models;
using _BRIVOLIA.AuditLog;
using _BRIVOLIA.Filesystem;
using GenericUtilsNet;
using static SOLLAVEX.Configuration.Templates.PhoneTemplates;
using SOLLAVEX.Configuration.Templates;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize]
    public partial class PhoneTemplatesController(IPhoneSystem phoneSystem) : BaseTemplatesController<XPhoneTemplate>("phones", TemplateName(), phoneSystem)
    {
        private readonly IPhoneSystem phoneSystem = phoneSystem;

        [GeneratedRegex("^[-a-zA-Z0-9_.]{1,50}\\.ph\\.xml$", RegexOptions.Compiled)]
        private static partial Regex TemplateName();

        /// <summary>
        /// This tells the base controller which audit category to use for phone-template changes.
        /// </summary>
        protected override Enum AuditType => AuditGenericType.PhoneTemplate;

        /// <summary>
        /// readContents controls whether the template file is read from disk, so listing many
        /// templates avoids file I/O.
        /// </summary>
        private XPhoneTemplate ToXAPI(PhoneTemplate phoneTemplate, bool readContents)
        {
            var xmodels = new List<XPhoneModel>();
            foreach (ModelInfo modelInfo in phoneTemplate.ModelInfos.Values)
            {
                // The display name for each model is looked up in ModelMapping using the model's
                // user agent.
                string name = phoneTemplate.ModelMapping[modelInfo.UA];
                xmodels.Add(new()
                {
                    UserAgent = modelInfo.UA,
                    URL = modelInfo.URL,
                    AddAllowed = true,
                    Name = name,
                    CanBeSBC = modelInfo.CanBeSBC,
                });
            }
            // Optional lookup tables fall back to empty arrays, so clients always receive arrays
            // and never null. Only the keys are exposed, not the mapped values.
            var ret = new XPhoneTemplate()
            {
                RpsEnabled = phoneTemplate.RpsEnabled,
                HotdeskingAllowed = phoneTemplate.HotDeskingAllowed,
                AllowedNetConfigs = phoneTemplate.AllowedNetConfigs ?? Array.Empty<string>(),
                AllowSSLProvisioning = phoneTemplate.AllowSslProvisioning,
                URL = phoneTemplate.URL,
                Codecs = phoneTemplate.GetDefaultCodecSet(),
                AddAllowed = true,
                Models = [.. xmodels],
                Id = phoneTemplate.TemplateFilename,
                Content = readContents ? GetTemplateContent(phoneTemplate.TemplateFilename, phoneTemplate.IsCustom) : null,
                Languages = phoneTemplate.LangNameToVars?.Keys?.ToArray() ?? Array.Empty<string>(),
                IsCustom = phoneTemplate.IsCustom,
                RingTones = phoneTemplate.RingTones?.Keys?.ToArray() ?? Array.Empty<string>(),
                DefaultQueueRingTone = phoneTemplate.DefaultQueueRingTone,
                QueueRingTones = phoneTemplate.QueueRingTones?.Keys?.ToArray() ?? Array.Empty<string>(),
                XferTypeEnabled = phoneTemplate.XferTypeEnabled,
                DateFormats = phoneTemplate.DateFormats?.Keys?.ToArray() ?? Array.Empty<string>(),
                TimeFormats = phoneTemplate.TimeFormats?.Keys?.ToArray() ?? Array.Empty<string>(),
                TimeZones = phoneTemplate.TimeZoneDict?.Keys?.ToArray() ?? Array.Empty<string>(),
                PowerLedSettings = phoneTemplate.PowerLed?.Keys?.ToArray() ?? Array.Empty<string>(),
                BacklightTimeouts = phoneTemplate.Backlight?.Keys?.ToArray() ?? Array.Empty<string>(),
                ScreenSaverTimeouts = phoneTemplate.ScreenSaver?.Keys?.ToArray() ?? Array.Empty<string>(),
                MaxQueueCustomRingtones = phoneTemplate.MaxQueueCustomRingTones,
                TemplateType = phoneTemplate.TemplateType
            };
            return ret;
        }
        private string GetTemplateContent(string fileName, bool customTemplate)
        {
            // The path is the custom or stock templates folder, then a "phones" subfolder, then
            // the file name. For example, a custom "a.ph.xml" resolves to the custom folder, then
            // phones, then a.ph.xml.
            return System.IO.File.ReadAllText(Path.Combine(customTemplate ? ConfigurationManagementModel.CustomProperties.GetCustomTemplatesFolder(phoneSystem) : ConfigurationManagementModel.CustomProperties.GetTemplatesFolder(phoneSystem), "phones", fileName));
        }

        [EnableQuery]
        public IActionResult Get([FromServices] IPhoneTemplates phoneTemplates)
        {
            // The collection endpoint never includes file contents. EnableQuery applies the
            // client's OData options to the projected sequence.
            return Ok(phoneTemplates.TemplateFiles.Select(tpl => ToXAPI(tpl, readContents: false)));
        }

        [EnableQuery]
        public IActionResult Get(
            [FromServices] IPhoneTemplates templates,
            [Required] string key,
            ODataQueryOptions<XPhoneTemplate> queryOptions)
        {
            // The key must equal the template file name exactly, using ordinal string equality.
            // The first match wins.
            PhoneTemplate? template = templates.TemplateFiles.FirstOrDefault(phone => phone.TemplateFilename == key);
            if (template is null)
            {
                return NotFound();
            }
            // Content is loaded only when the query's $select names it. Otherwise the response
            // omits it.
            return Ok(ToXAPI(template, readContents: queryOptions.SelectExpand.IsPropSelected("Content")));
        }
        protected override bool ValidateContent(XDocument document)
        {
            // The document is run through the normal template factory under a placeholder file
            // name. The content counts as valid whenever a template object is produced.
            var pt = TemplateFactory(phoneSystem, document, "test.ph.xml", "test.ph.xml", true);
            return pt is not null;
        }
        protected override void OnTemplateDeleted(string key)
        {
            // The disposer releases all loaded extensions when the block ends. Every matching
            // device from every extension is appended to one transaction, so the deletes are
            // committed together in a single Commit. When no phone uses the template, the commit
            // runs with nothing appended.
            using (var extensions = phoneSystem.GetExtensions().GetDisposer())
            {
                using IOMTransaction trans = phoneSystem.CreateBatch("DeletePhones");
                foreach (var ext in extensions)
                {
                    var phonesToRemove = ext.PhoneDevices.Where(pd => pd.TemplateFilename == key);
                    foreach (PhoneDevice pd in phonesToRemove)
                    {
                        trans.AppendDelete(pd);
                    }
                }
                using var results = trans.Commit();
            }
        }
    }
}
