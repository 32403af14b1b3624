/*
 * Administrators read and change incoming routing rules through OData endpoints, with the reader
 * and writer services converting between stored ExternalLineRule objects and the XInboundRule API
 * model. Writes follow one path: validate the request, build or load the stored rule, apply the
 * API values through the writer service, save, then audit. Creation also places the rule into its
 * trunk's ordered rule list by condition type. Caller-ID export streams CSV from a callback after
 * the response starts. Imports run one at a time under a static semaphore.
 */
using _BRIVOLIA.AuditLog;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Attributes;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using System.ComponentModel.DataAnnotations;
using SOLLAVEX.Configuration;
using XAPI.Extensions;
using XAPI.Filters;
using XAPI.Models;
using XAPI.Services.ImportExport;
using XAPI.Validators;
using XAPI.Wizards;
using MediaTypeHeaderValue = Microsoft.Net.Http.Headers.MediaTypeHeaderValue;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
	[ElectronCorsPolicy]
	[Authorize(Policy = "X.Admin")]
	public class InboundRulesController : ODataController
	{
		public InboundRulesController(IPhoneSystem _phoneSystem,
									  ITenant _tenant,
									  IReaderService<ExternalLineRule, XInboundRule> _inboundRuleReaderService,
									  IWriterService<ExternalLineRule, XInboundRule> _inboundRuleWriterService,
									  ILogger<InboundRulesController> _logger,
									  IRequestAudit _auditor)
		{
			phoneSystem = _phoneSystem;
			tenant = _tenant;
			inboundRuleReaderService = _inboundRuleReaderService;
			inboundRuleWriterService = _inboundRuleWriterService;
			logger = _logger;
			auditor = _auditor;
		}

		private readonly IPhoneSystem phoneSystem;
		private readonly ITenant tenant;
		private readonly IReaderService<ExternalLineRule, XInboundRule> inboundRuleReaderService;
		private readonly IWriterService<ExternalLineRule, XInboundRule> inboundRuleWriterService;
		private readonly ILogger<InboundRulesController> logger;
		private readonly IRequestAudit auditor;

		/// <summary>
		/// Every audit call uses this one item type, so all entries here are filed under external
		/// line rules.
		/// </summary>
		private static Enum AuditType => CfgItemType.ExternalLineRule;

		/// <summary>
		/// With stable ordering off, OData does not add its own ordering by key, so results keep
		/// the order the reader service returns.
		/// </summary>
		[EnableQuery(EnsureStableOrdering = false)]
		public IActionResult Get(ODataQueryOptions<XInboundRule> options)
		{
			return Ok(inboundRuleReaderService.Get(options));
		}

		[EnableQuery]
		public IActionResult Get([Required] int key)
		{
			ExternalLineRule rule = tenant.GetByID<ExternalLineRule>(key);
			if (rule is null)
			{
				return NotFound();
			}
			return Ok(inboundRuleReaderService.ToXAPI(rule));
		}

		public IActionResult Post([FromBody, Required] Delta<XInboundRule> delta)
		{
			// GetInstance returns the patched entity, so properties absent from the request keep
			// their default values.
			var xrule = delta.GetInstance();
			if (!TryValidateModel(xrule))
			{
				return BadRequest(ModelState);
			}

			// ModelStack writes into ModelState, and the writer service reports its errors through
			// it, so all failures end up in one BadRequest body.
			ModelStack ctx = new(ModelState);

			// The empty branch is deliberate: the pattern only extracts trunkId, and the else
			// branch handles a missing TrunkDN or a missing Id.
			if (xrule.TrunkDN?.Id is int trunkId) { }
			else
			{
				ctx.AddModelError(nameof(XInboundRule.TrunkDN), "WARNINGS.XAPI.REQUIRED");
				return BadRequest(ModelState);
			}
			using var trunk = tenant.GetByID<ExternalLine>(trunkId);
			if (trunk is null)
			{
				// Stepping into TrunkDN before adding the error files the not-found error under
				// the trunk's Id rather than the rule's Id.
				ctx = ctx.Next(nameof(XInboundRule.TrunkDN));
				ctx.AddModelError(nameof(XInboundRule.Id), "WARNINGS.XAPI.NOT_FOUND");
				return BadRequest(ModelState);
			}

			if (xrule.Condition is null)
			{
				ctx.AddModelError(nameof(XInboundRule.Condition), "WARNINGS.XAPI.REQUIRED");
				return BadRequest(ModelState);
			}

			// The writer fills the new rule from xrule, and errors are collected rather than
			// thrown, so ModelState is checked right afterwards.
			using var rule = trunk.CreateRoutingRule();
			inboundRuleWriterService.ToPhoneSystem(ctx, rule, xrule);
			if (!ModelState.IsValid)
			{
				return BadRequest(ModelState);
			}

			// The new rule's ID is only known after saving, so IDs are captured here and compared
			// afterwards. For example, before {3,7} and after {3,7,12} gives 12.
			HashSet<int> existingIds = trunk.RoutingRules.Select(rule => rule.ID).ToHashSet();

			InsertNewInboundRule(trunk, rule);
			try
			{
				trunk.Save();
			}
			catch (Exception ex)
			{
				// A failed save returns the exception message as a problem response, and nothing
				// is audited.
				return Problem(ex.Message);
			}

			HashSet<int> currentIds = trunk.RoutingRules.Select(rule => rule.ID).ToHashSet();
			currentIds.ExceptWith(existingIds);
			// If no new ID appears, this is 0; if the lookup finds nothing, the response falls
			// back to the submitted xrule.
			int newRuleId = currentIds.FirstOrDefault();

			auditor.AuditCreate(AuditType, rule.RuleName, xrule);

			var createdRule = tenant.GetByID<ExternalLineRule>(newRuleId);
			return Created(createdRule is null ? xrule : inboundRuleReaderService.ToXAPI(createdRule));
		}

		/// <summary>
		/// Array position is the rule priority. Example: [Any A, Number B, Others C with call type
		/// All] plus new Number D gives [A, B, D, C]. An Others rule with any other call type is
		/// not matched, so D would be appended after it.
		/// </summary>
		private static void InsertNewInboundRule(ExternalLine trunk, ExternalLineRule rule)
		{
			List<ExternalLineRule> rules = trunk.RoutingRules.ToList();

			// Insert the rule if not found in the collection. the insertion is based on the rule's condition:
			// -> When the rule to be inserted is of type 'Any', move it to top of the routing rules collection.
			// -> When the rule to be inserted is of type 'Others', move it to the bottom of the routing rules collection.
			// -> When the rule to be inserted is of type ('Number' or child condition) and 'Others' rule is already in place then insert above the 'Others' rule.
			// -> Else append the routing rules collection.
			if (rule.Conditions.Condition.Type == RuleConditionType.Any)
			{
				rules.Insert(0, rule);
			}
			else if (rule.Conditions.Condition.Type == RuleConditionType.Others)
			{
				rules.Add(rule);
			}
			else
			{
				int insertIndxBeforeOthers = rules.FindIndex(route => route.Conditions.Condition.Type == RuleConditionType.Others && route.Conditions.CallType.Type == RuleCallTypeType.All);

				if (insertIndxBeforeOthers >= 0)
				{
					rules.Insert(insertIndxBeforeOthers, rule);
				}
				else
				{
					rules.Add(rule);
				}
			}

			// Only this assignment changes the trunk's order, and the caller must save the trunk
			// for it to persist.
			trunk.RoutingRules = rules.ToArray();
		}

		public IActionResult Patch([Required] int key, [FromBody, Required] Delta<XInboundRule> delta)
		{
			var xrule = delta.GetInstance();
			if (!TryValidateModel(xrule))
			{
				return BadRequest(ModelState);
			}

			ModelStack ctx = new(ModelState);

			using var rule = tenant.GetByID<ExternalLineRule>(key);
			if (rule is null)
			{
				return NotFound();
			}

			// The old API view is taken before the writer mutates the rule, so the audit records
			// both old and new values.
			var oldIxrule = inboundRuleReaderService.ToXAPI(rule);
			inboundRuleWriterService.ToPhoneSystem(ctx, rule, xrule);
			if (!ModelState.IsValid)
			{
				return BadRequest(ModelState);
			}
			rule.OMSave();

			auditor.AuditUpdate(AuditType, oldIxrule.RuleName, oldIxrule, xrule);

			return NoContent();
		}

		public IActionResult Delete([Required] int key)
		{
			using var rule = tenant.GetByID<ExternalLineRule>(key);
			if (rule is null)
			{
				return NotFound();
			}
			try
			{
				// The result of OMDelete is disposed at once. RuleName is still read afterwards
				// from the in-memory object for the audit.
				rule.OMDelete("DeleteInboundRule").Dispose();
			}
			catch (Exception ex)
			{
				return Problem(ex.Message);
			}

			auditor.AuditDelete(AuditType, rule.RuleName);

			return NoContent();
		}

		[HttpPost]
		public IActionResult BulkInboundRulesDelete([Required][FromODataBody] IEnumerable<int> ids)
		{
			// Materialised once so the empty check, the lookup and the count comparison all use
			// the same IDs.
			var arrIds = ids.ToArray();
			if (arrIds.Length == 0) { return NoContent(); }

			// GetDisposer ties every fetched rule to this using, so all of them are disposed at
			// the end of the method.
			using var rules = tenant.GetOnly<ExternalLineRule>(arrIds).GetDisposer();

			// check if all rules are found
			if (rules.Length != arrIds.Length)
			{
				return NotFound();
			}

			// Names are collected before deletion so the audit entry can list them.
			var rulesNames = string.Join(',', rules.Select(rule => rule.RuleName));
			rules.OMDelete("DeleteInboundRules").Dispose();

			auditor.AuditDelete(AuditType, rulesNames);

			return NoContent();
		}

        private IEnumerable<ExternalLineRule> GetCallerIdInboundRules(IEnumerable<int> ids)
        {
            // Uses a HashSet so each ID check is a constant-time lookup while scanning every rule
            // of the tenant.
            var idsSet = ids.ToHashSet();
            return tenant.GetAll<ExternalLineRule>().GetDisposer().Extract(rule => rule.IsCallerIdRule() && idsSet.Contains(rule.ID));
        }

        [HttpGet("ExportCallerIdRules")]
        [AllowTokenInQuery("access_token", false)]
        public IActionResult ExportCallerIdRules(ODataQueryOptions<XInboundRule> queryOptions, CancellationToken cancellationToken)
        {
            // The query options are applied to the reader output, and only caller-ID rules are
            // kept. The query is deferred, so it runs only when the callback enumerates it.
            var ruleIds = queryOptions.ApplyTo(inboundRuleReaderService.Get(queryOptions).AsQueryable())
                .OfType<XInboundRule>()
                .Where(rule => rule.Condition == RuleConditionType.CallerID)
                .Select(rule => rule.Id.Value);

            // The callback writes the CSV into the response stream. The audit runs only after the
            // export finishes without throwing.
            return new FileCallbackResult(async (outputStream, _) =>
                {
                    await InboundRuleImportExport.ExportCallerIdRules(GetCallerIdInboundRules(ruleIds), outputStream, cancellationToken);

                    // The audit label is fixed, whatever filter the query applied.
                    auditor.AuditAction(AuditActionType.Execute, AuditType, "All Caller Id Rules");
                },
                       new MediaTypeHeaderValue("text/csv"),
                       $"cid_rules.csv");
        }

        [HttpPost("xapi/v1/InboundRules/ExportSelectedCallerIdRules")]
        [AllowTokenInQuery("access_token", true)]
        [ODataIgnored]
        public IActionResult ExportSelectedCallerIdRules([FromForm, Required] int[] ids, CancellationToken cancellationToken)
		{
			// Unlike bulk delete, where an empty list means success, an empty selection is
			// rejected here.
			if (ids.Length == 0)
			{
				ModelState.AddModelError(nameof(ids), "WARNINGS.XAPI.REQUIRED");
				return BadRequest(ModelState);
			}

			return new FileCallbackResult(async (outputStream, _) =>
				{
                    var selectedCallerIdRules = GetCallerIdInboundRules(ids);
                    await InboundRuleImportExport.ExportCallerIdRules(selectedCallerIdRules, outputStream, cancellationToken);

                    // The audit lists the exported rule names separated by commas.
                    auditor.AuditAction(AuditActionType.Execute, AuditType, string.Join(',', [string.Join(',', selectedCallerIdRules.Select(rule => rule.RuleName))]));
				},
					   new MediaTypeHeaderValue("text/csv"),
					   $"cid_rules.csv");
		}

		[HttpPost("xapi/v1/InboundRules/ImportCallerIdRules")]
		[ODataIgnored]
		public async Task<ImportResult> ImportCallerIdRules([Required] IFormFile file)
		{
			try
			{
				// Imports from all requests are serialized, so two uploads never change rules at
				// the same time.
				await ImportSync.WaitAsync();
				var result = await InboundRuleImportExport.ImportCallerIdRulesAsync(phoneSystem, tenant, file.OpenReadStream());
				// A failed import is not thrown. The result carries the exception back to the
				// client, and only a run that imports at least one rule is audited.
				if (result.Exception != null)
				{
					logger.LogDebug("Import caller id rules failed with with Exception {Exception}", result.Exception);
				}
				else if (result.importCount > 0)
				{
					logger.LogDebug("Imported {Count} caller id rules", result.importCount);
					auditor.AuditAction(AuditActionType.Import, AuditType, file.FileName, before: null, after: result.importCount, affectedPropertyName: "count");
				}
				return result;
			}
			finally
			{
				ImportSync.Release();
			}
		}

		/// <summary>
		/// Static because a controller instance is created per request; the count of 1 allows one
		/// import at a time.
		/// </summary>
		private static readonly SemaphoreSlim ImportSync = new(1);
	}
}
