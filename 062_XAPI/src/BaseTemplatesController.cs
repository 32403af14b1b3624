/*
 * Manages XML template files kept in a subfolder of the custom templates folder, one file per key.
 * Post and Patch both go through SaveContent. It checks the key against the name pattern and
 * requires the file to be absent for a create and present for an update. It then parses and
 * validates the XML, tags each model entry with the file name, writes the file and audits. Delete
 * checks the same pattern and that the file exists, notifies the subclass, then removes the file
 * and audits.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using System.ComponentModel.DataAnnotations;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using SOLLAVEX.Configuration;
using XAPI.Models;
using XAPI.Validators;
using _BRIVOLIA.AuditLog;
using Microsoft.Extensions.DependencyInjection;

namespace XAPI
{
    public abstract class BaseTemplatesController<TXAPIType>(string path, Regex templateName, IPhoneSystem phoneSystem) : ODataController
        where TXAPIType : XTemplate
    {
        protected _BRIVOLIA.AuditLog.IRequestAudit Auditor => HttpContext.RequestServices.GetRequiredService<_BRIVOLIA.AuditLog.IRequestAudit>();

        [Authorize(Policy = "X.Admin")]
        public IActionResult Patch([FromBody][Required] Delta<TXAPIType> delta, [Required] string key)
        {
            var model = delta.GetInstance();
            var stack = new ModelStack(ModelState);
            return SaveContent(stack, model, key, false);
        }

        [Authorize(Policy = "X.Admin")]
        public IActionResult Post([FromBody][Required] Delta<TXAPIType> delta)
        {
            var model = delta.GetInstance();
            var stack = new ModelStack(ModelState);
            // Patch receives its key as a parameter, while Post takes it from the body's Id, so a
            // missing Id is reported as required.
            if (string.IsNullOrEmpty(model.Id))
            {
                stack.AddModelError("Id", "WARNINGS.XAPI.REQUIRED");
                return BadRequest(ModelState);
            }

            return SaveContent(stack, model, model.Id, true);
        }

        [Authorize(Policy = "X.Admin")]
        public IActionResult Delete([Required] string key)
        {
            if (!templateName.IsMatch(key))
            {
                return NotFound();
            }
            var dir = ConfigurationManagementModel.CustomProperties.GetCustomTemplatesFolder(phoneSystem);
            var filePath = Path.Combine(Path.Combine(dir, path), key);
            if (!System.IO.File.Exists(filePath))
            {
                return NotFound();
            }

            // The subclass hook runs while the file still exists.
            OnTemplateDeleted(key);

            System.IO.File.Delete(filePath);

            Auditor.AuditAction(_BRIVOLIA.AuditLog.AuditActionType.DELETE, AuditType, key);
            return NoContent();
        }

        protected IActionResult SaveContent(ModelStack stack, TXAPIType data, string key, bool create)
        {
            if (!templateName.IsMatch(key))
            {
                stack.AddModelError("Id", "WARNINGS.XAPI.INVALID");
                return BadRequest(ModelState);
            }

            var dir = ConfigurationManagementModel.CustomProperties.GetCustomTemplatesFolder(phoneSystem);
            var templatesFolder = Path.Combine(dir, path);
            if (!Directory.Exists(templatesFolder))
            {
                Directory.CreateDirectory(templatesFolder);
            }

            var outFileName = Path.Combine(templatesFolder, key);

            // One comparison covers both modes, rejecting a create over an existing file and an
            // update of a missing one. For example, create=true with the file present gives true
            // == true and fails.
            if (create == System.IO.File.Exists(outFileName))
            {
                stack.AddModelError("Id", "WARNINGS.XAPI.INVALID");
                return BadRequest(ModelState);
            }

            if (string.IsNullOrEmpty(data.Content))
            {
                stack.AddModelError("Content", "WARNINGS.XAPI.REQUIRED");
                return BadRequest(ModelState);
            }

            XDocument xmlDoc;
            // Parse failures, a false from ValidateContent and any other exception all collapse
            // into the same Content error.
            try
            {
                xmlDoc = GenericUtilsNet.SafeXDocument.Parse(data.Content);
                if (!ValidateContent(xmlDoc))
                {
                    throw new InvalidDataException("Invalid template");
                }
            }
            catch
            {
                stack.AddModelError("Content", "WARNINGS.XAPI.INVALID");
                return BadRequest(ModelState);
            }

            var modelsEl = xmlDoc.Root?.Element("header")?.Element("models");
            if (modelsEl is null)
            {
                stack.AddModelError("Content", "WARNINGS.XAPI.INVALID");
                return BadRequest(ModelState);
            }

            // Each model entry is made to end with a dash plus the file name without extension.
            // For key "t1.xml", a model "M" becomes "M-t1", and entries already ending in "-t1"
            // are left alone, so saving twice does not add the suffix again.
            var fileName = Path.GetFileNameWithoutExtension(key);
            var searchVal = "-" + fileName;
            foreach (var modelEl in modelsEl.Elements())
            {
                if (!modelEl.Value.EndsWith(searchVal, StringComparison.Ordinal))
                {
                    modelEl.Value += searchVal;
                }
            }

            SaveDocument(xmlDoc, outFileName);

            Auditor.AuditAction(create ? _BRIVOLIA.AuditLog.AuditActionType.CREATE : _BRIVOLIA.AuditLog.AuditActionType.UPDATE, AuditType, key);
            return NoContent();
        }

        private static void SaveDocument(XDocument doc, string dstFilePath)
        {
            // Writes UTF-8 without a byte order mark. FileMode.Create overwrites and truncates any
            // existing file.
            var encoding = new UTF8Encoding(false);
            using var stm = new FileStream(dstFilePath, FileMode.Create);
            using var writer = new StreamWriter(stm, encoding);
            doc.Save(writer);
        }

        protected abstract bool ValidateContent(XDocument document);
        protected abstract void OnTemplateDeleted(string key);
        protected abstract Enum AuditType { get; }
    }
}
