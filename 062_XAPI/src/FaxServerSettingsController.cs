/*
 * Reads and writes the fax server settings. The fax server is the fax extension whose number is
 * stored in the FaxOverEmailGateway parameter, together with the fallback, auto-cleanup and
 * max-age parameters stored next to it. Patch finds or creates that extension, applies only the
 * fields the client sent, saves it, and then points the gateway parameter at it. The controller
 * also reports the size of the stored fax files under the instance's Faxes folder and deletes
 * them, skipping the ToSend folder.
 */
using _BRIVOLIA.AuditLog;
using _BRIVOLIA.Filesystem;
using ConfigurationManagementModel;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using GenericUtilsNet;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using System.ComponentModel.DataAnnotations;
using SOLLAVEX.Configuration;
using XAPI.Models;

namespace XAPI;

[ApiExplorerSettings(IgnoreApi = true)]
[ElectronCorsPolicy]
[Authorize(Policy = "X.Admin")]
public class FaxServerSettingsController : ODataController
{
	private IPhoneSystem _phoneSystem;
	private Func<RemoteStorageSubsystem, IRemoteStorageService> _remoteStorageFactory;

	public FaxServerSettingsController(IPhoneSystem _phoneSystem, Func<RemoteStorageSubsystem, IRemoteStorageService> remoteStorageFactory)
	{
		this._phoneSystem = _phoneSystem;
		_remoteStorageFactory = remoteStorageFactory;
	}

	/// <summary>
	/// Both paths are rebuilt from the instance data path on each access.
	/// </summary>
	private static string FaxFolder => Path.Combine(PathUtils.GetAppDataInstancePath(), "Data", "Fax", "Faxes");
	private static string ToSendFolder => Path.Combine(FaxFolder, "ToSend");

	[HttpGet]
	public ActionResult<XFaxServerSettings> Get()
	{
		string faxNumber = _phoneSystem.GetParameter(ParameterDefinitions.FaxOverEmailGateway);

		// When no gateway is configured yet, the client gets a proposed setup: a fresh fax number
		// and default credentials, not yet saved.
		if (string.IsNullOrEmpty(faxNumber))
			return CreateNewFaxSettings();

		using DN? dn = _phoneSystem.GetDNByNumber(faxNumber);

		// The parameter may name a number that is missing or that belongs to another kind of DN.
		// In both cases a problem is reported instead of settings.
		if (dn is not FaxExtension faxExtension)
			return Problem("Custom Parameter FAXOVEREMAILGATEWAY is set to " + faxNumber + ", which is not a fax extension number.");

		return ToXAPI(faxExtension, true);
	}

	[Authorize(Policy = "Paid")]
	[HttpPost]
	public IActionResult Patch([FromBody][Required] Delta<XFaxServerSettings> delta, [FromServices] IRequestAudit auditLog, [FromServices] ITenant tenant)
	{
		XFaxServerSettings settings = delta.GetInstance();

		if (!TryValidateModel(settings))
			return BadRequest(ModelState);

		Validators.ModelStack err = new(ModelState, "");
		string? number = settings.Number;

		// A missing number means the current gateway is kept. A supplied number must pass the
		// UniqueDNNumberAttribute check for the fax type.
		if (number is null)
			number = _phoneSystem.GetParameter(ParameterDefinitions.FaxOverEmailGateway);
		else if (!Validators.UniqueDNNumberAttribute.IsValid(number, DNType.Fax, _phoneSystem))
		{
			err.AddModelError(nameof(XFaxServerSettings.Number), "WARNINGS.XAPI.INVALID");
			return BadRequest(ModelState);
		}

		// This point is reached with an empty value only when no number was sent and no gateway is
		// configured.
		if (string.IsNullOrEmpty(number))
		{
			err.AddModelError(nameof(XFaxServerSettings.Number), "WARNINGS.XAPI.REQUIRED");
			return BadRequest(ModelState);
		}

		using DN? eDn = _phoneSystem.GetDNByNumber(number);
		FaxExtension? fax = eDn as FaxExtension;

		// An existing fax extension with this number is reused. A number held by any other DN is
		// refused. A free number gets a new fax extension for the tenant.
		if (fax is null)
		{
			if (eDn is not null)
			{
				err.AddModelError(nameof(XFaxServerSettings.Number), "WARNINGS.XAPI.ALREADY_IN_USE");
				return BadRequest(ModelState);
			}

			fax = tenant.CreateFaxExtension(number);
		}

		// The snapshot is taken before any change, with the password not concealed, so the audit
		// entry compares the old values with the new settings.
		XFaxServerSettings old = ToXAPI(fax, false);

		// A null field keeps the stored value, so a partial update changes only the fields that
		// were sent.
		if (settings.AuthId is not null)
			fax.AuthID = settings.AuthId;

		if (settings.AuthPassword?.Value is string authPassword)
			fax.AuthPassword = authPassword;

		if (settings.Email is not null)
			fax.FaxEmailAddress = settings.Email;

		// The extension is saved before the gateway parameter is switched to its number.
		fax.Save();

		auditLog.AuditUpdate(CfgItemType.FaxServerSettings, null, old, settings);
		_phoneSystem.SetParameter(ParameterDefinitions.FaxOverEmailGateway, number, auditLog, false);

		// The fallback flag is stored as 10 when on and 0 when off. Reads treat any value above 0
		// as on.
		if (settings.G711ToT38Fallback != null)
			_phoneSystem.SetParameter(ParameterDefinitions.G711ToT38Failback,
				settings.G711ToT38Fallback.Value ? 10 : 0);

		if (settings.AutoCleanup != null)
			_phoneSystem.SetParameter(ParameterDefinitions.FaxAutoCleanup, settings.AutoCleanup.Value);
		if (settings.MaxAge != null)
			_phoneSystem.SetParameter(ParameterDefinitions.FaxMaxAge, settings.MaxAge.Value);

		return NoContent();
	}

	/// <summary>
	/// Used only when no gateway number is set. The remote storage flag reports whether the
	/// fax-email cleanup subsystem is configured.
	/// </summary>
	private XFaxServerSettings CreateNewFaxSettings() => new ()
	{
		Number = new DnGenerator(_phoneSystem, DNType.Fax).NewDn(),
		AuthId = PasswordGenerator.DefaultAuthId(),
		AuthPassword = ConcealedPassword.Create(PasswordGenerator.DefaultPassword(), false),
		RemoteStorageEnabled = _remoteStorageFactory(RemoteStorageSubsystem.FAX).IsConfigured(),
		G711ToT38Fallback = _phoneSystem.GetParameter(ParameterDefinitions.G711ToT38Failback) > 0,
		AutoCleanup = _phoneSystem.GetParameter(ParameterDefinitions.FaxAutoCleanup),
		MaxAge = _phoneSystem.GetParameter(ParameterDefinitions.FaxMaxAge),
	};

	private XFaxServerSettings ToXAPI(FaxExtension faxExtension, bool concealPasswords) => new()
	{
		FaxServerId = faxExtension.ID,
		Number = faxExtension.Number,
		AuthId = faxExtension.AuthID,
		AuthPassword = ConcealedPassword.Create(faxExtension.AuthPassword, concealPasswords),
		Email = faxExtension.FaxEmailAddress,
		G711ToT38Fallback = _phoneSystem.GetParameter(ParameterDefinitions.G711ToT38Failback) > 0,
		AutoCleanup = _phoneSystem.GetParameter(ParameterDefinitions.FaxAutoCleanup),
		MaxAge = _phoneSystem.GetParameter(ParameterDefinitions.FaxMaxAge),
		RemoteStorageEnabled = _remoteStorageFactory(RemoteStorageSubsystem.FAX).IsConfigured(),
	};

	/// <summary>
	/// Walks every subfolder of FaxFolder. Only files whose own folder is exactly ToSend are
	/// skipped; files in folders below ToSend are still included.
	/// </summary>
	private static IEnumerable<string> EnumerateFiles() =>
		Directory.EnumerateFiles(FaxFolder, "*.*", SearchOption.AllDirectories)
				 .Where(fileName => Path.GetDirectoryName(fileName) != ToSendFolder);


	[HttpGet("GetFaxFilesSize")]
	public IActionResult GetFaxFilesSize()
	{
		try
		{
			// Returns the total size in bytes. If enumeration or a file lookup throws, for example
			// because the Faxes folder is missing, the result is a problem response.
			return Ok(EnumerateFiles().Select(file => new FileInfo(file).Length).Sum());
		}
		catch (Exception ex)
		{
			return Problem(ex.Message);
		}
	}

	[HttpPost("CleanUpFax")]
	public IActionResult CleanUpFax([FromServices] IRequestAudit auditLog)
	{
		try
		{
			// A file that cannot be deleted is skipped so that one failure does not stop the rest.
			// The clean-up is audited even when some files remain.
			EnumerableExtensions.ForEach(EnumerateFiles(), file =>
			{
				try { File.Delete(file); }
				catch { /* swallow exception if files don't exist anymore */ }
			});

			auditLog.AuditAction(AuditActionType.Clean, CfgItemType.FaxExtension);
			return NoContent();
		}
		catch (Exception ex)
		{
			return Problem(ex.Message);
		}
	}
}
