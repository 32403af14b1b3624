/*
 * Serves a read-only catalog of trunk templates: the list action maps every supported template
 * without file content, and the keyed action maps one template and also reads its file text.
 * Mapping picks an overload by the template's runtime type. The voip overload builds on the
 * messaging overload, and every overload starts from the base one that fills the shared fields.
 * File content comes from the templates root plus a subfolder for each kind of template.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Query;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using SOLLAVEX.Configuration;
using System.ComponentModel.DataAnnotations;
using XAPI.Models;
using SOLLAVEX.Configuration.Templates;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Microsoft.OpenApi;
using System.Collections.Generic;
using XAPI.Extensions;
using ConfigurationManagementModel;
using System.IO;
using _BRIVOLIA.AuditLog;
using System.Xml.Serialization;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize]
    public partial class TrunkTemplatesController : BaseTemplatesController<XTrunkTemplate>
    {
        private readonly IPhoneSystem phoneSystem;

        public TrunkTemplatesController(IPhoneSystem phoneSystem) : base("provider", TemplateName(), phoneSystem)
        {
            this.phoneSystem = phoneSystem;
        }

        /// <summary>A provider template is valid when the template factory builds one from it.</summary>
        protected override bool ValidateContent(System.Xml.Linq.XDocument document)
        {
            return VoipProviders.TemplateFactory(document, new GatewayParameterStore(phoneSystem), true, "provider", "test.pv.xml") is not null;
        }

        /// <summary>Trunks made from a template keep their settings; nothing else refers to the file.</summary>
        protected override void OnTemplateDeleted(string key)
        {
        }

        [GeneratedRegex("^[-a-zA-Z0-9_]{1,50}\\.pv\\.xml$", RegexOptions.Compiled)]
        private static partial Regex TemplateName();

        protected override Enum AuditType => AuditGenericType.TrunkTemplate;

        /// <summary>
        /// Starts from the messaging mapping, keeping its messaging settings, then replaces its
        /// editors with the ones the template has: both flags give [Voip, Messaging], neither gives
        /// an empty array. Registrar and proxy ports are copied as they are.
        /// </summary>
        private XTrunkTemplate ToXAPI(VoipProviderTemplate template, bool readContents, string folder)
        {
            var tpl = ToXAPI((MessagingTemplate)template, readContents, folder);
            var types = new List<XTrunkEditorType>();
            if (template.HasDevice) types.Add(XTrunkEditorType.Voip);
            if (template.HasMessaging) types.Add(XTrunkEditorType.Messaging);
            tpl.Editors = types.ToArray();
            tpl.DefaultRegistrarPort = template.Port;
            tpl.DefaultProxyPort = template.ProxyPort;
            return tpl;
        }

        /// <summary>
        /// Turns on adding and gives a single Voip editor, which the voip overload later
        /// overwrites. Each SMS variable becomes an XTrunkVariable.
        /// </summary>
        private XTrunkTemplate ToXAPI(MessagingTemplate template, bool readContents, string folder)
        {
            var tpl = ToXAPI((Template)template, readContents, folder);
            tpl.AddAllowed = true;
            tpl.Editors = new XTrunkEditorType[] { XTrunkEditorType.Voip };
            // OptionType "password" in any letter case maps to Secret; null or any other value
            // maps to String.
            tpl.MessagingTemplate = new XTrunkMessagingTemplate()
            {
                Provider = template.ProviderName,
                Type = template.MessagingProviderType,
                Outbound = template.OutboundRouting,
                Optional = template.MessagingIsOptional,
                MessagingVariables = template.SmsVariables.Select(field => new XTrunkVariable()
                {
                    Name = field.Name,
                    Title = field.Title,
                    Prompt = field.Prompt,
                    Required = field.Required,
                    Option = field.Option,
                    OptionType = field.OptionType?.Equals("password", StringComparison.OrdinalIgnoreCase) ?? false ? XTrunkVariableType.Secret : XTrunkVariableType.String,
                    Validation = field.Validation,
                    DefaultValue = field.DefaultValue,
                    MaxLength = field.MaxLength,
                    MinLength = field.MinLength,
                    Pattern = field.Pattern
                }).ToArray(),
            };
            return tpl;
        }

        /// <summary>
        /// Gateways get no editors and no messaging settings, and only a registrar port, so the
        /// proxy port keeps its default.
        /// </summary>
        private XTrunkTemplate ToXAPI(GatewayTemplate template, bool readContents, string folder)
        {
            var tpl = ToXAPI((Template)template, readContents, folder);
            tpl.AddAllowed = true;
            tpl.Editors = [];
            tpl.DefaultRegistrarPort = template.Port;
            return tpl;
        }

        /// <summary>
        /// AddAllowed keeps its default here. Content is read only on request, and always from the
        /// standard folder, never the custom one.
        /// </summary>
        private XTrunkTemplate ToXAPI(Template template, bool readContents, string folder) => new()
        {
            Tags = template.Tags,
            Content = readContents ? GetTemplateContent(template.TemplateFilename, folder, customTemplate: false) : null,
            Id = template.TemplateFilename,
            TemplateType = template.ProviderType,
            Countries = template.Countries.ToArray(),
            Name = template.Name,
            Editors = [],
            Url = template.URL,
            Description = template.Description
        };

        /// <summary>
        /// Builds root/folder/fileName, where the root is the custom or standard templates folder.
        /// Returns null instead of throwing when the file is absent.
        /// </summary>
        private string GetTemplateContent(string fileName, string folder, bool customTemplate)
        {
            var file = Path.Combine(customTemplate ? CustomProperties.GetCustomTemplatesFolder(phoneSystem) : CustomProperties.GetTemplatesFolder(phoneSystem), folder, fileName);
            if (!System.IO.File.Exists(file))
            {
                return null;
            }

            return System.IO.File.ReadAllText(file);
        }

        /// <summary>
        /// The VoipProviderTemplate arm must come before the MessagingTemplate arm, because a voip
        /// template is also a messaging template. Any other kind gets the base mapping with no
        /// content.
        /// </summary>
        private XTrunkTemplate SelectTemplateType(Template template, bool readContents) => template switch
        {
            VoipProviderTemplate t => this.ToXAPI(t, readContents, folder: "provider"),
            GatewayTemplate t => this.ToXAPI(t, readContents, folder: "gateway"),
            MessagingTemplate t => this.ToXAPI(t, readContents, folder: "messaging"),
            _ => this.ToXAPI(template, readContents: false, folder: string.Empty),
        };

        [EnableQuery]
        public IActionResult Get([FromServices] ITemplatesFactory providers)
        {
            // Content is skipped for every item so the list stays light. EnableQuery applies OData
            // query options to the mapped sequence.
            return Ok(providers.GetXapiSupportedTrunkTemplates().Select(tpl => this.SelectTemplateType(tpl, false)));
        }

        [EnableQuery]
        public IActionResult Get([FromServices] ITemplatesFactory providers, [Required] string key)
        {
            var template = providers.GetXapiSupportedTrunkTemplate(key);
            // An unknown key gives 404 rather than an empty body.
            if (template == null) return NotFound();
            return Ok(this.SelectTemplateType(template, true));
        }
    }
}
