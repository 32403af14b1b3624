/*
 * Manages website chat links stored as statistics records through a shared statistics base
 * controller. Post creates a link only when the tenant group's live chat limit allows it.
 * ValidateLink checks friendly-name uniqueness for a pair without saving anything. BulkLinksDelete
 * resolves every id before deleting any, and audits each deletion.
 */
using _BRIVOLIA.AuditLog;
using System.ComponentModel.DataAnnotations;
using ExtensionUtils.Tenants;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Deltas;
using SOLLAVEX.Configuration;
using XAPI.Models;
using XAPI.Validators;
using XAPI.Wizards;
using ConfigurationManagementModel;


namespace XAPI
{
    [Authorize(Policy = "WebsiteLinks")]
    [ElectronCorsPolicy]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class WebsiteLinksController : BaseStatisticsController<XWebsiteLink>
    {
        /// <summary>
        /// Audit category used by the base controller and by BulkLinksDelete.
        /// </summary>
        protected override Enum AuditType => AuditGenericType.WebsiteLink;

        public WebsiteLinksController():base()
        {}

        public IActionResult Post([FromBody, Required] Delta<XWebsiteLink> delta,
            [FromServices] ITenant tenant,
            [FromServices] IStatisticsEditorService<XWebsiteLink> statisticEditor,
            [FromServices] LiveChatCounter liveChatCounter)
        {
            // The Link must be present in the delta as a non-empty string; anything else falls
            // through to the required-field error.
            if (delta.TryGetPropertyValue(nameof(XWebsiteLink.Link), out var val) && val is string link && !String.IsNullOrEmpty(link))
            {
                int? maximumCount = tenant.MyGroup?.GetLiveChatMaxCount();
                // A null limit or -1 means unlimited. For example, a limit of 5 with 5 existing
                // chats is rejected.
                if (maximumCount != null && maximumCount != -1 && liveChatCounter.GetChatCount(tenant.MyGroup!.Number) >= maximumCount)
                {
                    // The error is added through a ModelStack built over ModelState, and
                    // ModelState is what gets returned.
                    var modelState = new ModelStack(ModelState);
                    modelState.AddModelError(nameof(XWebsiteLink.Link), "WARNINGS.NO_MORE_NUMBERS_AVAILABLE");
                    return BadRequest(ModelState);
                }
                // A null result is answered with ModelState, which the editor is given through a
                // ModelStack to record its reasons.
                using var statistic = statisticEditor.TryCreateNewStatistic(link, new ModelStack(ModelState));
                if (statistic == null)
                {
                    return BadRequest(ModelState);
                }
                return Saved(statistic, delta);
            }
            ModelState.AddModelError(nameof(XWebsiteLink.Link), "WARNINGS.XAPI.REQUIRED");
            return BadRequest(ModelState);
        }

        [HttpPost]
        public IActionResult ValidateLink(
            [FromODataBody, Required] XChatLinkNameValidation model,
            [FromServices]  IWebSiteLinkUniqService validationService
          )
        {
            // Without a friendly name, the pair must not already have more than one personal link.
            if (string.IsNullOrEmpty(model.FriendlyName) && model.Pair is not null 
                        && validationService.HasMoreThanOnePersonal(model.Pair)) 
                {
                    ModelState.AddModelError(nameof(model.FriendlyName), "WARNINGS.XAPI.ALREADY_IN_USE");
                    return BadRequest(ModelState);
                }
         

            // With a friendly name, the name and pair combination must not already exist.
            if (model.Pair is not null && model.FriendlyName is not null 
                        && validationService.Has(model.FriendlyName, model.Pair, 0)) 
                {
                    ModelState.AddModelError(nameof(model.FriendlyName), "WARNINGS.XAPI.ALREADY_IN_USE");
                    return BadRequest(ModelState);
                }

            return NoContent();
        }

        [HttpPost]
        public IActionResult BulkLinksDelete(
            [FromODataBody, Required] IEnumerable<string> ids,
            [FromServices] IStatisticsEditorService<XWebsiteLink> statisticEditor)
        {
            // Every id is resolved before anything is deleted. A null record or an ID of 0
            // disposes the records created so far and returns NotFound, so no link is deleted in
            // that case.
            var statistics = new List<Statistics>();
            foreach (var id in ids)
            {
                var statistic = statisticEditor.CreateStatistics(id);
                if (statistic == null || statistic.ID == 0)
                {
                    statistic?.Dispose();
                    foreach (var created in statistics)
                    {
                        created.Dispose();
                    }
                    return NotFound();
                }
                statistics.Add(statistic);
            }
            foreach (var statistic in statistics)
            {
                // Each record is disposed after its delete and audit; the audit names the object
                // through ObjectName.
                using (statistic)
                {
                    statistic.Delete();
                    GetService<IRequestAudit>().Audit(AuditActionType.Delete, AuditType, ObjectName(statistic), null);
                }
            }
            return NoContent();
        }
    }
}
