/*
 * Lists and reads analog-line gateway templates and supplies the type-specific hooks the shared
 * template controller calls. These hooks are content validation by trial parsing and removal of
 * devices when a template is deleted.
 */
using ConfigurationManagementModel.Phones;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.OData.ModelBuilder;
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;
using XAPI.Models;
using XAPI.Wizards;
using _BRIVOLIA.AuditLog;
using XAPI.Extensions;

namespace XAPI;

[ApiExplorerSettings(IgnoreApi = true)]
[ElectronCorsPolicy]
[Authorize]
public partial class FxsTemplatesController : BaseTemplatesController<XFxsTemplate>
{
	private readonly IFxsTemplates _fxsTemplatesRepo;
	private readonly IMultiaccountDeviceRepository _devicesRepo;
	private readonly Microsoft.Extensions.Logging.ILogger<FxsTemplatesController> _logger;
	private readonly FxsTemplateReaderService _templateReaderService;
	private readonly IPhoneSystem phoneSystem;

	public FxsTemplatesController(IFxsTemplates fxsTemplatesRepo, IMultiaccountDeviceRepository devicesRepo, Microsoft.Extensions.Logging.ILogger<FxsTemplatesController> logger,
		FxsTemplateReaderService templateReaderService, IPhoneSystem phoneSystem) : base("fxs", TemplateName(), phoneSystem)
	{
		_fxsTemplatesRepo = fxsTemplatesRepo;
		_devicesRepo = devicesRepo;
		_logger = logger;
		_templateReaderService = templateReaderService;
		this.phoneSystem = phoneSystem;
	}

	/// <summary>
	/// Accepts 1 to 50 letters, digits, dashes, underscores or dots followed by .fxs.xml, for
	/// example my_gateway.fxs.xml.
	/// </summary>
	[GeneratedRegex(@"^[-a-zA-Z0-9_.]{1,50}\.fxs\.xml$", RegexOptions.Compiled)]
	private static partial Regex TemplateName();

	protected override Enum AuditType => AuditGenericType.Firmware;

	// GET: api/FxsTemplates
	[EnableQuery]
	public IActionResult Get()
	{
		return Ok(_fxsTemplatesRepo.Fxs.Select(tpl => _templateReaderService.ToXAPI(tpl, false)));
	}

	// GET: api/FxsTemplates(key)
	[EnableQuery]
	public IActionResult Get([Required] string key, ODataQueryOptions<XFxsTemplate> queryOptions)
	{
		var selectedTemplate = _fxsTemplatesRepo.Fxs.FirstOrDefault(phone => phone.TemplateFilename == key);
		if (selectedTemplate == null)
			return NotFound();

		// Template content is included only when the query selects Content.
		return Ok(_templateReaderService.ToXAPI(selectedTemplate, queryOptions.SelectExpand.IsPropSelected("Content")));
	}

	protected override bool ValidateContent(System.Xml.Linq.XDocument document)
	{
		// Content counts as valid when the factory can build a template from it, using a fixed
		// placeholder file name.
		var tpl = FxsTemplates.TemplateFactory(_logger, phoneSystem, document, "test.fxs.xml", "test.fxs.xml", true);
		return tpl != null;
	}

	protected override void OnTemplateDeleted(string key)
	{
		// Devices are copied to an array first, so removing them does not disturb the loop. A
		// device whose template can no longer be found is removed as well, not only those using
		// the deleted file.
		var devices = _devicesRepo.GetAll().ToArray();
		foreach (var device in devices)
		{
			var tpl = _fxsTemplatesRepo.GetFxsTemplate(device);
			if (tpl == null || tpl.TemplateFilename == key)
				_devicesRepo.Remove(device);
		}
	}
}
