/*
 * Serves auto-attendant menus over OData through the generic base controller, giving it the IVR
 * number type and the tenant's IVR factory. It adds a read of a menu's forwarding rules and
 * reservation of the next free menu number.
 */
using System;
using _BRIVOLIA.AuditLog;
using ConfigurationManagementModel.Extensions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Results;
using Microsoft.AspNetCore.Routing;
using Microsoft.OData;
using Microsoft.OData.UriParser;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using System.ComponentModel.DataAnnotations;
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
	[Authorize(Policy = "X.Ivrs")]
	public class ReceptionistsController : BaseDNController<IVR, XReceptionist>
	{
		/// <summary>
		/// CreateIVR is passed uncalled as a method group, so the base controller decides when to
		/// invoke it.
		/// </summary>
		public ReceptionistsController(ITenant tenant) : base(DNType.IVR, tenant.CreateIVR)
		{
		}

		protected override Enum AuditType { get { return CfgItemType.IVR; } }

		[EnableQuery]
		public IActionResult GetForwards([Required] int key)
		{
			// A menu with no forwards yields an empty collection rather than null, so the query
			// options still apply.
			return Select(key, item => item.Forwards ?? Array.Empty<XReceptionistForward>());
		}

		[HttpGet]
		public IActionResult GetFirstAvailableReceptionistNumber([FromServices] IDNCreateService dnCreateService)
		{
			// If allocation fails, the errors gathered in ModelState are returned as a 400.
			if (!dnCreateService.TryAllocate(new ModelStack(ModelState), DNType.IVR, out var number))
				return BadRequest(ModelState);

			return Ok(new XFirstAvailableNumber() { Number = number });
		}

		protected override string ObjectName(IVR om)
		{
			return om.ToName();
		}
	}
}
