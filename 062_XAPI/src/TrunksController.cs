/*
 * Serves the trunk (external line) endpoints on top of a generic entity controller that maps
 * ExternalLine objects to XTrunk models. Every path that creates a line first asks
 * IDNCreateService.TryAllocate for a trunk number, then builds the line from a bridge helper, a
 * template or a provider service. The Init endpoints return the mapped line without calling Save
 * here, while Post and FinalizeTrunkProvisioning persist it. The base controller calls the
 * OnAfterSave and OnBeforeDelete hooks, which keep the IVR group, the root certificate file,
 * outbound rules and emergency locations in step with the trunk. Bridges and generic gateways are
 * limited to admin roles, and changes are written to the request audit log.
 */
namespace XAPI;

using System.ComponentModel.DataAnnotations;
using ConfigurationManagementModel;
using ExtensionUtils;
using ExtensionUtils.Tenants;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.OData.UriParser;
using SOLLAVEX.Configuration;
using SOLLAVEX.Configuration.Templates;
using XAPI.Extensions;
using ConfigurationManagementModel.Extensions;
using GenericUtilsNet;
using XAPI.Filters;
using XAPI.Helpers;
using XAPI.Models;
using XAPI.Services;
using XAPI.Validators;
using XAPI.Wizards;
using _BRIVOLIA.AuditLog;
using _BRIVOLIA.Integration.Trunks;
using _BRIVOLIA.Integration.Trunks.Twilio;
using Microsoft.Extensions.DependencyInjection;
using System.Threading;

/// <summary>
/// Client controller for trunk management.
/// </summary>
[ApiExplorerSettings(IgnoreApi = true)]
[ElectronCorsPolicy]
[Authorize(Policy = "X.Trunks")]
public class TrunksController : BaseEntityController<ExternalLine, XTrunk>
{
    // Dependency injection.
    private IPhoneSystem m_PhoneSystem;
    /// <summary>
    /// Tenant used for lookups by ID and for the tenant's own group. Delete, ExportTrunk,
    /// RefreshRegistration and SetRoutes read from this field, not from any injected parameter.
    /// </summary>
    private ExtensionUtils.Tenants.ITenant m_Tenant;
    private IDNCreateService m_DNCreate;
    private _BRIVOLIA.AuditLog.IRequestAudit m_RequestAudit;
    private readonly MembershipService m_GroupService;
    private readonly EmergencyGeoLocationsService m_EmergencyGeoLocations;
    private readonly XAPI.Services.ILicenseServiceEx m_LicenseService;

    /// <summary>Constructor.</summary>
    /// <param name="_phoneSystem"></param>
    /// <param name="_tenant"></param>
    /// <param name="_numberService"></param>
    public TrunksController(IPhoneSystem _phoneSystem, ExtensionUtils.Tenants.ITenant _tenant,
        IDNCreateService _numberService, _BRIVOLIA.AuditLog.IRequestAudit _auditLog, MembershipService membershipService,
        EmergencyGeoLocationsService _emergencyGeoLocations, XAPI.Services.ILicenseServiceEx _licenseService)
    {
        m_PhoneSystem = _phoneSystem;
        m_Tenant = _tenant;
        m_DNCreate = _numberService;
        m_RequestAudit = _auditLog;
        m_GroupService = membershipService;
        m_EmergencyGeoLocations = _emergencyGeoLocations;
        m_LicenseService = _licenseService;
    }

    /// <summary>
    /// Audit category passed to audit calls, including the before/after comparison that SetRoutes
    /// writes.
    /// </summary>
    protected override System.Enum AuditType => CfgItemType.Trunk;

    /// <summary> Gets first available trunk number</summary>
    /// <returns>The first available trunk number</returns>
    [HttpGet]
    public IActionResult GetFirstAvailableTrunkNumber([FromServices] IDNCreateService dnCreateService)
    {
        // On failure, TryAllocate writes its errors through the ModelStack into ModelState, so the
        // 400 response carries the reason. This endpoint only reports the number and creates
        // nothing.
        if (!dnCreateService.TryAllocate(new ModelStack(ModelState), DNType.Trunk, out var firstAvailableTrunkNumber))
        {
            return BadRequest(ModelState);
        }

        return Ok(new XFirstAvailableNumber { Number = firstAvailableTrunkNumber });
    }

    /// <summary>
    /// Deletes a trunk by its key (ID).
    /// </summary>
    /// <param name="tenant">Service instance.</param>
    /// <param name="key">Entity's internal id.</param>
    /// <response code="200">DELETE operation succeeded.</response>
    /// <response code="400">DELETE operation was called with incorrect parameters.</response>
    /// <response code="401">Current user is not authorized to delete the entity.</response>
    /// <response code="422">Model validation error.</response>
    public override IActionResult Delete([FromServices] ExtensionUtils.Tenants.ITenant tenant, [Required] int key)
    {
        // When no trunk has this ID, the checks below are skipped and the call goes straight to
        // base.Delete.
        using var trunk = m_Tenant.GetByID<ExternalLine>(key);
        if (trunk != null)
        {
            // Bridge trunks and generic-gateway trunks can only be deleted by a user in the Admin
            // or AdminApp role.
            if (TrunkHelper.IsBridge(trunk.Gateway.Type) || TrunkHelper.IsGenericGateway(trunk.Gateway.TemplateFilename))
            {
                if (!IsAdmin()) return Forbid();
            }

            // Only emergency outbound rules are gathered. If any of their routes points at this
            // trunk's gateway, the delete is refused. The disposer is released when the method
            // exits.
            using var disposer = m_PhoneSystem.GetOutboundRules().GetDisposer(rule => rule.IsEmergencyRule());
            if (disposer.SelectMany(x => x.Select(route => route.Gateway)).Contains(trunk.Gateway))
            {
                return BadRequest("WARNINGS.CANNOT_DELETE_TRUNKS_BINDED_ERMERGENCY_NUMBER");
            }
        }
        return base.Delete(m_Tenant, key);
    }

    /// <summary>
    /// Runs after the base save. Group sync for the trunk's script route point and certificate
    /// handling are independent of each other, and each is skipped when its model field is null.
    /// </summary>
    protected override void OnAfterSave(ExternalLine trunk, XTrunk model)
    {
        base.OnAfterSave(trunk, model);

        if (model.Groups != null)
        {
            // The trunk property holds the number of the extension the trunk runs. Only a
            // RoutePoint at that number gets its group membership replaced by the request's
            // groups.
            string? wizardExtNum = trunk.GetProperty<string>(CallFlowAppsService.TrunkRunScriptProperty);
            if (wizardExtNum != null)
            {
                using var wizardExt = m_PhoneSystem.GetDNByNumber(wizardExtNum);
                if (wizardExt is RoutePoint ivr)
                {
                    var oldGroup = m_GroupService.ToXAPI(ivr).FirstOrDefault();
                    // The first old and first new group IDs are audited, and an empty string
                    // stands for no group.
                    var oldGroupId = oldGroup?.GroupId?.ToString() ?? string.Empty;
                    var newGroupId = model.Groups.FirstOrDefault()?.GroupId?.ToString() ?? string.Empty;
                    m_GroupService.ToPhoneSystem(new ModelStack(ModelState, "Groups"), ivr, model.Groups);
                    // ToPhoneSystem records mapping errors under the "Groups" prefix, so any
                    // invalid state leaves the route point unsaved and unaudited.
                    if (ModelState.IsValid)
                    {
                        ivr.Save();
                        m_RequestAudit.AuditUpdate(CfgItemType.RoutePoint, ivr.Number, oldGroupId, newGroupId, nameof(XUserGroup.GroupId));
                    }
                }
            }
        }

        // A null certificate means the trunk's certificate is left alone. An empty string removes
        // it, and any other value is stored as the certificate file contents.
        if (model.Certificate != null)
        {
            var certificateFilename = trunk.GetProviderRootCertificate();
            bool certificateChanged;
            if (model.Certificate == string.Empty)
            {
                // Remove external certificate.
                m_PhoneSystem.SetSecureSipFileContents(certificateFilename, null, out certificateChanged);
                // The property is dropped and the trunk saved when the file changed or a filename
                // was recorded. When there was no filename and nothing changed, nothing is saved.
                if (certificateChanged || !string.IsNullOrEmpty(certificateFilename))
                {
                    trunk.DeleteProperty("PROVIDER_ROOT_CERTIFICATE");
                    trunk.Save();
                }
            }
            else
            {
                var isCertificateFilenameGenerated = false;
                // Generate a filename when none is set.
                if (string.IsNullOrEmpty(certificateFilename))
                {
                    // For example, trunk number 10005 gets the file root_cert_10005.pem.
                    certificateFilename = $"root_cert_{trunk.Number}.pem";
                    isCertificateFilenameGenerated = true;
                }
                // Set external certificate.
                m_PhoneSystem.SetSecureSipFileContents(certificateFilename, model.Certificate, out certificateChanged);
                // Saving when the name was just generated makes the trunk property point at the
                // new file even if the contents call reports no change.
                if (certificateChanged || isCertificateFilenameGenerated)
                {
                    trunk.SetProviderRootCertificate(certificateFilename);
                    trunk.Save();
                }
            }

            // Certificate consumers are notified only when the stored file contents actually
            // changed.
            if (certificateChanged)
            {
                m_PhoneSystem.NotifyParameterUpdate("UPDATE_CERTIFICATES");
            }
        }
    }

    /// <summary>
    /// Runs inside the delete batch. It selects non-emergency outbound rules whose routes that have
    /// a gateway all use this trunk's gateway, with at least one such route. For example, routes
    /// [this gateway, none] are deleted, while [this gateway, other gateway] and [none, none] are
    /// kept.
    /// </summary>
    protected override void OnBeforeDelete(IOMTransaction batch, ExternalLine model)
    {
        base.OnBeforeDelete(batch, model);

        using var disposer = m_PhoneSystem.GetOutboundRules().GetDisposer(rule => 
            !rule.IsEmergencyRule()
                && rule.All(r => r.Gateway == null || model.Gateway.Equals(r.Gateway))
                && rule.Any(r => r.Gateway != null)
        );

        var rulesToDelete = disposer.ToArray();
        batch.AppendDelete(rulesToDelete);
        // The rules handed to the batch are excluded from the disposer so they are still usable
        // when the batch runs after this method's disposer is released.
        disposer.ExcludeFromDispose(rulesToDelete);

        // The trunk's root certificate file is cleared, and certificate consumers are notified
        // only if that changed a file.
        m_PhoneSystem.SetSecureSipFileContents(model.GetProviderRootCertificate(), null, out var certificateChanged);
        if (certificateChanged)
        {
            m_PhoneSystem.NotifyParameterUpdate("UPDATE_CERTIFICATES");
        }

        // Emergency locations tied to this trunk are removed in the same batch as the trunk.
        m_EmergencyGeoLocations.DeleteTrunkLocationsOnTrunkDelete(model, batch);
    }

    public override IActionResult Patch([Required] int key, [FromBody][Required] Delta<XTrunk> delta, [FromServices] ExtensionUtils.Tenants.ITenant tenant)
    {
        return base.Patch(key, delta, tenant);
    }

    /// <summary>Create Master Bridge.</summary>
    /// <returns>The new trunk.</returns>
    [HttpGet]
    [Authorize(Policy = "X.Admin")]
    public IActionResult InitMasterBridge()
    {
        // The master bridge is built on a new gateway-based line, while InitSlaveBridge uses a
        // VoIP provider line. Neither is saved here, and both are disposed after mapping.
        if (!m_DNCreate.TryAllocate(new ModelStack(ModelState), DNType.Trunk, out var trunkNumber))
        {
            return BadRequest(ModelState);
        }

        using var tenant = m_PhoneSystem.GetTenant();
        using var gw = tenant.CreateExternalLine(m_PhoneSystem.CreateGateway(), trunkNumber);
        TrunkHelper.CreateMasterBridge(m_PhoneSystem, gw);
        return Ok(Reader.ToXAPI(gw));
    }

    /// <summary>Create Slave Bridge.</summary>
    /// <returns>The new trunk.</returns>
    [HttpGet]
    [Authorize(Policy = "X.Admin")]
    public IActionResult InitSlaveBridge()
    {
        if (!m_DNCreate.TryAllocate(new ModelStack(ModelState), DNType.Trunk, out var trunkNumber))
        {
            return BadRequest(ModelState);
        }

        using var tenant = m_PhoneSystem.GetTenant();
        using var gw = tenant.CreateExternalLine(m_PhoneSystem.CreateVoipProvider(), trunkNumber);
        TrunkHelper.CreateSlaveBridge(m_PhoneSystem, gw);
        return Ok(Reader.ToXAPI(gw));
    }

    [HttpGet]
    public IActionResult InitTrunk([FromODataUri][Required] string template, [FromServices] ITemplatesFactory providers)
    {
        // An unknown or unsupported template returns 404 before any trunk number is allocated.
        var tmp = providers.GetXapiSupportedTrunkTemplate(template);
        if (tmp == null)
        {
            return NotFound();
        }
        if (!m_DNCreate.TryAllocate(new ModelStack(ModelState), DNType.Trunk, out var trunkNumber))
        {
            return BadRequest(ModelState);
        }
        switch (tmp)
        {
            case VoipProviderTemplate vtmp:
                using (var m_Trunk = TrunkHelper.CreateVoipProvider(vtmp, trunkNumber))
                {
                    return Ok(Reader.ToXAPI(m_Trunk));
                }

            case GatewayTemplate ctmp:
                // Generic gateway templates are admin-only, the same rule Delete and Post apply.
                // This check runs after the number has been allocated.
                if (TrunkHelper.IsGenericGateway(tmp.TemplateFilename) && !IsAdmin())
                {
                    return Forbid();
                }

                using (var m_Trunk = TrunkHelper.CreateGateway(ctmp, trunkNumber))
                {
                    return Ok(Reader.ToXAPI(m_Trunk));
                }

            case MessagingTemplate mtmp:
                using (var m_Trunk = mtmp.CreateMessagingProvider(trunkNumber))
                {
                    return Ok(Reader.ToXAPI(m_Trunk));
                }
            default:
                return BadRequest(ModelState);
        }
    }

    [HttpGet]
    [AllowTokenInQuery("access_token")]
    public IActionResult ExportTrunk([Required] int key, [FromServices] ITemplatesFactory providers)
    {
        using var trunk = m_Tenant.GetByID<ExternalLine>(key);
        if (trunk == null)
        {
            return NotFound();
        }

        // The XML is written as a string and re-encoded to UTF-8 bytes. The export is audited
        // before the file is returned under the fixed name provider.pv.xml.
        using var writer = new Utf8StringWriter();
        var template = providers.GetTrunkTemplate(trunk.Gateway.TemplateFilename);
        var doc = TrunkImportExport.ToExportXml(trunk, template);
        doc.Save(writer);
        m_RequestAudit.AuditAction(_BRIVOLIA.AuditLog.AuditActionType.Export, CfgItemType.Trunk, ObjectName(trunk));
        var po = new FileContentResult(System.Text.Encoding.UTF8.GetBytes(writer.ToString()), "text/xml")
        {
            FileDownloadName = "provider.pv.xml"
        };
        return po;
    }

    /// <summary>Refresh trunk registration.</summary>
    [HttpPost("refreshRegistration")]
    public IActionResult RefreshRegistration([Required, FromODataBody] int id)
    {
        // The license check comes before any lookup, so an unlicensed call gets 403 even for an
        // unknown ID.
        if (!m_LicenseService.IsRefreshRegistrationAllowed())
        {
            return Forbid();
        }

        // All external lines are loaded and searched by ID. A missing ID is reported as a 400
        // keyed "id", not as a 404.
        using var trunks = m_Tenant.GetExternalLines().GetDisposer();
        var trunk = trunks.FirstOrDefault(trunk => trunk.ID == id);
        if (trunk == null)
        {
            ModelState.AddModelError("id", "WARNINGS.XAPI.NOT_FOUND");
            return BadRequest(ModelState);
        }

        try
        {
            // A trunk with a recorded configuration issue has the issue cleared and saved instead
            // of being re-registered. Otherwise registration is refreshed by trunk number. Both
            // cases are audited as a "Refresh" update, and any exception becomes a Problem
            // response with its message.
            var configurationIssue = trunk.GetConfigurationIssue();
            if (!string.IsNullOrEmpty(configurationIssue))
            {
                trunk.DropConfigurationIssue();
                trunk.Save();
            }
            else
            {
                m_PhoneSystem.RefreshRegistration(trunk.Number);
            }

            m_RequestAudit.AuditUpdate<CfgItemType>(CfgItemType.Trunk, trunk.Gateway.Name, null, true, "Refresh");
            return NoContent();
        }
        catch (Exception ex)
        {
            return Problem(ex.Message);
        }
    }

    /// <summary>Assign DIDs to trunk and extension.</summary>
    [HttpPost]
    public IActionResult SetRoutes([Required, FromODataBody] SetRouteRequest routes)
    {
        using var destination = m_Tenant.GetByID<DN>(routes.Id);
        if (destination == null)
        {
            return NotFound();
        }

        // requestRoutes is a working list: matched entries are removed, so the entries left over
        // become new rules. assignedTrunks pairs a clone with each changed trunk for auditing.
        var requestRoutes = routes.Routes.ToList();
        var assignedTrunks = new List<(ExternalLine OldTrunk, ExternalLine NewTrunk)>();
        using var disposer = m_Tenant.GetExternalLines().GetDisposer();
        foreach (var trunk in disposer)
        {
            ExternalLine? oldTrunk = null;
            // An existing DID rule that matches a request entry by trunk ID and DID is forwarded
            // to the destination and renamed as needed. Rules routed to the destination but absent
            // from the request are deleted, so the request is the full DID set for this
            // destination. For example, trunk 7 routes DIDs 100 and 200 here and the request lists
            // only 7/100, so 200 is deleted. Rules routed elsewhere are untouched.
            foreach (var route in trunk.RoutingRules.GetDIDRules())
            {
                var existingRouteIndex = requestRoutes.FindIndex(r => r.TrunkId == trunk.ID && r.DID == route.Data);
                if (existingRouteIndex > -1)
                {
                    var change = false;
                    // Route the DID rule to the destination.
                    if (!route.IsRuleRoutedToDN(destination))
                    {
                        route.ForwardRuleToDN(destination);
                        change = true;
                    }

                    // Rename forwarding rule.
                    var displayName = requestRoutes[existingRouteIndex].DisplayName;
                    // A null DisplayName keeps the current rule name.
                    if (displayName != null && route.RuleName != displayName)
                    {
                        route.RuleName = displayName;
                        change = true;
                    }

                    if (change)
                    {
                        trunk.AttachOnSave(route);
                    }

                    // Removing the matched entry stops it from being added again as a new rule
                    // below.
                    requestRoutes.RemoveAt(existingRouteIndex);
                }
                else if (route.IsRuleRoutedToDN(destination))
                {
                    // Remove the DID rule routed to the destination.
                    trunk.DeleteOnSave(route);
                }
            }

            // Prepare for modification of DID rules.
            if (trunk.HasAttached)
            {
                // A clone is kept as the audit's old side whenever existing rules were attached
                // for change.
                oldTrunk = trunk.Clone() as ExternalLine;
            }

            // Prepare added rules.
            var rules = trunk.RoutingRules.ToList();
            // Remaining entries for this trunk become new DID rules. ToArray lets the loop remove
            // entries from the list it filters. Entries whose trunk ID matches no line are never
            // used.
            foreach (var rule in requestRoutes.Where(route => route.TrunkId == trunk.ID).ToArray())
            {
                requestRoutes.Remove(rule);
                // New rules go just before the first catch-all rule (condition ALL, call type
                // Any), or at the end when there is none. For example, [DID 100, catch-all] plus
                // DID 300 becomes [DID 100, DID 300, catch-all].
                var newRuleIndex = rules.FindIndex(route => route.Conditions.Condition.Type == RuleConditionType.ALL && route.Conditions.CallType.Type == RuleCallTypeType.Any);
                if (newRuleIndex >= 0)
                {
                    rules.Insert(newRuleIndex, trunk.CreateDIDRule(m_PhoneSystem, destination, rule.DID, rule.DisplayName));
                }
                else
                {
                    rules.Add(trunk.CreateDIDRule(m_PhoneSystem, destination, rule.DID, rule.DisplayName));
                }
                // The ??= means each trunk is cloned at most once, even when several rules are
                // added.
                oldTrunk ??= trunk.Clone() as ExternalLine;
            }
            // RoutingRules is reassigned on every trunk, but only trunks that have a clone are
            // saved below.
            trunk.RoutingRules = rules.ToArray();

            if (oldTrunk != null)
            {
                assignedTrunks.Add((oldTrunk, trunk));
            }
        }

        if (assignedTrunks.Count != 0)
        {
            // For each changed trunk, the clone's model is taken as the old value, the trunk is
            // saved, and it is reloaded by ID so the audit's new value reflects what was stored.
            foreach ((ExternalLine x, ExternalLine el) in assignedTrunks)
            {
                var oldTrunk = x;
                var trunk = el;
                var nesteOdavaMasina = Reader.ToXAPI(oldTrunk);
                trunk.Save();
                using var reload = m_Tenant.GetByID<ExternalLine>(oldTrunk.ID);
                var stikeriai = Reader.ToXAPI(reload);
                m_RequestAudit.AuditUpdate(AuditType, ObjectName(oldTrunk), nesteOdavaMasina, stikeriai);
            }
        }
        return NoContent();
    }

    /// <summary>Get trunk by phone number.</summary>
    [HttpGet]
    [EnableQuery()]
    public IActionResult GetTrunkByNumber([FromServices] IPhoneSystem phoneSystem,
                                          [FromServices] IReaderService<ExternalLine, XTrunk> reader,
                                          [FromODataUri][Required] string number)
    {
        // A number that belongs to a DN other than an external line casts to null and returns 404.
        // The result can be shaped with OData query options.
        using var trunk = phoneSystem.GetDNByNumber(number) as ExternalLine;
        if (trunk == null)
        {
            return NotFound();
        }

        var xTrunk = reader.ToXAPI(trunk);
        return Ok(xTrunk);
    }

    [TypeFilter(typeof(DNCreateLock))]
    public IActionResult Post([FromBody, Required] Delta<XTrunk> delta, [FromServices] ITemplatesFactory providers, [FromServices] ExtensionUtils.Tenants.ITenant tenant)
    {
        // The tenant group's limit of -1 means unlimited. Otherwise all existing lines are
        // counted: with a limit of 5 and 5 lines, the request is refused before any number is
        // allocated.
        var group = tenant.MyGroup;
        if (group is not null)
        {
            var maxTrunkCount = group.GetTrunksMaxCount();
            if (maxTrunkCount != -1)
            {
                using var allTrunks = tenant.GetAll<ExternalLine>().GetDisposer();
                if (allTrunks.Length >= maxTrunkCount)
                {
                    var trunkStack = new ModelStack(ModelState);
                    trunkStack.AddModelError("WARNINGS.XAPI.TOO_MANY_TRUNKS");
                    return BadRequest(ModelState);
                }
            }
        }

        if (!m_DNCreate.TryAllocate(new ModelStack(ModelState), DNType.Trunk, out var trunkNumber))
        {
            return BadRequest(ModelState);
        }
        using var tenant1 = m_PhoneSystem.GetTenant();
        ExternalLine? trunk = null;
        // The delta is applied to a blank model only to read the gateway type and template. The
        // delta itself is passed on to Saved for the created line.
        var xmodel = new XTrunk();
        delta.Patch(xmodel);

        var gatewayStack = new ModelStack(ModelState, "Gateway");
        var xGateway = xmodel.Gateway;
        if (xGateway == null)
        {
            gatewayStack.AddModelError("WARNINGS.XAPI.REQUIRED");
            return BadRequest(ModelState);
        }

        // The admin check for generic gateways runs before the type dispatch, so it applies to
        // every type.
        if (TrunkHelper.IsGenericGateway(xGateway.TemplateFilename) && !IsAdmin())
        {
            return Forbid();
        }

        if (TrunkHelper.IsBridge(xGateway.Type))
        {
            if (!IsAdmin()) return Forbid();

            // Only MasterBridge builds a gateway-based master bridge. Every other bridge type
            // builds a slave bridge on a VoIP provider line.
            if (xGateway.Type == GatewayType.MasterBridge)
            {
                trunk = tenant1.CreateExternalLine(m_PhoneSystem.CreateGateway(), trunkNumber);
                TrunkHelper.CreateMasterBridge(m_PhoneSystem, trunk);
            }
            else
            {
                trunk = tenant1.CreateExternalLine(m_PhoneSystem.CreateVoipProvider(), trunkNumber);
                TrunkHelper.CreateSlaveBridge(m_PhoneSystem, trunk);
            }
        }
        else if (xGateway.Type == GatewayType.Gateway || xGateway.Type == GatewayType.Voip)
        {
            // Gateway and VoIP trunks need a supported template. Errors are reported under
            // Gateway.TemplateFilename.
            if (string.IsNullOrEmpty(xGateway.TemplateFilename))
            {
                gatewayStack.AddModelError("TemplateFilename", "WARNINGS.XAPI.REQUIRED");
                return BadRequest(ModelState);
            }

            var tmp = providers.GetXapiSupportedTrunkTemplate(xGateway.TemplateFilename);
            if (tmp == null)
            {
                gatewayStack.AddModelError("TemplateFilename", "WARNINGS.XAPI.NOT_FOUND");
                return BadRequest(ModelState);
            }
            switch (tmp)
            {
                case VoipProviderTemplate vtmp:
                    trunk = TrunkHelper.CreateVoipProvider(vtmp, trunkNumber);
                    break;

                case GatewayTemplate ctmp:
                    trunk = TrunkHelper.CreateGateway(ctmp, trunkNumber);
                    break;

                case MessagingTemplate mtmp:
                    trunk = mtmp.CreateMessagingProvider(trunkNumber);
                    break;

                default: gatewayStack.AddModelError("TemplateFilename", "WARNINGS.XAPI.INVALID"); return BadRequest(ModelState);
            }
        }
        else
        {
            gatewayStack.AddModelError("Type", "WARNINGS.XAPI.INVALID");
            return BadRequest(ModelState);
        }

        // Every branch that leaves trunk null returns earlier, so the line here is always set. It
        // is disposed after Saved returns.
        using (trunk)
        {
            // Set default permission for trunk.
            var newTrunkGroup = m_Tenant.MyGroup;
            if (newTrunkGroup != null)
            {
                // The new line starts as a member of the tenant's own group with the system role.
                trunk.GroupMembership = new[] { newTrunkGroup.CreateGroupMember(trunk, "<role name=\"system\"/>") };
            }

            return Saved(trunk, delta);
        }
    }

    [HttpPost]
    public async Task<IActionResult> GetProviderAvailablePhoneNumbers(
        [Required, FromODataBody] XProvisionTrunk model, [FromServices] ITwilioTrunkService twilioService)
    {
        // Only Twilio is supported. Other types return 400 with the type value as the body.
        if (model.Type != TrunkType.Twilio)
        {
            return BadRequest(model.Type);
        }

        try
        {
            // IsInTrunk is true when the number already has a trunk SID. Any failure from the
            // service becomes a 400 with its message.
            var numbers = await twilioService.GetPhoneNumbers(model.AccountSid, model.ApiKey);
            return Ok(new XAutoProvisionTrunk
            {
                AvailableNumbers = numbers.Select(x => new XTwilioPhoneNumber
                {
                    Sid = x.Sid,
                    FriendlyName = x.FriendlyName,
                    PhoneNumber = $"{x.PhoneNumber}",
                    IsInTrunk = x.TrunkSid != null
                }).ToArray()
            });
        }
        catch (Exception ex)
        {
            return BadRequest(ex.Message);
        }
    }

    [HttpPost]
    [TypeFilter(typeof(DNCreateLock))]
    public async Task<IActionResult> FinalizeTrunkProvisioning(
        [Required, FromODataBody] XProvisionTrunk model,
        [FromServices] IServiceProvider serviceProvider,
        [FromServices] IWriterService<ExternalLineRule, XInboundRule> ruleWriter,
        CancellationToken cancellationToken)
    {
        // The trunk number is allocated before the name is checked, so a missing name is rejected
        // after allocation.
        if (!m_DNCreate.TryAllocate(new ModelStack(ModelState), DNType.Trunk, out var trunkNumber))
        {
            return BadRequest(ModelState);
        }
        if (string.IsNullOrEmpty(model.Name))
        {
            ModelState.AddModelError("Name", "WARNINGS.XAPI.REQUIRED");
            return BadRequest(ModelState);
        }

        var stack = new ModelStack(ModelState);
        try
        {
            CreatedTrunk createdTrunk;
            if (model.Type == TrunkType.Twilio)
            {
                var twilioService = serviceProvider.GetRequiredService<ITwilioTrunkService>();
                // Twilio requires at least one phone number. Each number is passed on as its SID
                // plus its messaging flag.
                if (model.PhoneNumbers == null || model.PhoneNumbers.Length < 1)
                {
                    ModelState.AddModelError("PhoneNumbers", "WARNINGS.XAPI.REQUIRED");
                    return BadRequest(ModelState);
                }
                createdTrunk = await twilioService.CreateTrunk(
                    trunkNumber,
                    model.AccountSid,
                    model.ApiKey,
                    model.Name,
                    model.PhoneNumbers.Select(number => new TrunkNumberType { Sid = number.Sid, IsMessagingEnabled = number.IsMessagingEnabled }).ToArray()
                );
            }
            else
            {
                // Other types resolve a keyed ITrunkService by model.Type. A missing service is
                // reported as Model.Type, and only this branch runs model validation.
                var autoProvisionTrunkService = serviceProvider.GetKeyedService<ITrunkService>(model.Type);
                if (autoProvisionTrunkService == null)
                {
                    stack.Next("Model").AddModelError("Type", "WARNINGS.XAPI.INVALID");
                    return BadRequest(ModelState);
                }
                if (!TryValidateModel(model))
                {
                    return BadRequest(ModelState);
                }
                createdTrunk = await autoProvisionTrunkService.CreateTrunk(trunkNumber, cancellationToken);
            }

            // The created trunk is disposed after this block. One Save persists the name, the
            // default rule and the membership together.
            using (createdTrunk)
            {
                createdTrunk.Trunk.Gateway.Name = model.Name;

                var xRouteRule = model.DefaultRule;
                if (xRouteRule != null)
                {
                    var trunkRule = createdTrunk.Trunk.CreateRoutingRule();
                    ruleWriter.ToPhoneSystem(stack, trunkRule, xRouteRule);
                    // A default rule replaces the trunk's whole rule list with that single rule,
                    // mapped by the rule writer into the shared ModelStack.
                    createdTrunk.Trunk.RoutingRules = new[] { trunkRule };
                }

                // Set default permission for trunks.
                var defaultMembershipGroup = m_Tenant.MyGroup;
                if (defaultMembershipGroup != null)
                {
                    // The tenant group membership is set first, and any groups in the request are
                    // then mapped onto the trunk by the membership service.
                    createdTrunk.Trunk.GroupMembership = new[] { defaultMembershipGroup.CreateGroupMember(createdTrunk.Trunk, "<role name=\"system\"/>") };
                }
                var xGroups = model.Groups;
                if (xGroups != null)
                {
                    m_GroupService.ToPhoneSystem(stack.Next("Groups"), createdTrunk.Trunk, xGroups);
                }

                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                createdTrunk.Trunk.Save();
                return Ok(Reader.ToXAPI(createdTrunk.Trunk));
            }
        }
        catch (Exception ex)
        {
            // Any exception from provisioning or saving becomes a Problem response carrying the
            // exception message.
            return Problem(ex.Message);
        }
    }

    /// <summary>
    /// Gets object name as string for audit.
    /// </summary>
    protected override string ObjectName(ExternalLine om)
    {
        // Supplies the name the audit log uses for a trunk in export, update and base-controller
        // audits.
        return om.ToName();
    }

    private bool IsAdmin()
    {
        // True for either the Admin or the AdminApp role. It gates bridges and generic gateways.
        return User.IsInRole("Admin") || User.IsInRole("AdminApp");
    }
}
