/*
 * Admin endpoints for the CRM integration, almost all of which delegate to CrmIntegrationService.
 * Each call wraps ModelState in a ModelStack so the service can record validation errors that the
 * action then returns as BadRequest. Get and Patch read and save the selected integration, and
 * Patch also copies the phonebook-sync flag into a system parameter. Test runs a lookup with a
 * given number, and DeleteCrmContacts removes the phonebook entries created by CRM. SetOAuthState
 * and GetOAuth support an OAuth exchange through a short-lived memory-cache entry and a service
 * lookup.
 */
using ConfigurationManagementModel;
using ExtensionUtils;
using GenericUtilsNet;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Microsoft.Extensions.Caching.Memory;
using System.ComponentModel.DataAnnotations;
using System.Threading;
using SOLLAVEX.Configuration;
using XAPI.Models.CrmIntegration;
using XAPI.Wizards;
using _BRIVOLIA.AuditLog;
using XAPI.Validators;

namespace XAPI
{
    [Authorize("X.Admin")]
    [ElectronCorsPolicy]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class CrmIntegrationController : ODataController
    {
        private readonly IRequestAudit auditLog;
        private readonly IPhoneSystem phoneSystem;
        /// <summary>
        /// Owns the selected CRM configuration; every error it reports reaches the client through
        /// ModelState.
        /// </summary>
        private readonly CrmIntegrationService crmIntegrationService;

        public CrmIntegrationController(IRequestAudit _auditLog, IPhoneSystem _phoneSystem, CrmIntegrationService _crmIntegrationService)
        {
            auditLog = _auditLog;
            phoneSystem = _phoneSystem;
            crmIntegrationService = _crmIntegrationService;
        }

        [EnableQuery]
        public ActionResult<XCrmIntegration> Get()
        {
            var state = crmIntegrationService.GetSelected();
            if (state == null)
            {
                return NotFound();
            }

            return Ok(state);
        }

        [Authorize(Policy = "Paid")]
        public IActionResult Patch([FromBody][Required] Delta<XCrmIntegration> delta)
        {
            var value = delta.GetInstance();
            if (!TryValidateModel(value))
            {
                return BadRequest(ModelState);
            }
            // The system parameter is written only after the service reports a successful save, so
            // a rejected configuration never changes phonebook sync.
            if (crmIntegrationService.Saved(new ModelStack(ModelState), value))
            {
                if (value.PhonebookSynchronization != null)
                {
                    bool newIsOn;
                    bool? phonebookSynchronization = value.PhonebookSynchronization;
                    // Only an explicit true or false in the request changes CrmPhonebookSync;
                    // leaving it out keeps the current setting.
                    if (phonebookSynchronization.HasValue)
                    {
                        newIsOn = phonebookSynchronization.GetValueOrDefault();
                        phoneSystem.SetParameter(ParameterDefinitions.CrmPhonebookSync, newIsOn);
                    }
                }
            }
            // This check also catches errors the service added to ModelState through ModelStack,
            // whatever Saved returned.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            return NoContent();
        }

        [Authorize(Policy = "Paid")]
        [HttpPost("Test")]
        public async Task<IActionResult> Test([FromODataBody][Required][ShortString][MinLength(3)] string number, CancellationToken cancellationToken)
        {
            var modelState = new ModelStack(ModelState);
            // The result is returned only when the service added no errors to ModelState during
            // the test.
            var result = await crmIntegrationService.Test(number, modelState, cancellationToken);
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            return Ok(result);
        }

        [Authorize(Policy = "Paid")]
        [HttpPost("DeleteCrmContacts")]
        public IActionResult DeleteCrmContacts()
        {
            // The tenant is disposed when the block exits, after every matching entry is deleted.
            using (Tenant tenant = phoneSystem.GetTenant())
            {
                // Entries are removed one at a time, filtered by IsCrmEntry, so manual phonebook
                // entries are kept.
                foreach (PhoneBookEntry entry in tenant.GetPhoneBookEntries().Where((PhoneBookEntry e) => e.IsCrmEntry()))
                {
                    entry.Delete();
                }
                // One audit entry covers the whole batch and is written even when no CRM entries
                // existed.
                auditLog.AuditAction(AuditActionType.Delete, CfgItemType.PhonebookCrmSync, "CRM");
                return NoContent();
            }
        }

        [Authorize(Policy = "Paid")]
        [HttpPost("SetOAuthState")]
        public IActionResult SetOAuthState([FromODataBody][Required] XOauthStateParam state, [FromServices] IMemoryCache memoryCache)
        {
            // The random GUID is the only handle the client gets. The entry expires five minutes
            // after this call, and later lookups with the key then find nothing.
            var cacheKey = Guid.NewGuid().ToString();
            memoryCache.Set(cacheKey, state, DateTime.UtcNow.AddMinutes(5));
            return Ok(new XOauthState
            {
                State = cacheKey
            });
        }

        [HttpGet("GetOAuth")]
        public IActionResult GetOAuth([Required] string variable)
        {
            var (protocolId, resultValue) = crmIntegrationService.GetOauthValueByKey(variable, new ModelStack(ModelState));
            // A null protocol id counts as failure and returns whatever errors the service put
            // into ModelState.
            if (protocolId == null)
            {
                return BadRequest(ModelState);
            }
            if(resultValue == null)
            {
                // A missing value returns 200 with an empty body rather than 404.
                return Ok(null);
            }
            return Ok(new XCrmChoice
            {
                Key = variable,
                Value = resultValue
            });
        }

        [HttpGet]
        public IActionResult GetCrmTemplateSource([Required] string name)
        {
            var source = crmIntegrationService.ReadTemplateSource(name);
            // Both a null and an empty template source produce 404.
            if (string.IsNullOrEmpty(source))
            {
                return NotFound();
            }
            return Ok(new XCrmTemplateSource
            {
                Value = source
            });
        }
    }
}
