/*
 * Serves the administrator API for notification e-mail templates, limited to a fixed list of
 * template paths, each paired with a display name and a conference flag. All reads go through
 * MailTemplateFuncs.GetMailTemplate, which returns the stored template XML and reports whether the
 * default is in use. GetTemplate parses that XML into an XEmailTemplate. Patch applies the
 * client's changes to a fresh copy, serializes it back to XML and stores it under the custom path.
 * If the result equals the default text, Patch hands off to SetDefault instead, which deletes the
 * custom parameter so the default applies again.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Microsoft.Extensions.DependencyInjection;
using _BRIVOLIA.Mail;
using _BRIVOLIA.AuditLog;
using GenericUtilsNet;
using SOLLAVEX.Configuration;
using XAPI.Models;
using System.ComponentModel.DataAnnotations;
using XAPI.Helpers;
using System.Xml.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace XAPI
{
    /// <summary>
    /// Path is the key used to look up template parameters, Name is the label shown to
    /// administrators, and IsConference marks conference-related templates.
    /// </summary>
    public record EmailTemplateInfo(string Path, string Name, bool IsConference);

    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "X.Admin")]
    public sealed class EmailTemplateController : ODataController
    {
        /// <summary>
        /// This array sets the order in which Get() lists templates. GetTemplate finds Name and
        /// IsConference here by an exact, case-sensitive Path match.
        /// </summary>
        private static readonly EmailTemplateInfo[] _allowedTemplatesInfo =
        [
            new ("MAILTEMPLATE_ANTIHACKINGIPBLACKLISTED", "Antihacking IP Blacklisted", false),
            new ("MAILTEMPLATE_BLOCKEDCOUNTRIES", "Call to blocked country", false),
            new ("MAILTEMPLATE_CONFERENCE", "Conference - Audio Only", true),
            new ("MAILTEMPLATE_CONFERENCECANCELLED", "Conference - Audio Only Cancelled", true),
            new ("MAILTEMPLATE_WEBMEETING", "Conference - Audio and Video", true),
            new ("MAILTEMPLATE_WEBMEETINGREMINDER", "Conference - Audio and Video Reminder", true),
            new ("MAILTEMPLATE_WEBMEETINGCANCELLED", "Conference - Audio and Video Cancelled", true),
            new ("MAILTEMPLATE_DNSFAILURE", "DNS Failure", false),
            new ("MAILTEMPLATE_EMERGENCYCALL", "Emergency call", false),
            new ("MAILTEMPLATE_EXTWELCOME", "Extension Welcome", false),
            new ("MAILTEMPLATE_FAX", "Fax", false),
            new ("MAILTEMPLATE_IPBLACKLISTED", "IP Blacklisted", false),
            new ("MAILTEMPLATE_LICENSELIMITREACHED", "License limit reached", false),
            new ("MAILTEMPLATE_NEWMISSEDCALL", "New missed call", false),
            new ("MAILTEMPLATE_PASSWORDRECOVERY", "Password Recovery", false),
            new ("MAILTEMPLATE_QUEUELOSTCALL", "Queue: call is lost", false),
            new ("MAILTEMPLATE_QUEUEEVENTCALLBACK", "Queue: callback is made", false),
            new ("MAILTEMPLATE_QUEUEFAILCALLBACK", "Queue: Failed callback", false),
            new ("MAILTEMPLATE_QUEUEONSLA", "Queue: SLA is reached", false),
            new ("MAILTEMPLATE_RECQUOTA_REACHED", "Recordings folder quota reached", false),
            new ("MAILTEMPLATE_REGISTRATIONSTATUS", "Registration status", false),
            new ("MAILTEMPLATE_REPORTS", "Reports template", false),
            new ("MAILTEMPLATE_RESTORECOMPLETE", "Restore Complete", false),
            new ("MAILTEMPLATE_STUNRESOLUTIONFAILS", "STUN Resolution fails", false),
            new ("MAILTEMPLATE_TRUNKERROR", "Trunk Error", false),
            new ("MAILTEMPLATE_TRUNKFAILOVER", "Trunk failover", false),
            new ("MAILTEMPLATE_TRUNKSTATUS", "Trunk status", false),
            new ("MAILTEMPLATE_VMAIL", "VoiceMail", false),
            new ("MAILTEMPLATE_VMQUOTA_REACHED", "Voicemail folder quota reached", false),
            new ("MAILTEMPLATE_CALLREC", "RecordingMail", false)
        ];
        private IPhoneSystem phoneSystem;
        /// <summary>
        /// Edits and resets are both audited under this one type.
        /// </summary>
        private static Enum AuditType => AuditGenericType.EmailTemplateChanged;

        public EmailTemplateController(IPhoneSystem _phoneSystem)
        {
            phoneSystem = _phoneSystem;
        }

        /// <summary>
        /// Resolved from the current request's services, so it can only be used inside an action.
        /// </summary>
        private IRequestAudit Auditor => base.HttpContext.RequestServices.GetRequiredService<IRequestAudit>();

        [HttpGet]
        public IActionResult Get()
        {
            // For each template the XML is fetched only to learn whether the default is in use,
            // and the content is then discarded, so the list carries no subject or body.
            return Ok(_allowedTemplatesInfo.Select(templateInfo =>
           {
               MailTemplateFuncs.GetMailTemplate(phoneSystem, templateInfo.Path, out var isDefaultTemplate);
               return new XEmailTemplate
               {
                   TemplatePath = templateInfo.Path,
                   Name = templateInfo.Name,
                   IsDefault = isDefaultTemplate,
                   IsConference = templateInfo.IsConference
               };
           }));
        }

        [HttpGet]
        public IActionResult Get([Required] string key)
        {
            // GetTemplate returns null when no XML is stored for the key, which gives a 404. A key
            // outside the allowed list also gives a 404.
            var template = GetTemplate(key);
            if (template == null)
                return NotFound();
            return Ok(template);
        }

        [HttpPost]
        public IActionResult Patch([Required] string key, [FromBody][Required] Delta<XEmailTemplate> delta)
        {
            // The template is read twice on purpose: this copy is changed by the delta, while the
            // second stays untouched as the before-state for the audit entry.
            var template = GetTemplate(key);
            var originTemplate = GetTemplate(key);

            if (template == null)
                return NotFound();

            // Only the properties the client sent are copied onto template.
            delta.Patch(template);

            if (!TryValidateModel(template))
                return BadRequest(ModelState);

            //Create the xml representation
            Utf8StringWriter stringwriter = new Utf8StringWriter();
            // The XML is rebuilt from the patched fields and saved without formatting, so the
            // string can be compared exactly with the stored default.
            XDocument xml = new XDocument(new XDeclaration("1.0", "utf-8", "yes"));
            // A null Lang becomes an empty attribute rather than dropping the attribute.
            XElement templateNode = new XElement("template", new XAttribute("lang", template.Lang ?? string.Empty));
            templateNode.Add(new XElement("from_display_name", template.From));
            templateNode.Add(new XElement("subject", template.Subject));
            // HTML bodies are escaped by MailTemplateSender before being stored as element text;
            // plain-text bodies are stored as they are.
            templateNode.Add(new XElement("body", MailTemplateSender.IsTemplateBodyHtml(template.Body) ? MailTemplateSender.EscapeHtmlTemplateBody(template.Body) : template.Body));

            xml.Add(templateNode);
            xml.Save(stringwriter, SaveOptions.DisableFormatting);

            string newTemplateValue = stringwriter.ToString();
            // The comparison below is an exact string match, so any difference in whitespace or
            // escaping keeps a custom copy.
            string defaultTemplateValue = phoneSystem.GetParameterValue(MailTemplateFuncs.GetDefaultTemplatePath(key));

            //If the new and the default templates are equal remove the custom template
            // so XAPI will stop saving an outdated custom template and continue using it when the base template is updated.
            if (newTemplateValue == defaultTemplateValue)
                return SetDefault(key);

            //Build the template parameter
            string parameterName = MailTemplateFuncs.GetCustomTemplatePath(key);

            // Overwrites any earlier custom value; the default parameter is never touched.
            phoneSystem.SetParameter(parameterName, newTemplateValue);

            Auditor.AuditUpdate(AuditType, template.Name, originTemplate, template);

            return NoContent();
        }

        [HttpPost]
        public IActionResult SetDefault([Required] string key)
        {
            if (!_allowedTemplatesInfo.Any(info => info.Path == key))
                return NotFound();

            string parameterName = MailTemplateFuncs.GetCustomTemplatePath(key);

            // Removing the custom parameter makes the default apply again. When Patch ends up
            // here, the change is audited as a delete, not an update.
            phoneSystem.DeleteParameter(parameterName, null);

            // GetTemplate runs after the deletion, so it reads the default template. If nothing
            // can be read, the parameter name is used as the label.
            Auditor.AuditDelete(AuditType, GetTemplate(key)?.Name ?? parameterName);

            return NoContent();
        }

        private XEmailTemplate GetTemplate(string template)
        {
            // Null when the key is not in the allowed list; no template is then returned.
            var templateInfo = _allowedTemplatesInfo.FirstOrDefault(templateInfo => templateInfo.Path == template);
            if (templateInfo == null)
                return null;

            string xml = MailTemplateFuncs.GetMailTemplate(phoneSystem, template, out bool isDefaultTemplate);

            if (string.IsNullOrEmpty(xml))
                return null;

            XElement templateNode = null;
            try
            {
                // A parse failure is swallowed, and the method still returns TemplatePath, Name
                // and the flags, but with null Lang, From, Subject and Body.
                templateNode = SafeXDocument.Parse(xml)?.Root;
            }
            catch
            {
                // ignored
            }

            // Each text value is trimmed, so leading and trailing whitespace in the stored XML is
            // not returned.
            return new XEmailTemplate
            {
                TemplatePath = template,
                Lang = templateNode?.Attribute("lang")?.Value.Trim(),
                From = templateNode?.Element("from_display_name")?.Value.Trim(),
                Subject = templateNode?.Element("subject")?.Value.Trim(),
                Body = templateNode?.Element("body")?.Value.Trim(),
                Name = templateInfo?.Name,
                IsDefault = isDefaultTemplate,
                IsConference = templateInfo?.IsConference,
            };
        }
    }
}
