/*
 * Manages fax extensions on top of the shared DN controller base. It hands out a prefilled
 * template for a new fax and puts create, update and delete behind the Paid policy. Both the
 * single delete and the bulk delete refuse to remove the extension whose number is the phone
 * system's fax-over-email gateway, so the fax server cannot be deleted through this controller.
 */
using _BRIVOLIA.AuditLog;
using _BRIVOLIA.ExtensionUtils;
using _BRIVOLIA.Reports.Enums;
using ConfigurationManagementModel;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using GenericUtilsNet;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Routing.Attributes;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using System.ComponentModel.DataAnnotations;
using SOLLAVEX.Configuration;
using XAPI.Filters;
using XAPI.Models;
using XAPI.Services;
using XAPI.Validators;
using X = XAPI.Models.XFax;

namespace XAPI;

[ApiExplorerSettings(IgnoreApi = true)]
[ElectronCorsPolicy]
[Authorize(Policy = "X.Admin")]
public class FaxController : BaseDNController<FaxExtension, X>
{
	private IPhoneSystem _phoneSystem;
	private IDNCreateService _numberService;
	private IRequestAudit _auditLog;

	public FaxController(IPhoneSystem phoneSystem, IDNCreateService numberService, IRequestAudit auditLog, ITenant tenant)
		: base(DNType.Fax, tenant.CreateFaxExtension)
	{
		_phoneSystem = phoneSystem;
		_numberService = numberService;
		_auditLog = auditLog;
	}

	protected override Enum AuditType => CfgItemType.FaxExtension;
	protected override string ObjectName(FaxExtension om) => om.Number;

	[HttpGet]
	public ActionResult<X> InitFax()
	{
		// Allocates a free fax number and returns a template with a default auth ID and password.
		// Nothing is created or saved here; the client sends the model back through Post.
		if (!_numberService.TryAllocate(new ModelStack(ModelState, ""), DNType.Fax, out string? number))
			return BadRequest(ModelState);

		return Ok(new X()
		{
			Number = number,
			AuthID = PasswordGenerator.DefaultAuthId(),
			AuthPassword = PasswordGenerator.DefaultPassword(),
		});
	}

	[Authorize(Policy = "Paid")]
	public override IActionResult Post([FromBody][Required] Delta<X> delta, [FromServices] IDNCreateService numberService)
	{
		return base.Post(delta, numberService);
	}

	[Authorize(Policy = "Paid")]
	public override IActionResult Patch([Required] int key, [FromBody][Required] Delta<X> delta, [FromServices] ITenant tenant)
	{
		return base.Patch(key, delta, tenant);
	}

	[HttpPost]
	[Authorize(Policy = "Paid")]
	public IActionResult BulkFaxDelete([Required, FromODataBody] IEnumerable<int> ids)
	{
		try
		{
			int[] keys = ids.ToArray();
			var objects = _phoneSystem.GetOnly<FaxExtension>(keys);

			// Every requested id must resolve. If even one is missing, the whole batch is rejected
			// and nothing is deleted.
			if (objects.Length != keys.Length)
			{
				ModelState.AddModelError("ids", "WARNINGS.XAPI.NOT_FOUND");
				return BadRequest(ModelState);
			}

			// A single gateway extension in the batch blocks the entire delete.
			if (objects.Any(fax => fax.Number == _phoneSystem.GetFaxOverEmailGateway()))
			{
				ModelState.AddModelError("ids", "WARNINGS.FAX_SERVER_CANNOT_BE_DELETED");
				return BadRequest(ModelState);
			}

			if (objects.Length > 0)
			{
				// The numbers are joined before the delete so the audit entry can still name them
				// afterwards. An empty id list deletes nothing and writes no audit entry.
				var numbers = string.Join(',', objects.Select(x => x.Number));
				objects.OMDelete("DeleteFaxExtensionsRules").Dispose();
				_auditLog.AuditDelete(CfgItemType.FaxExtension, numbers);
			}
		}
		catch (Exception ex)
		{
			return Problem(ex.Message);
		}

		return NoContent();
	}

	[Authorize(Policy = "Paid")]
	public override IActionResult Delete([FromServices] ITenant tenant, [Required] int key)
	{
		using FaxExtension? extension = _phoneSystem.GetByID<FaxExtension>(key);

		// An unknown key is not rejected here; it is passed on to the base delete.
		if (extension is not null && extension.Number == _phoneSystem.GetFaxOverEmailGateway())
		{
			ModelState.AddModelError(nameof(X.Number), "WARNINGS.FAX_SERVER_CANNOT_BE_DELETED");
			return BadRequest(ModelState);
		}

		return base.Delete(tenant, key);
	}
}
