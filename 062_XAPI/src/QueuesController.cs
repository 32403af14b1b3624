/*
 * Serves call queues over OData by handing create, update, delete and shared reads to the generic
 * base controller. Write actions add a read-write policy on top of the class-wide read policy. The
 * controller adds reads of a queue's agents and managers, an audited statistics reset, and
 * reservation of the next free queue number.
 */
using System;
using System.ComponentModel.DataAnnotations;
using _BRIVOLIA.AuditLog;
using ConfigurationManagementModel;
using ConfigurationManagementModel.Extensions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.OData;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using SOLLAVEX.Configuration;
using XAPI.Extensions;
using XAPI.Filters;
using XAPI.Models;
using XAPI.Validators;

namespace XAPI
{
	/// <exclude />
	[ApiExplorerSettings(IgnoreApi = true)]
	[ElectronCorsPolicy]
	[Authorize(Policy = "X.Queues")]
	public class QueuesController : BaseDNController<Queue, XQueue>
	{
		private readonly ITenant tenant;
		private readonly IRequestAudit audit;

		public QueuesController(ITenant tenant, IRequestAudit audit) : base(DNType.Queue, tenant.CreateQueue)
		{
			this.tenant = tenant;
			this.audit = audit;
		}

		/// <summary>
		/// Supplies the item type that audit entries for queue changes carry.
		/// </summary>
		protected override Enum AuditType { get { return CfgItemType.Queue; } }

		/// <summary>
		/// These overrides only attach the stricter read-write policy; the base controller does the
		/// work.
		/// </summary>
		[Authorize(Policy = "X.Queues.ReadWrite")]
		public override IActionResult Delete([FromServices] ITenant tenant, [Required] int key)
		{
			return base.Delete(tenant, key);
		}

		[Authorize(Policy = "X.Queues.ReadWrite")]
		public override IActionResult Post([FromBody, Required] Delta<XQueue> delta, [FromServices]IDNCreateService numberService)
		{
			return base.Post(delta, numberService);
		}

		[Authorize(Policy = "X.Queues.ReadWrite")]
		public override IActionResult Patch([Required] int key, [FromBody, Required] Delta<XQueue> delta, [FromServices] ITenant tenant)
		{
			return base.Patch(key, delta, tenant);
		}

		[EnableQuery]
		public IActionResult GetAgents([Required] int key)
		{
			// A queue with no agents yields an empty collection rather than null, so EnableQuery
			// can still apply query options to it.
			return Select(key, item => item.Agents ?? Array.Empty<XQueueAgent>());
		}

		[EnableQuery]
		public IActionResult GetManagers([Required] int key)
		{
			return Select(key, item => item.Managers ?? Array.Empty<XQueueManager>());
		}

		[HttpPost]
		[Authorize(Policy = "X.Queues.ReadWrite")]
		public IActionResult ResetQueueStatistics([Required] int key)
		{
			// The loaded queue is disposed when the block exits, including on the early NotFound
			// return.
			using (var entity = tenant.GetByID<Queue>(key))
			{
				if (entity == null)
					return NotFound();
				try
				{
					entity.ResetStatistics();
					// The audit entry is written only after the reset succeeds and is keyed by the
					// queue number; if either step throws, the exception message is returned as a
					// problem response instead of NoContent.
					audit.AuditAction(AuditActionType.Modify, CfgItemType.Queue, entity.Number);
				}
				catch (Exception ex)
				{
					return this.Problem(ex.Message);
				}
				return NoContent();
			}
		}

		[HttpGet]
		[Authorize(Policy = "X.Queues.ReadWrite")]
		public IActionResult GetFirstAvailableQueueNumber([FromServices] IDNCreateService dnCreateService)
		{
			// If allocation fails, any errors recorded in ModelState are returned as a 400;
			// otherwise the reserved number is wrapped in XFirstAvailableNumber.
			if (!dnCreateService.TryAllocate(new ModelStack(ModelState), DNType.Queue, out var number))
				return BadRequest(ModelState);

			return Ok(new XFirstAvailableNumber() { Number = number });
		}

		protected override string ObjectName(Queue om)
		{
			return om.ToName();
		}
	}
}
