/*
 * Serves admin endpoints for departments on top of a generic entity controller that supplies read,
 * patch and delete. Deleting a department runs guard checks in a fixed order: built-in, real
 * members, role downgrade of the caller or of other admins, then chat history erase. Only after
 * those checks does it hand off to the base delete, whose OnBeforeDelete hook adds member updates
 * to the same batch. Company removal in multi-company mode moves members, SBCs, outbound rules,
 * devices and statistics off the company, then deletes it only if the unbind transaction fully
 * succeeds. Licence and reseller actions find the group through the injected tenant and turn any
 * non-success result into a problem response.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using _BRIVOLIA.SBC;
using _BRIVOLIA.UserData;
using ConfigurationManagementModel;
using ExtensionUtils;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.Extensions.Logging;
using Npgsql;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;
using XAPI.Extensions;
using XAPI.Filters;
using XAPI.Models;
using XAPI.Services;
using XAPI.Validators;
using XAPI.Wizards;
using static ConfigurationManagementModel.Extensions.DNExtensions;

namespace XAPI
{
    /// <summary>
    /// Hidden from the API explorer. The class-level read policy applies to every action, and write
    /// actions must also satisfy their own stricter policy.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicyAttribute]
    [Authorize(Policy = "Groups.Read")]
    public class GroupsController : BaseEntityController<SOLLAVEX.Configuration.Group, XGroup>
    {
        readonly SOLLAVEX.Configuration.IPhoneSystem _phoneSystem;
        readonly _BRIVOLIA.SBC.ISbcService _sbcService;
        readonly XAPI.Services.RightsCache _rightsCache;
        readonly ILogger<GroupsController> _logger;
        /// <summary>
        /// Used only by EraseMCMGroupChatHistory, to call the chat history stored procedure.
        /// </summary>
        readonly NpgsqlDataSource dataSource;
        readonly _BRIVOLIA.UserData.IUserDataService _extensionFuncs;
        readonly SOLLAVEX.Configuration.Templates.IMultiaccountDeviceRepository _multiAccountDeviceRepository;
        readonly XAPI.Wizards.IMCMLicenseService _mcmLicenseService;
        /// <summary>
        /// The licence and reseller actions resolve groups through this tenant, while Patch and
        /// Delete receive a tenant per request.
        /// </summary>
        readonly ExtensionUtils.Tenants.ITenant _tenant;

        public GroupsController(
            SOLLAVEX.Configuration.IPhoneSystem _phoneSystem,
            _BRIVOLIA.SBC.ISbcService _sbcService,
            XAPI.Services.RightsCache _rightsCache,
            ILogger<GroupsController> _logger,
            NpgsqlDataSource dataSource,
            _BRIVOLIA.UserData.IUserDataService _extensionFuncs,
            SOLLAVEX.Configuration.Templates.IMultiaccountDeviceRepository _multiAccountDeviceRepository,
            XAPI.Wizards.IMCMLicenseService _mcmLicenseService,
            ExtensionUtils.Tenants.ITenant _tenant)
        {
            this._phoneSystem = _phoneSystem;
            this._sbcService = _sbcService;
            this._rightsCache = _rightsCache;
            this._logger = _logger;
            this.dataSource = dataSource;
            this._extensionFuncs = _extensionFuncs;
            this._multiAccountDeviceRepository = _multiAccountDeviceRepository;
            this._mcmLicenseService = _mcmLicenseService;
            this._tenant = _tenant;
        }

        /// <summary>
        /// Gives the base controller the audit category for this entity.
        /// </summary>
        protected override Enum AuditType { get { return CfgItemType.Group; } }

        /// <summary>
        /// Only adds the stricter write policy; the update itself is done by the base class.
        /// </summary>
        [Authorize(Policy = "Groups.ReadWrite")]
        public override IActionResult Patch([Required] int key, [FromBody][Required] Delta<XAPI.Models.XGroup> delta, [FromServices] ExtensionUtils.Tenants.ITenant tenant)
        {
            return base.Patch(key, delta, tenant);
        }

        /// <summary>
        /// The checks run in order and the first one that fails returns 400 with a warning key. An
        /// unknown key skips every check and is passed unchanged to the base delete.
        /// </summary>
        [Authorize(Policy = "Groups.Create")]
        public override IActionResult Delete([FromServices] ExtensionUtils.Tenants.ITenant tenant, [Required] int key)
        {
            var group = tenant.GetByID<SOLLAVEX.Configuration.Group>(key);

            if (group is not null)
            {
                if (group.GetIsBuiltIn())
                {
                    return BadRequest("WARNINGS.GROUP_CANNOT_BE_DELETED");
                }

                // Members counted as observers don't block deletion; any other member gives 400.
                if (group.HasNonObserverMembers(_rightsCache))
                {
                    return BadRequest("WARNINGS.GROUP_WITH_MEMBERS_CANNOT_BE_DELETED");
                }

                var self = tenant.GetSelf();

                // self may be null, which makes the result null; comparing with true treats that
                // as no downgrade.
                if (self?.IsGroupRemovalCausingRoleDowngrade(group.ID, _rightsCache) == true)
                {
                    return BadRequest("WARNINGS.XAPI.USER_ROLE_DOWNGRADE");
                }

                // Applies only at the system admin tenant level. Any member other than the caller
                // whose role is system_owners or system_admins blocks deletion; the caller's own
                // case is covered by the check above.
                if (tenant.TenantLevel == GroupHelper.SysAdminsIndex && group.GroupMembers.Any(member =>
                {
                    if (member.DN.ID == self?.ID)
                        return false;

                    var memberRole = _rightsCache.Deserialize(member.RoleTag);
                    return memberRole.RoleName == "system_owners" || memberRole.RoleName == "system_admins";
                }))
                {
                    return BadRequest("WARNINGS.XAPI.OTHER_USER_ROLE_DOWNGRADE");
                }

                // Outside multi-company mode the erase does nothing and returns true. A database
                // exception gives 400 and the group is left in place.
                if (EraseMCMGroupChatHistory(group) == false)
                {
                    return BadRequest("WARNINGS.GROUP_CANNOT_BE_DELETED");
                }
            }

            return base.Delete(tenant, key);
        }

        /// <summary>
        /// Runs within the base delete's batch. Each member for which TryGetUpdatedDNWithPrimary
        /// produces an updated DN has that DN appended, so these updates commit together with the
        /// deletion.
        /// </summary>
        protected override void OnBeforeDelete(IOMTransaction batch, SOLLAVEX.Configuration.Group model)
        {
            base.OnBeforeDelete(batch, model);

            foreach (var m in model.GroupMembers)
            {
                if (m.TryGetUpdatedDNWithPrimary(_rightsCache, out var updated))
                {
                    batch.AppendUpdate(updated);
                }
            }
        }

        /// <summary>
        /// Returns true when nothing had to be done or the stored procedure ran, and false only
        /// when the call threw, after logging the message. The number is bound as a parameter, and
        /// the timeout is 3600 seconds, one hour.
        /// </summary>
        public bool EraseMCMGroupChatHistory(SOLLAVEX.Configuration.Group grp)
        {
            bool bSuccess = true;
            if (_phoneSystem.IsMultiCompanyMode())
            {
                var sql = $"SELECT sp_delete_mcm_group_chat_history(:num);";

                try
                {
                    _logger.LogTrace($"Delete chat history data (chat_* tables) for {{Number}}", grp.Number);

                    using (var command = dataSource.CreateCommand(sql))
                    {
                        command.Parameters.AddWithValue("num", grp.Number);
                        command.CommandTimeout = 3600;
                        command.ExecuteNonQuery();
                    }

                }
                catch (Exception ex)
                {
                    bSuccess = false;
                    _logger.LogError($"Exception: {{ExceptionMessage}}", ex.Message);
                }
            }

            return bSuccess;
        }

        /// <summary>
        /// Creates the group with a default name, then Saved applies the request delta and builds
        /// the response; the using disposes the group afterwards.
        /// </summary>
        [TypeFilter(typeof(DNCreateLock))]
        [Authorize(Policy = "Groups.Create")]
        public IActionResult Post([FromBody][Required] Delta<XAPI.Models.XGroup> delta)
        {
            using (var department = GroupHelper.CreateGroup(_phoneSystem, "New Department"))
            {
                return Saved(department, delta);
            }
        }

        /// <summary>
        /// Detaches everything the company owns and then deletes it. All unbind updates except
        /// device saves are collected in one transaction, and company.Delete runs only if that
        /// transaction reports no failure.
        /// </summary>
        async Task<IActionResult> DeleteCompany(SOLLAVEX.Configuration.Group company)
        {
            var transaction = _phoneSystem.OMTransaction();

            // Unassign all users
            var members = _phoneSystem.GetDNsByGroup(company);

            // Every member DN is moved to the root group.
            foreach (var member in members)
            {
                member.Group = _phoneSystem.RootGroup();
                transaction.AppendUpdate(member);
            }

            // The predicate picks rules that list the company among their groups. A rule with
            // groups [company] ends with an empty list; a rule listing the company and another
            // group keeps only the other group.
            var outboundRules = _phoneSystem.GetOutboundRules(true)
                .Where(rule => rule.DNGroups.Length > 0 && rule.DNGroups.Any(group => group.ID == company.ID));
            foreach (var rule in outboundRules)
            {
                rule.DNGroups = rule.DNGroups.Where(group => group.ID != company.ID).ToArray();
                transaction.AppendUpdate(rule);
            }

            // SBC files
            foreach (var sbc in _sbcService.Entries.Where(x => x.Group?.ID == company.ID))
            {
                // SBCs owned by the company move to the root group.
                sbc.Group = _phoneSystem.RootGroup();
                transaction.AppendUpdate(sbc.Record());
            }

            //unassign multi account devices
            var devs = _multiAccountDeviceRepository.GetAll()?.Where(dev => dev.Group == company.Number).Select(dev => dev.WithGroupRemoved(company.Number))!;
            if (devs != null)
            {
                foreach (var dev in devs)
                {
                    _multiAccountDeviceRepository.Save(dev);
                }
            }

            //unassign stats
            using (var stats = _phoneSystem.GetAllCustomStatistics())
            {
                // Statistics owned by the company get an empty owner string. The statistics set is
                // disposed after the updates are queued.
                foreach (var stat in stats.Where(stat => stat["pv_owner_group"] == company.Number))
                {
                    stat["pv_owner_group"] = "";
                    transaction.AppendUpdate(stat);
                }
            }

            // Reset provider otherwise company won't be deleted
            transaction.AppendUpdate(company.WithResetProvider());

            var transactionResult = await transaction.ExecuteInTransactionAsync();
            // Any failed item counts as failure even when the overall status is not Failed. The
            // result is logged, and the company is not deleted.
            if (transactionResult.Status == IOMTransactionResult.TransactionStatus.Failed || transactionResult.FailedItems.Any())
            {
                _logger.LogError("Group {ID} unbind results {Result}", company.ID, transactionResult);
                return Problem(title: "WARNINGS.GROUP_CANNOT_BE_DELETED");
            }

            // Runs after the transaction, outside it.
            company.Delete();

            return Ok();
        }

        [HttpGet]
        public IActionResult GetRestrictions([Required] int key, [FromServices] RestrictionsReader restrictionsReader)
        {
            using var group = Tenant.GetByID<SOLLAVEX.Configuration.Group>(key);

            if (group == null)
                return NotFound();

            return Ok(restrictionsReader.ToXAPI(group));
        }

        [HttpPost]
        [Authorize(Policy = "Groups.Create")]
        public async Task<IActionResult> DeleteCompanyByNumber([Required][FromODataBody][ShortString] string number)
        {
            // Company removal is allowed only in multi-company mode.
            if (_phoneSystem.IsMultiCompanyMode() == false)
            {
                return BadRequest("WARNINGS.XAPI.MCM_MODE_REQUIRED");
            }

            // The pattern covers both a missing number and a number that belongs to a DN which is
            // not a group; either gives 404.
            if (_phoneSystem.GetDNByNumber(number) is not SOLLAVEX.Configuration.Group company)
                return NotFound();

            if (EraseMCMGroupChatHistory(company) == false)
            {
                return BadRequest("WARNINGS.GROUP_CANNOT_BE_DELETED");
            }

            return await DeleteCompany(company);
        }

        [HttpPost]
        [Authorize(Policy = "Groups.Create")]
        public async Task<IActionResult> DeleteCompanyById([Required][FromODataBody] int id)
        {
            if (_phoneSystem.IsMultiCompanyMode() == false)
            {
                return BadRequest("WARNINGS.XAPI.MCM_MODE_REQUIRED");
            }

            if (_phoneSystem.GetByID<SOLLAVEX.Configuration.Group>(id) is not SOLLAVEX.Configuration.Group company)
                return NotFound();

            // Chat history is erased before unbinding. A failure stops here with 400 and nothing
            // detached.
            if (EraseMCMGroupChatHistory(company) == false)
            {
                return BadRequest("WARNINGS.GROUP_CANNOT_BE_DELETED");
            }

            return await DeleteCompany(company);
        }

        [EnableQuery()]
        public IActionResult GetMembers([Required] int key)
        {
            // A group with no members yields an empty array, so the query options run against an
            // empty collection instead of null.
            return Select(key, item => item.Members ?? Array.Empty<XUserGroup>());
        }

        [EnableQuery()]
        public IActionResult GetRights([Required] int key)
        {
            return Select(key, item => item.Rights ?? Array.Empty<XRights>());
        }

        [HttpPost("ReplaceGroupLicenseKey")]
        [Authorize(Policy = "X.AdminLicense")]
        public async Task<IActionResult> ReplaceGroupLicenseKey([FromODataBody][Required] int GroupId, [FromODataBody][Required][LicenseKey] string licenseKey)
        {
            // Errors added through modelStack come back to the client as the model state in a 400.
            var modelStack = new ModelStack(ModelState);
            var group = _tenant.GetByID<SOLLAVEX.Configuration.Group>(GroupId);
            if (group == null)
            {
                modelStack.AddModelError("groupId", "WARNINGS.XAPI.INVALID");
                return BadRequest(ModelState);
            }
            // Any result other than Success becomes a problem response whose detail is
            // "license_error." followed by the enum member name.
            var result = await _mcmLicenseService.ReplaceMCMLicenseKey(group, licenseKey);
            if (result != ReplaceMCMLicenseKeyResult.Success)
            {
                return Problem("license_error." + result.ToString());
            }

            return NoContent();
        }

        [HttpPost("LinkGroupPartner")]
        [Authorize(Policy = "X.AdminLicense")]
        public async Task<IActionResult> LinkGroupPartner([FromODataBody][Required] int GroupId, [FromODataBody][Required][ShortString] string resellerId)
        {
            var modelStack = new ModelStack(ModelState);
            var group = _tenant.GetByID<SOLLAVEX.Configuration.Group>(GroupId);
            if (group == null)
            {
                modelStack.AddModelError("groupId", "WARNINGS.XAPI.INVALID");
                return BadRequest(ModelState);
            }
            // The reseller id must parse as a 32-bit integer but is passed on as the original
            // string. For example, "42" is passed on, while "abc" or "99999999999" (beyond Int32)
            // fails with a resellerId error.
            if (Int32.TryParse(resellerId, out _))
            {
                var result = await _mcmLicenseService.LinkReseller(group, resellerId);
                if (result != ResellerRequestResult.Success)
                {
                    return Problem("license_error." + result.ToString());
                }
                return NoContent();
            }
            else
            {
                modelStack.AddModelError("resellerId", "WARNINGS.XAPI.INVALID");
                return BadRequest(ModelState);
            }
        }

        /// <summary>
        /// Needs only the group owner licence policy, unlike linking and key replacement, which
        /// need the admin licence policy.
        /// </summary>
        [HttpPost("UnlinkGroupPartner")]
        [Authorize(Policy = "X.GroupOwnerLicense")]
        public async Task<IActionResult> UnlinkGroupPartner([FromODataBody][Required] int GroupId)
        {
            var modelStack = new ModelStack(ModelState);
            var group = _tenant.GetByID<SOLLAVEX.Configuration.Group>(GroupId);
            if (group == null)
            {
                modelStack.AddModelError("groupId", "WARNINGS.XAPI.INVALID");
                return BadRequest(ModelState);
            }
            var result = await _mcmLicenseService.UnlinkReseller(group);
            if (result != ResellerRequestResult.Success)
            {
                return Problem("license_error." + result.ToString());
            }
            return NoContent();
        }

        /// <summary>
        /// The entity's display name comes from the group's ToName.
        /// </summary>
        protected override string ObjectName(SOLLAVEX.Configuration.Group om)
        {
            return om.ToName();
        }
    }
}
