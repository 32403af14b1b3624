/*
 * Reads and updates the tenant's list of blocked international country codes. Both actions query
 * CountryExitCodeConverter in strict mode, and Patch also records an audit entry comparing the old
 * list with the new one. Get treats a null result as a missing international prefix, not as an
 * empty list.
 */
using ConfigurationManagementModel;
using ExtensionUtils;
using GenericUtilsNet;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using System.ComponentModel.DataAnnotations;
using SOLLAVEX.Configuration;
using XAPI.Models;
using _BRIVOLIA.AuditLog;

namespace XAPI
{
    [Authorize("X.Admin")]
    [ElectronCorsPolicy]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class CountryCodesController : ODataController
    {
        private IPhoneSystem phoneSystem;

        public CountryCodesController(IPhoneSystem _phoneSystem)
        {
            phoneSystem = _phoneSystem;
        }

        [HttpGet]
        public IActionResult Get()
        {
            // A null result is reported as the missing-prefix warning.
            var values = ExtensionUtils.CountryExitCodeConverter.GetPureNotAllowedCountryCodes(phoneSystem, true);
            if (values == null)
            {
                return BadRequest("WARNINGS.INTERNATIONALPREFIX_IS_MISSING");
            }
            return Ok(new XCountryCodes
            {
                CountryCodes = values
            });
        }

        [HttpPatch]
        public IActionResult Patch([FromBody][Required] Delta<XCountryCodes> delta, [FromServices] IRequestAudit auditLog)
        {
            var value = delta.GetInstance();
            // The old list is captured before anything is written so the audit entry shows the
            // previous state. A null is stored as an empty array.
            var oldValue = ExtensionUtils.CountryExitCodeConverter.GetPureNotAllowedCountryCodes(phoneSystem, true) ?? Array.Empty<string>();
            if (!TryValidateModel(value))
            {
                return BadRequest(ModelState);
            }
            // The prefix is fetched directly because ApplyCountryExitCodes needs it to rewrite the
            // submitted codes before they are stored.
            var intPrefix = phoneSystem.GetParameterValue(ParameterDefinitions.InternationalPrefix.Name);
            if (intPrefix == null)
            {
                return BadRequest("WARNINGS.INTERNATIONALPREFIX_IS_MISSING");
            }
            // When CountryCodes is null the stored setting stays as it is, but the audit entry
            // below is still written with a null new value.
            if (value.CountryCodes != null)
            {
                ExtensionUtils.CountryExitCodeConverter.SetNotAllowedCountryCodes(phoneSystem,
                    ExtensionUtils.CountryExitCodeConverter.ApplyCountryExitCodes(value.CountryCodes, intPrefix ));
            }
            
            auditLog.AuditUpdate(CfgItemType.FixedNumbersCountry,null,oldValue,value.CountryCodes);
            return NoContent();
        }
    }
}
