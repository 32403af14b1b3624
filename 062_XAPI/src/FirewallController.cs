/*
 * Exposes the firewall check service to admins: its current state, the last result (which may be
 * null), and commands to start or stop a check.
 */
using _BRIVOLIA.AuditLog;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using XAPI.Models;
using XAPI.Services;

namespace XAPI;

[ApiExplorerSettings(IgnoreApi = true)]
[ElectronCorsPolicy]
[Authorize(Policy = "X.Admin")]
public sealed class FirewallController : ODataController
{
	private IFirewallService _service;
	private IRequestAudit _auditLog;

	public FirewallController(IFirewallService _service, IRequestAudit _auditLog)
	{
		this._service = _service;
		this._auditLog = _auditLog;
	}

	[HttpGet]
	public ActionResult<XFirewallState> Get()
	{
		return _service.State();
	}

	[HttpGet]
	public ActionResult<bool?> GetLastResult()
	{
		return Ok(_service.GetLastResult());
	}

	[HttpPost]
	public IActionResult StartCheck()
	{
		// The action is audited before the service call, so the entry is written even if Start or
		// Stop then throws.
		_auditLog.AuditAction(AuditActionType.Start, AuditGenericType.Firewall);
		_service.Start();
		return NoContent();
	}

	[HttpPost]
	public IActionResult StopCheck()
	{
		_auditLog.AuditAction(AuditActionType.Stop, AuditGenericType.Firewall);
		_service.Stop();
		return NoContent();
	}
}
