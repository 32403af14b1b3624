/*
 * Lets the calling user list, read, create, patch and delete only their own scheduled reports.
 * Ownership is the DN column, which every query matches against the caller's extension number. A
 * caller whose tenant identity is not an Extension gets an empty list, 404 on read, patch and
 * delete, and 401 on create. Create and patch run data-annotation validation and then
 * TryCustomValidateModel before SaveChanges. Each stored change is written to the request audit
 * after saving.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using _BRIVOLIA.Reports.Extensions;
using _BRIVOLIA.Reports.Models;
using _BRIVOLIA.Reports.Services.DB;
using GenericUtilsNet;
using _BRIVOLIA.AuditLog;
using ConfigurationManagementModel;
using ExtensionUtils.Tenants;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using XAPI.Filters;
using XAPI.Models;
using XAPI.Services.Reports;
using XAPI.Validators;
using SOLLAVEX.Configuration;


namespace XAPI;

[ApiExplorerSettings(IgnoreApi = true)]
[ElectronCorsPolicy]
[Authorize(Policy = "X.Reports")]
public class ScheduledReportsController : ODataController
{
    private readonly AppDbContext _dbContext;
    private readonly IPhoneSystem _phoneSystem;
    private readonly ITenant _tenant;
    private readonly IRequestAudit _audit;


    public ScheduledReportsController(
        AppDbContext DbContext,
        IPhoneSystem phoneSystem,
        ITenant Tenant,
        IRequestAudit audit)
    {
        _dbContext = DbContext;
        _phoneSystem = phoneSystem;
        _tenant = Tenant;
        _audit = audit;
    }

    [HttpGet]
    [EnableQuery]
    public ActionResult<IQueryable<XScheduledReport>> Get()
    {
        var _me = _tenant.GetSelf();
        if (_me is Extension myExtension)
        {
            // EnableQuery applies the client's OData options on top of this owner filter.
            return Ok(_dbContext.ScheduledReports.Where(sr => sr.DN == myExtension.Number));
        }

        return Ok(Enumerable.Empty<XScheduledReport>().AsQueryable());
    }

    [HttpGet]
    [EnableQuery]
    public ActionResult<XScheduledReport> Get([Required][FromRoute] int key)
    {
        XScheduledReport? scheduledReport;

        var _me = _tenant.GetSelf();

        if (_me is not Extension myExtension)
        {
            return NotFound();
        }

        // Id and owner are matched in one query, so another user's report gives the same 404 as a
        // missing one.
        scheduledReport = _dbContext.ScheduledReports.FirstOrDefault(sr => sr.Id == key && myExtension.Number == sr.DN);

        if (scheduledReport == null)
        {
            return NotFound();
        }

        return Ok(scheduledReport);
    }

    [HttpPost]
    public ActionResult<XScheduledReport> Post([Required][FromBody] Delta<XScheduledReport> delta)
    {
        if (_tenant.GetSelf() is not Extension extension)
        {
            return Unauthorized();
        }

        // The entity is built from the delta. DN is then overwritten with the caller's number, and
        // Id is reset to null so values the client sent for either are ignored.
        var scheduledReport = delta.GetInstance();
        scheduledReport.DN = extension.Number;
        scheduledReport.Id = null;

        // The || short-circuits, so custom rules run only when the annotations pass. Errors
        // collected in ModelState are returned with the 400.
        if (!TryValidateModel(scheduledReport)
            || !TryCustomValidateModel(new ModelStack(ModelState), scheduledReport))
        {
            return BadRequest(ModelState);
        }

        _dbContext.ScheduledReports.Add(scheduledReport);
        _dbContext.SaveChanges();

        // Auditing follows SaveChanges, so only stored creations are logged, labelled with the
        // report's Name.
        _audit.AuditCreate(AuditGenericType.ScheduledReport, scheduledReport.Name, scheduledReport);

        return Created(scheduledReport);
    }

    [HttpPatch]
    public ActionResult Patch([Required][FromRoute] int key, [Required][FromBody] Delta<XScheduledReport> delta)
    {
        XScheduledReport? scheduledReport;

        var _me = _tenant.GetSelf();

        if (_me is not Extension myExtension)
        {
            return NotFound();
        }

        scheduledReport = _dbContext.ScheduledReports.FirstOrDefault(r => r.Id == key && r.DN == myExtension.Number);

        if (scheduledReport == null)
        {
            return NotFound();
        }

        // The clone is taken before patching so the audit can record the old and new values.
        var before = scheduledReport.Clone();

        // Only the properties present in the delta are copied onto the tracked entity. If
        // validation then fails, SaveChanges is never called in this request.
        delta.Patch(scheduledReport);
        scheduledReport.DN = myExtension.Number;
        scheduledReport.Id = before.Id;

        if (!TryValidateModel(scheduledReport)
            || !TryCustomValidateModel(new ModelStack(ModelState), scheduledReport))
        {
            return BadRequest(ModelState);
        }

        _dbContext.SaveChanges();

        _audit.AuditUpdate(AuditGenericType.ScheduledReport, scheduledReport.Name, before, scheduledReport);

        return NoContent();
    }

    [HttpDelete]
    public ActionResult Delete([Required][FromRoute] int key)
    {
        XScheduledReport? scheduledReport;

        var _me = _tenant.GetSelf();

        if (_me is not Extension myExtension)
        {
            return NotFound();
        }

        scheduledReport = _dbContext.ScheduledReports.FirstOrDefault(sr => sr.Id == key && sr.DN == myExtension.Number);

        if (scheduledReport == null)
        {
            return NotFound();
        }

        _dbContext.ScheduledReports.Remove(scheduledReport);
        _dbContext.SaveChanges();

        // Name is read from the removed entity object, which is still in memory.
        _audit.AuditDelete(AuditGenericType.ScheduledReport, scheduledReport.Name);

        return NoContent();
    }

    private bool TryCustomValidateModel(
        ModelStack stack,
        XScheduledReport model)
    {
        if (!_phoneSystem.GetProperty<bool>(ParameterDefinitions.EnableChatLogs))
        {
            if (model.ReportType.HasValue && ReportsExtensions.ChatLogReports.Contains(model.ReportType.Value))
            {
                stack.AddModelError("WARNINGS.XAPI.CHAT_LOG_IS_DISABLED");
                return false;
            }
        }

        if (model.EmailAddresses != null && model.EmailAddresses.Split(',', StringSplitOptions.RemoveEmptyEntries).Any(email => !GenericValidators.IsValidEmail(email, 254)))
        {
            stack.AddModelError(nameof(XScheduledReport.EmailAddresses), "WARNINGS.XAPI.INVALID");
            return false;
        }

        return true;
    }
}
