/*
 * Reads and updates which IP addresses may reach the management console. Get returns the saved
 * restriction flag and whitelist, plus the caller's own IP as seen in the request. Patch merges
 * the submitted values over the saved ones and passes them to UpdateConsoleRestrictions. It audits
 * the change only when that call returns no error text.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Controllers;

using ExtensionUtils;

using SOLLAVEX.Configuration;

using XAPI.Extensions;
using XAPI.Models;
using _BRIVOLIA.AuditLog;
using System.ComponentModel.DataAnnotations;
using _BRIVOLIA.Authorization.Extensions;
using ConfigurationManagementModel;
using GenericUtilsNet;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [Authorize(Policy = "X.Admin")]
    [ElectronCorsPolicy]
    public sealed class ConsoleRestrictionsController : ODataController
{
		private IPhoneSystem phoneSystem;

		public ConsoleRestrictionsController(IPhoneSystem _phoneSystem)
		{
			this.phoneSystem = _phoneSystem;
		}

		public ActionResult<XConsoleRestrictions> Get()
		{
			return this.GetSavedSettings();
		}

		public ActionResult Patch([FromBody][Required] Delta<XConsoleRestrictions> delta, [FromServices] IRequestAudit auditor)
		{
			XConsoleRestrictions instance = delta.GetInstance();
			if (!base.TryValidateModel(instance))
			{
				return BadRequest(base.ModelState);
			}
			XConsoleRestrictions savedSettings = this.GetSavedSettings();
			// Fields that were not sent keep their saved values; for example, sending only
			// IpWhitelist keeps the current AccessRestricted. Nothing here reads MyIpAddress from
			// the request.
			bool value = instance.AccessRestricted ?? savedSettings.AccessRestricted!.Value;
			string[] whitelist = instance.IpWhitelist ?? savedSettings.IpWhitelist;
			string text = this.phoneSystem.UpdateConsoleRestrictions(value, whitelist, false);
			// A non-null string is an error message, returned as a problem response, and nothing
			// is audited.
			if (text != null)
			{
				return base.Problem(text, null, null, null, null);
			}
			auditor.AuditUpdate<CfgItemType, XConsoleRestrictions>(CfgItemType.ConsoleRestrictions, null, savedSettings, instance, null);
			return NoContent();
		}
		private XConsoleRestrictions GetSavedSettings()
		{
			return new XConsoleRestrictions
			{
				AccessRestricted = new bool?(this.phoneSystem.GetParameter(ParameterDefinitions.IpWhiteListRestricted)),
				IpWhitelist = this.phoneSystem.GetIpWhitelist(),
				MyIpAddress = base.HttpContext.GetRemoteIp()
			};
		}
}
}
