/*
 * Serves the OData endpoints for analog-line gateway devices. Each request finds a device in the
 * multi-account device repository and treats devices whose group the tenant cannot access as
 * missing. ToXAPI turns a device into XFxs, adding its template, registration, provisioning link,
 * variables and named lines. Post builds a new device from its template, while Patch loads an
 * existing one. Both then hand off to Saved, which applies the delta, validates, copies the model
 * back through ToPhoneSystem, saves, audits and may start background registration.
 */
using ConfigurationManagementModel;
using ConfigurationManagementModel.Extensions;
using ConfigurationManagementModel.Phones;
using ExtensionUtils.Tenants;
using _BRIVOLIA.AuditLog;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Results;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Microsoft.OData.UriParser;
using System.ComponentModel.DataAnnotations;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;
using XAPI.Extensions;
using XAPI.Models;
using XAPI.Serialization;
using XAPI.Validators;
using XAPI.Wizards;

namespace XAPI;

[ApiExplorerSettings(IgnoreApi = true)]
[ElectronCorsPolicy]
[Authorize(Policy = "X.Fxs")]
public class FxsController : ODataController
{
	private readonly IMultiaccountDeviceRepository _multiAccountDeviceRepository;
	private readonly ITenant _tenant;
	private readonly IPhoneSystem _phoneSystem;
	private readonly FxsTemplateReaderService _templateReaderService;
	private readonly IFxsTemplates _fxsTemplates;
	private readonly ICfgNetworkDevicesProvider _networkDeviceProvider;
	private readonly IModelConverter<MultiaccountDevice, XFxs> _conveter;
	private readonly IModelConverter<SIPDevice, XRegistrarFxs> _xRegistrarFxsConveter;
	private readonly IModelConverter<MultiaccountDeviceProvisioning, XFxsProvisioning> _provConveter;
	private readonly IMacAddressUniqueService _macAddressUniqueService;
	private readonly IRpsService _rpsService;
	private readonly _BRIVOLIA.AuditLog.IRequestAudit _auditor;

	public FxsController(IMultiaccountDeviceRepository _multiAccountDeviceRepository, ITenant _tenant, IPhoneSystem _phoneSystem,
		FxsTemplateReaderService _templateReaderService, IFxsTemplates _fxsTemplates,
		ICfgNetworkDevicesProvider _networkDeviceProvider,
		IModelConverter<MultiaccountDevice, XFxs> _conveter, IModelConverter<SIPDevice, XRegistrarFxs> _xRegistrarFxsConveter,
		IModelConverter<MultiaccountDeviceProvisioning, XFxsProvisioning> _provConveter,
		IMacAddressUniqueService _macAddressUniqueService, IRpsService _rpsService,
		_BRIVOLIA.AuditLog.IRequestAudit _auditor)
	{
		this._multiAccountDeviceRepository = _multiAccountDeviceRepository;
		this._tenant = _tenant;
		this._phoneSystem = _phoneSystem;
		this._templateReaderService = _templateReaderService;
		this._fxsTemplates = _fxsTemplates;
		this._networkDeviceProvider = _networkDeviceProvider;
		this._conveter = _conveter;
		this._xRegistrarFxsConveter = _xRegistrarFxsConveter;
		this._provConveter = _provConveter;
		this._macAddressUniqueService = _macAddressUniqueService;
		this._rpsService = _rpsService;
		this._auditor = _auditor;
	}

	/// <summary>
	/// Picks the first template file marked downloadable. Otherwise it falls back to the first file
	/// whose name holds a %% placeholder and reports it as not downloadable. Example:
	/// cfg%%mac_address%%.xml with mac 001122334455 gives cfg001122334455.xml. The result is null
	/// when no file matches.
	/// </summary>
	private static string? GetProvFile(FxsTemplate template, string mac, out bool allowDownload)
	{
		FxsDeviceProvContent? vendorFile = template.DeviceProvFiles.FirstOrDefault(x => x.AllowDownload);
		if (vendorFile != null)
		{
			allowDownload = true;
		}
		else
		{
			vendorFile = template.DeviceProvFiles.FirstOrDefault(x => x.FileName.Contains("%%"));
			allowDownload = false;
		}

		return vendorFile?.FileName.Replace("%%mac_address%%", mac);
	}

	/// <summary>
	/// Starts from the base provisioning link, passing the local interface only for local
	/// provisioning, then appends the device secret. When the secret is empty, the system's
	/// provisioning subdirectory is appended instead. Item2 stays true unless the template puts the
	/// MAC in the URL and only a placeholder file was found; with no matching file the link ends in
	/// a bare slash.
	/// </summary>
	private Tuple<string, bool> GetProvisioningLink(FxsTemplate template, string macAddress, ProvType provisioningMethod, string? selectedLocalIp, string? secret)
	{
		ProvType provType = provisioningMethod;
		string? url = provType == ProvType.Local ? selectedLocalIp : null;
		string provfile = TemplatesFactory.GetProvLink(_phoneSystem, provType, template.AllowSSLProvisioning, url);
		if (string.IsNullOrEmpty(secret))
			secret = TemplatesFactory.GetProvSubDir(_phoneSystem);

		provfile = TemplatesFactory.UriCombine(provfile, secret);
		var allowDownload = true;
		if (template.MacInUrl)
		{
			provfile = provfile + "/" + GetProvFile(template, macAddress, out allowDownload);
		}

		return new Tuple<string, bool>(provfile, allowDownload);
	}

	/// <summary>
	/// The MAC lookup for registration runs only when the caller expanded Registered, and the
	/// template is serialized only when Template is expanded. The provisioning link is built
	/// whenever a template exists.
	/// </summary>
	private XFxs ToXAPI(MultiaccountDevice device, SelectExpandClause? selectExpand = null)
	{
		var template = _fxsTemplates.GetFxsTemplate(device.Brand, device.Model);
		XRegistrarFxs? registration = null;
		if (selectExpand != null && selectExpand.IsNavigationPropExpanded("Registered"))
		{
			var registerd = _networkDeviceProvider.GetDeviceByMac(device.MacAddress);
			if (registerd != null)
				registration = _xRegistrarFxsConveter.ToXAPI(new XRegistrarFxs(), registerd);
		}

		return _conveter.ToXAPI(new XFxs()
		{
			Template = template != null && selectExpand.IsNavigationPropExpanded("Template") ? _templateReaderService.ToXAPI(template, false) : null,
			Registered = registration,
			Provisioning = _provConveter.ToXAPI(new XFxsProvisioning()
			{
				ProvLink = template != null ? GetProvisioningLink(template, device.MacAddress, device.Provisioning.Method, device.Provisioning.LocalInterface, device.Secret).Item1 : null
			}, device.Provisioning),
			Variables = device.VariableChoices.Select(val =>
			{
				return new XVariable()
				{
					Name = val.Key,
					Value = val.Value
				};
			}).ToArray(),
			FxsLines = device.FxsLines.Select(line =>
			{
				// The peer is disposed once its name is read; a line number with no matching peer
				// leaves Name null.
				using var peer = _tenant.GetPeerByNumber(line.Number);
				return new XDeviceLine()
				{
					Key = line.Key,
					Number = line.Number,
					Name = peer?.ToName()
				};
			}).ToArray(),
		}, device);
	}

	// GET: api/Fxs
	[EnableQuery]
	public IEnumerable<XFxs> Get(ODataQueryOptions<XFxs> queryOptions)
	{
		// The group filter and conversion run per device as the sequence is enumerated, and
		// EnableQuery then applies the remaining OData options.
		return _multiAccountDeviceRepository.GetAll()
			.Where(device => _tenant.IsGroupOwnedObjectAccessible(device.Group))
			.Select(device => ToXAPI(device, queryOptions.SelectExpand?.SelectExpandClause));
	}

	// GET: api/Fxs(key)
	[EnableQuery]
	public IActionResult Get([Required] string key, ODataQueryOptions<XFxs> queryOptions)
	{
		var item = _multiAccountDeviceRepository.Find(key);
		// An inaccessible device gets the same NotFound as a missing key.
		if (item == null || !_tenant.IsGroupOwnedObjectAccessible(item.Group))
			return NotFound();

		return Ok(ToXAPI(item, queryOptions.SelectExpand?.SelectExpandClause));
	}

	// DELETE: api/Fxs(key)
	public IActionResult Delete([Required] string key)
	{
		var item = _multiAccountDeviceRepository.Find(key);
		// Short-circuiting means Remove runs only after the access check passes. A false result
		// from Remove is also reported as NotFound and skips the audit.
		if (item == null || !_tenant.IsGroupOwnedObjectAccessible(item.Group) || !_multiAccountDeviceRepository.Remove(item))
			return NotFound();

		_auditor.AuditDelete(ExtensionUtils.CfgItemType.DectDevice, item.Name);
		return NoContent();
	}

	// PATCH: api/Fxs(key)
	public IActionResult Patch([Required] string key, [FromBody][Required] Delta<XFxs> delta)
	{
		var dest = _multiAccountDeviceRepository.Find(key);
		if (dest == null || !_tenant.IsGroupOwnedObjectAccessible(dest.Group))
			return NotFound();

		return Saved(false, dest, delta);
	}

	// POST: api/Fxs
	public IActionResult Post([FromBody][Required] Delta<XFxs> delta)
	{
		// A null count skips the limit check, and -1 also means unlimited. Example: with a max of
		// 5 and five devices already in the caller's group, the next Post is refused.
		int? maxDevices = _tenant.MyGroup?.GetDectMaxCount();
		if (maxDevices.HasValue)
		{
			var max = maxDevices.GetValueOrDefault();
			if (max != -1 && _multiAccountDeviceRepository.GetAll().Count(dect => dect.Group == _tenant.MyGroup!.Number) >= max)
				return BadRequest("WARNINGS.NO_MORE_NUMBERS_AVAILABLE");
		}

		var deviceModel = delta.GetInstance();
		if (string.IsNullOrEmpty(deviceModel.Brand) || string.IsNullOrEmpty(deviceModel.Model))
			return BadRequest("WARNINGS.XAPI.NOT_FOUND");

		var template = _fxsTemplates.GetFxsTemplate(deviceModel.Brand, deviceModel.Model);
		if (template == null)
			return BadRequest("WARNINGS.XAPI.NOT_FOUND");

		var created = true;

		// Seeds the new device from its template. It gets one codec per codec-priority key (the
		// first value of each entry), the template's name and line count, and a web password only
		// when the template allows changing it. ModelName comes from the template's model map for
		// the requested model.
		var dest = new MultiaccountDevice()
		{
			Codecs = template.CodecPrToCodecs?.Keys.Select(key => template.CodecPrToCodecs[key].First().Value).ToArray()?? [],
			Model = deviceModel.Model!,
			Brand = deviceModel.Brand!,
			Group = _tenant.MyGroup?.Number,
			Name = template.Name,
			ModelName = template.ModelMap![deviceModel.Model!],
			FxsLineCount = template.NumberOfExtensions,
			Password = template.AllowChangeWebPassword ? GenericUtilsNet.PasswordGenerator.Deskphone() : null,
			Provisioning = new MultiaccountDeviceProvisioning
			{
				LocalInterface = _phoneSystem.GetPreferredProvisioningInterface(deviceModel.Provisioning?.Method == ProvType.Local)
			},
			Secret = LocalPhoneDevice.GenerateSecret(_phoneSystem)
		};

		// The client's delta is applied over these defaults inside Saved.
		return Saved(created, dest, delta);
	}

	[HttpPost]
	public IActionResult RegenerateWebCredentials([Required] string key)
	{
		var device = _multiAccountDeviceRepository.Find(key);
		if (device == null || !_tenant.IsGroupOwnedObjectAccessible(device.Group))
			return NotFound();

		var oldPassword = device.Password;
		// The password is replaced unconditionally, then saved and audited with its old and new
		// values; the response body carries only the new password.
		device.Password = GenericUtilsNet.PasswordGenerator.DefaultPassword();

		_multiAccountDeviceRepository.Save(device);
		_auditor.AuditUpdate(ExtensionUtils.CfgItemType.DectDevice, device.Name, oldPassword!, device.Password, nameof(device.Password));

		return Ok(new XFxs
		{
			Password = device.Password
		});
	}

	/// <summary>
	/// Copies the model onto the device; provisioning, variables and lines are replaced only when
	/// the model supplies them. Group and MAC problems are added as model errors rather than
	/// stopping the method, so the caller must check ModelState before saving.
	/// </summary>
	private void ToPhoneSystem(ModelStack stack, MultiaccountDevice device, XFxs model)
	{
		_conveter.ToPhoneSystem(device, model);

		if (model.Provisioning != null)
			_provConveter.ToPhoneSystem(device.Provisioning, model.Provisioning);

		if (model.Variables != null)
			device.VariableChoices = model.Variables.ToDictionary(vars => vars.Name, vars => vars.Value);

		var group = model.Group;
		if (group != null)
		{
			if (_tenant.IsGroupOwnedObjectAccessible(group))
				device.Group = group;
			else
				stack.AddModelError("Group", "WARNINGS.XAPI.INVALID");
		}

		var mac = model.MacAddress;
		if (mac != null)
		{
			// Any MAC the model supplies is checked for uniqueness, and a clash only adds an
			// error.
			if (!_macAddressUniqueService.IsMACUnique(mac))
				stack.AddModelError("MacAddress", "WARNINGS.XAPI.DUPLICATE");
		}

		if (model.FxsLines != null)
			device.FxsLines = model.FxsLines.Select(line => new MultiaccountDeviceLine { Key = line.Key!.Value, Number = line.Number ?? string.Empty }).ToArray();
	}

	/// <summary>
	/// For a new device, the delta is patched onto the template defaults converted to XFxs. For an
	/// edit, the delta's own instance becomes the whole model, and before is captured first for the
	/// audit. Attribute validation and then the ToPhoneSystem rules must both pass, or nothing is
	/// saved.
	/// </summary>
	private IActionResult Saved(bool created, MultiaccountDevice dest, Delta<XFxs> delta)
	{
		var stored = ToXAPI(dest);
		var before = created ? null : ToXAPI(dest);

		if (created)
			delta.Patch(stored);
		else
			stored = delta.GetInstance();

		if (!TryValidateModel(stored))
			return BadRequest(ModelState);

		ToPhoneSystem(new ModelStack(ModelState), dest, stored);

		if (!ModelState.IsValid)
			return BadRequest(ModelState);

		_multiAccountDeviceRepository.Save(dest);
		// after is read from the saved device, so the audit record and the Created body show what
		// was stored.
		var after = ToXAPI(dest);
		_auditor.AuditAction(created ? _BRIVOLIA.AuditLog.AuditActionType.AddNew : _BRIVOLIA.AuditLog.AuditActionType.Modified, ExtensionUtils.CfgItemType.DectDevice, dest.Name, before, after);

		// Registration starts only when the template enables it and the system property is set.
		// The device is saved a second time only if Register returns true.
		if (stored.Template?.RpsEnabled == true && _phoneSystem.GetProperty<bool>(GenericUtilsNet.ParameterDefinitions.UseRpcForLocalPhones))
		{
			// executed in background after result to client, otherwise user cannot see the timeout error
			Task.Run(async () =>
			{
				if (await _rpsService.Register(dest))
					_multiAccountDeviceRepository.Save(dest);
			});
		}

		return created
			? Created(after)
			: NoContent();
	}
}
