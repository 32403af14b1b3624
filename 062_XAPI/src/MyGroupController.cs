/*
 * Serves the signed-in owner's own group over OData. It supports reading the group, its members
 * and its rights, patching the group, reading its restrictions, and managing its license key and
 * reseller partner. Every action that needs the group gets it from the injected tenant's MyGroup,
 * disposes it when the action ends, and answers 404 or 403 if there is none. Reads go through the
 * reader's ToXAPI conversion and then a projection, while patching and audit naming go through the
 * base class's Saved, AuditType and ObjectName. License and partner actions also need the
 * X.GroupOwnerLicense policy on top of the class-level MyGroup policy, and any non-Ok service
 * result becomes a problem response.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net.Mime;
using System.Threading.Tasks;
using ConfigurationManagementModel.Extensions;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using SOLLAVEX.Configuration;
using XAPI.Models;
using XAPI.Services;
using XAPI.Wizards;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "MyGroup")]
    public class MyGroupController(ITenant _tenant, IReaderService<Group, XGroup> _reader, IMCMLicenseService _mcmLicenseService) : BaseODataController<Group, XGroup>
    {
        private ITenant tenant = _tenant;
        private IReaderService<Group, XGroup> reader = _reader;
        private readonly IMCMLicenseService mcmLicenseService = _mcmLicenseService;

        protected override Enum AuditType =>  CfgItemType.Group; 

        [EnableQuery]
        public IActionResult Get()
        {
             return this.Select(item => item);
        }

        /// <summary>
        /// Shared by the three GET actions. It converts the group with ToXAPI while it is still
        /// open inside the using scope, then applies extract, so GetMembers and GetRights each
        /// return one collection of the converted group. A missing group gives 404.
        /// </summary>
        private IActionResult Select(Func<XGroup, object?> extract)
        {
            using var om = tenant.MyGroup;
            if (om == null)
                return NotFound();

            return Ok(extract(reader.ToXAPI(om)));
        }

        [EnableQuery]
        public IActionResult GetMembers()
        {
            // A null collection becomes an empty array, so the query layer gets an empty list
            // instead of null.
            return this.Select(item => item.Members ?? Array.Empty<XUserGroup>());
        }

        [EnableQuery]
        public IActionResult GetRights()
        {
             return this.Select(item => item.Rights ?? Array.Empty<XRights>());
        }

        public IActionResult Patch([FromBody] [Required()] Delta<XGroup> delta)
        {
            // Members and Name cannot be changed here. The check runs before the group is loaded,
            // so such a request gets 403 whether or not a group exists.
            var propNames = delta.GetChangedPropertyNames().ToArray();
            if (propNames.Contains(nameof(XGroup.Members)) || propNames.Contains(nameof(XGroup.Name)))
                return this.Forbid();

            using var om = tenant.MyGroup;
            if (om == null)
                return NotFound();

            return Saved(om, delta);
        }

        [HttpGet]
        public IActionResult GetRestrictions([FromServices] IPhoneSystem phoneSystem, [FromServices] Filters.RestrictionsReader restrictionsReader)
        {

            using var om = tenant.MyGroup;
            if (om == null)
                return NotFound();

            return Ok(restrictionsReader.ToXAPI(om));
        }

        [HttpPost("ReplaceMyGroupLicenseKey")]
        [Authorize(Policy = "X.GroupOwnerLicense")]
        public async Task<IActionResult> ReplaceMyGroupLicenseKey([Required][FromODataBody][Validators.LicenseKey] string licenseKey)
        {
            using var om = tenant.MyGroup;
            // Unlike the read actions, a missing group answers 403 rather than 404.
            if (om == null)
                return Forbid();

            var result = await mcmLicenseService.ReplaceMCMLicenseKey(om, licenseKey);
            // Any result other than Ok becomes a problem response whose detail is license_error.
            // followed by the enum member's name.
            if (result != ReplaceMCMLicenseKeyResult.Ok)
                return Problem("license_error." + result);

            return NoContent();
        }

        [HttpGet("GetMyGroupPartnerInfo")]
        [Authorize(Policy = "X.GroupOwnerLicense")]
        public async Task<IActionResult> GetMyGroupPartnerInfo([Required] string resellerId)
        {
            // The reseller id arrives as a string and must parse as an int. For example, "42"
            // passes, while "4a" returns 400 with the INVALID warning key before the service is
            // called.
            if (!int.TryParse(resellerId, out int resellerIdInt))
            {
                ModelState.AddModelError(nameof(resellerId), "WARNINGS.XAPI.INVALID");
                return BadRequest(ModelState);
            }

            var resellerInfo = await mcmLicenseService.ResellerInfo(resellerIdInt);
            // A null lookup is reported as 400 with the NOT_FOUND key on the same field, not as a
            // 404.
            if (resellerInfo == null)
            {
                ModelState.AddModelError(nameof(resellerId), "WARNINGS.XAPI.NOT_FOUND");
                return BadRequest(ModelState);
            }

            return Ok(new XResellerInfo { Id = resellerInfo.Id, Name = resellerInfo.Name });
        }

        [HttpPost("UnlinkMyGroupPartner")]
        [Authorize(Policy = "X.GroupOwnerLicense")]
        public async Task<IActionResult> UnlinkMyGroupPartner()
        {
            using var om = tenant.MyGroup;
            if (om == null)
                return Forbid();

            var result = await mcmLicenseService.UnlinkReseller(om);
            if (result != ResellerRequestResult.Ok)
                return Problem("license_error." + result);

            return NoContent();
        }

        [HttpPost("LinkMyGroupPartner")]
        [Authorize(Policy = "X.GroupOwnerLicense")]
        public async Task<IActionResult> LinkMyGroupPartner([Required][FromODataBody][Validators.ShortString] string resellerId)
        {
            var validationStack = new Validators.ModelStack(ModelState);
            using var om = tenant.MyGroup;
            if (om == null)
                return Forbid();

            // The parse only validates the id; LinkReseller receives the original string.
            if (!int.TryParse(resellerId, out int resellerIdInt))
            {
                validationStack.AddModelError(nameof(resellerId), "WARNINGS.XAPI.INVALID");

                return BadRequest(ModelState);
            }

            var result = await mcmLicenseService.LinkReseller(om, resellerId);
            if (result != ResellerRequestResult.Ok)
                return Problem("license_error." + result);

            return NoContent();
        }

        protected override string ObjectName(Group om)
        {
            return om.ToName();
        }
    }
}
