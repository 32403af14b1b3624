/*
 * Exposes session border controller records over OData. Every action needs SBC.Read, and writes
 * also need SBC.ReadWrite. Create and patch both end in Saved. Saved converts the stored record to
 * the API model, applies the client's delta, validates it, writes it back into the record and
 * calls update(). It audits only when something changed or the record is new. Delete skips that
 * path: it goes straight to the SBC service and audits the removed entry's display name.
 */
using ConfigurationManagementModel;
using ExtensionUtils.Tenants;
using GenericUtilsNet;
using _BRIVOLIA.AuditLog;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using System;
using System.ComponentModel.DataAnnotations;
using System.Net.NetworkInformation;
using SOLLAVEX.Configuration;
using XAPI.Models;
using XAPI.Validators;
using XAPI.Wizards;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "SBC.Read")]
    public class SbcsController : BaseStatisticsController<XSBC>
    {
        protected override Enum AuditType => ExtensionUtils.CfgItemType.Sbc;
        /// <summary>
        /// Class-level and method-level Authorize attributes both apply, so a caller needs both
        /// SBC.Read and SBC.ReadWrite.
        /// </summary>
        [Authorize(Policy = "SBC.ReadWrite")]
        public override IActionResult Patch([Required] string key, [FromBody][Required] Delta<XSBC> delta, [FromServices] IStatisticsEditorService<XSBC> statisticEditor)
        {
            return base.Patch(key, delta, statisticEditor);
        }
        [Authorize(Policy = "SBC.ReadWrite")]
        public IActionResult Post([FromBody][Required] Delta<XSBC> delta,
            [FromServices] ITenant tenant, [FromServices] IStatisticsEditorService<XSBC> statisticEditor)
        {
            // The name must be a non-empty string in the delta because it is passed to
            // TryCreateNewStatistic. A missing, non-string or empty value returns 400 before the
            // limit check runs.
            if (!delta.TryGetPropertyValue("Name", out object nameObj) || nameObj is not string name ||
                string.IsNullOrEmpty(name))
            {
                ModelState.AddModelError(nameof(XSBC.Name), "WARNINGS.XAPI.REQUIRED");
                return BadRequest(ModelState);
            }
            // The limit is checked before anything is created, so a group at its SBC limit gets
            // 400 and no new record.
            if (tenant.MyGroup.IsSbcLimitReached(GetService<_BRIVOLIA.SBC.ISbcService>()))
            {
                var parentStack = new ModelStack(ModelState);
                parentStack.AddModelError("WARNINGS.XAPI.TOO_MANY_SBC");
                return BadRequest(ModelState);
            }
            using Statistics record = statisticEditor.TryCreateNewStatistic(name, new ModelStack(ModelState));
            // A null record means creation failed, and the reasons are already in ModelState
            // through the ModelStack passed in.
            if (record == null)
            {
                return BadRequest(ModelState);
            }
            return Saved(record, delta);
        }
        [Authorize(Policy = "SBC.ReadWrite")]
        public override IActionResult Delete([FromServices] IStatisticsEditorService<XSBC> statisticEditor, [Required] string key)
        {
            var service = GetService<_BRIVOLIA.SBC.ISbcService>();
            var sbi = service.Get(key);
            if (sbi == null)
            {
                return NotFound();
            }
            service.Delete(key);
            // DisplayName comes from the entry fetched before Delete, so the audit still has a
            // name after the entry is gone.
            GetService<_BRIVOLIA.AuditLog.IRequestAudit>().Audit(_BRIVOLIA.AuditLog.AuditActionType.Delete, AuditType, sbi.DisplayName);
            return NoContent();
        }
        protected override IActionResult Saved(Statistics record, Delta<XSBC> delta, string keyValueUpdate = "")
        {
            var service = GetService<IStatisticsEditorService<XSBC>>();
            var xres = service.ToXAPI(record);
            // ID 0 is taken to mean the record is being created. It selects the Create audit, a
            // null old state and the 201 response.
            var isCreate = record.ID == 0;

            var requestLog = GetService<_BRIVOLIA.AuditLog.IRequestAudit>();
            // Changes are computed before delta.Patch, so xres still holds the old values when
            // compared. For a create, null stands in for the old state. The save flag decides
            // whether an Update is audited.
            var (save, jsonNew, jsonOld) = requestLog.AuditChanges(isCreate ? null : xres, delta.GetInstance());
            delta.Patch(xres);

            if (!TryValidateModel(xres))
            {
                return BadRequest(ModelState);
            }

            // Errors from writing into the record are added to ModelState, hence the second
            // IsValid check before update().
            service.ToPhoneSystem(new ModelStack(ModelState), record, xres);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            record.update();

            if (save || isCreate)
            {
                requestLog.Audit(isCreate ? _BRIVOLIA.AuditLog.AuditActionType.Create : _BRIVOLIA.AuditLog.AuditActionType.Update, AuditType, xres.DisplayName, jsonNew, jsonOld);
            }
            if (isCreate)
            {
                // The record is converted again after update() instead of returning xres.
                return Created(service.ToXAPI(record));
            }
            return NoContent();
        }
    }
}
