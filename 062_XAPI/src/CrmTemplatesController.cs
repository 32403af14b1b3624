/*
 * Lists, reads, deletes and uploads CRM integration templates. Reads go through
 * ICrmTemplateProvider, and ToXAPI maps each template to the API shape by calling ParameterToXAPI
 * for every parameter and AuthenticationToXAPI once. Delete goes through CrmIntegrationService.
 * Upload checks the license, parses and stores the file, audits it and then makes it the selected
 * template.
 */
using ExtensionUtils;
using Integration.Crm.Engine;
using Integration.Crm.Storing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Attributes;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using System.ComponentModel.DataAnnotations;
using QuareZa;
using XAPI.Models.CrmIntegration;
using XAPI.Wizards;
using _BRIVOLIA.AuditLog;

namespace XAPI
{
    [Authorize("X.Admin")]
    [ElectronCorsPolicy]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class CrmTemplatesController : ODataController
    {
        private readonly ICrmTemplateProvider crmTemplateProvider;
        private readonly CrmIntegrationService crmIntegrationService;
        private readonly ILicenseService licenseService;

        public CrmTemplatesController(ICrmTemplateProvider _crmTemplateProvider, CrmIntegrationService _crmIntegrationService, ILicenseService _licenseService)
        {
            crmTemplateProvider = _crmTemplateProvider;
            crmIntegrationService = _crmIntegrationService;
            licenseService = _licenseService;
        }

        /// <summary>
        /// Copies the protocol parameter field by field, so a field added to ProtocolParameter
        /// reaches clients only if it is also listed here.
        /// </summary>
        private XCrmParameter ParameterToXAPI(ProtocolParameter parameter)
        {
            return new XCrmParameter
            {
                Name = parameter.Name,
                Type = parameter.Type,
                Parent = parameter.Parent,
                Editor = parameter.Editor,
                Title = parameter.Title,
                Validation = parameter.Validation,
                Default = parameter.Default,
                ListValues = parameter.ListValues,
                ListValuesText = parameter.ListValuesText,
                RequestUrl = parameter.RequestUrl,
                RequestUrlParameters = parameter.RequestUrlParameters,
                ResponseScenario = parameter.ResponseScenario
            };
        }

        private static XCrmAuthentication AuthenticationToXAPI(ProtocolAuthentication auth)
        {
            // Reads auth.Type directly, so the template passed in must carry an Authentication
            // object.
            return new XCrmAuthentication
            {
                Type = auth.Type,
                Values = auth.Values
            };
        }

        private XCrmTemplate ToXAPI(CrmIntegrationTemplate template)
        {
            return new XCrmTemplate
            {
                Name = template.Name,
                Parameters = template.Parameters.Select(ParameterToXAPI).ToArray(),
                Authentication = AuthenticationToXAPI(template.Authentication)
            };
        }

        [HttpGet]
        [EnableQuery]
        public IActionResult GeCrmtTemplates()
        {
            // The whole template set is turned into an array, and EnableQuery then applies the
            // client's OData options in memory.
            var all = crmTemplateProvider.GetAll();

            return Ok(all.Select(ToXAPI).ToArray());
        }
        [HttpGet]
        public IActionResult Get([Required] string key)
        {
            // The key is looked up as a template name, and an unknown name gives 404.
            var template = crmTemplateProvider.GetByName(key);
            if (template == null)
            {
                return NotFound();
            }
            return Ok(ToXAPI(template));
        }

        [Authorize(Policy = "Paid")]
        public IActionResult Delete([Required] string key)
        {
            // A false result from the service becomes a generic problem response (status 500) with
            // no further detail.
            if (!crmIntegrationService.DeleteCrm(key))
            {
                return Problem("Unable perform delete operation");
            }
            return NoContent();
        }

        /// <summary>
        /// The absolute route bypasses OData routing, and the multipart body is capped at 1048576
        /// bytes (1 MiB).
        /// </summary>
        [ODataIgnored]
        [RequestFormLimits(MultipartBodyLengthLimit = 1048576)]
        [Authorize(Policy = "Paid")]
        [HttpPost("xapi/v1/CrmTemplate/UploadTemplate")]
        public IActionResult UploadTemplate([Required] IFormFile file, [FromServices] IRequestAudit auditLog)
        {
            // This license check runs on top of the Paid policy and lets only professional or
            // enterprise licenses through.
            if (!licenseService.IsProfessional && !licenseService.IsEnterprise)
            {
                return Forbid();
            }
            
            CrmIntegrationTemplate template;
            try
            {
                // Only InvalidOperationException is mapped to a format error; any other parse
                // exception propagates.
                template = Integration.Crm.Engine.CrmTemplateFuncs.Read(file.OpenReadStream());
            }
            catch (InvalidOperationException)
            {
                return BadRequest("WARNINGS.XAPI.FILE_FORMAT_IS_INCORRECT");
            }
            try
            {
                // The provider rejects template names that are not alphanumeric, and that
                // rejection becomes an invalid-name response.
                crmTemplateProvider.Save(template);
            }
            catch (AlphaNumericNameAllowedException)
            {
                return BadRequest("WARNINGS.XAPI.INVALID_FILE_NAME");
            }
            
            // Auditing and selection happen only after a successful save, so a rejected upload
            // neither writes an audit entry nor changes the selected template.
            auditLog.AuditCreate(CfgItemType.CrmIntegration, template.Name, template);
            crmIntegrationService.SelectNewTemplate(template);
            return NoContent();
            
        }
    }
}
