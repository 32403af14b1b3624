/*
 * Serves license administration over OData: it reads a combined license snapshot, reactivates the
 * license, replaces the key, edits contact details, and links, looks up or unlinks a reseller.
 * Reads come from `_license.Response` and `GetLicenseKey` on the extended license service, while
 * module expiry comes from the separate `m_LicenseService`. Each write action captures the old
 * value from `Response` or the key before calling the service, so the audit entry can pair old
 * with new. Failures become `Problem` responses whose text is either a `license_error.` code or
 * the raw exception message.
 */
using System.ComponentModel.DataAnnotations;
using System.Net;
using _BRIVOLIA.AuditLog;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using SOLLAVEX.Configuration.Templates;
using XAPI.Models;
using XAPI.Services;
using XAPI.Validators;

namespace XAPI;

[ApiExplorerSettings(IgnoreApi = true)]
[ElectronCorsPolicy]
[Authorize(Policy = "X.AdminLicense")]
public class LicenseStatusController : ODataController
{
    private XAPI.Services.ILicenseServiceEx _license;
    private QuareZa.ILicenseService m_LicenseService;
    private _BRIVOLIA.AuditLog.IRequestAudit _auditLog;

    public LicenseStatusController(XAPI.Services.ILicenseServiceEx _license, QuareZa.ILicenseService licenseService, _BRIVOLIA.AuditLog.IRequestAudit _auditLog)
    {
        this._license = _license;
        m_LicenseService = licenseService;
        this._auditLog = _auditLog;
    }
    
    private XLicenseStatus GetLicenseInformation()
    {
        // The capacity of two matches the two modules that can be added below.
        var activeModules = new List<string>(2);
        if (m_LicenseService.GetModuleInfo(QuareZa.ModuleId.WebMeeting)?.Expired == false)
            activeModules.Add("cfd");
        if (m_LicenseService.GetModuleInfo(QuareZa.ModuleId.SupportPackage)?.Expired == false) 
            activeModules.Add("supportPackage");

        var refResponse = _license.Response;
        
        var res =  new XLicenseStatus()
        {
            Version = string.Join(".", refResponse.Version.Major,  refResponse.Version.Minor, refResponse.Version.SP,  refResponse.Version.Build),
            Activated = _license.IsValid,
            ExpirationDate = refResponse.ExpirationDate,
            ProductCode = refResponse.ProductCode,
            Support = !_license.IsLicenseExpired,
            LicenseActive = !_license.IsLicenseExpired,
            MaintenanceExpiresAt = refResponse.MaintenanceExpirationDate,
            ResellerName = refResponse.ResellerName,
            LicenseKey = _license.GetLicenseKey(),
            AdminEMail = refResponse.AdminEMail,
            EMail = refResponse.EMail,
            MaxSimCalls = refResponse.MaxSimCalls,
            CountryCode = refResponse.CountryID,
            CompanyName = refResponse.CompanyName,
            ActiveModules = activeModules,
            ContactName = refResponse.ContactName,
            CountryName = refResponse.CountryName,
            SimMeetingParticipants = refResponse.MaxWebMeetingParticipants,
            Telephone = refResponse.Telephone,
        };

        return res;
    }

    [HttpPost("RefreshLicenseStatus")]
    public IActionResult RefreshLicenseStatus(CancellationToken cancellationToken)
    {
        try
        {
            // Any failure from `Reactivate`, cancellation included, is passed back as a problem
            // carrying the exception message.
            _license.Reactivate(cancellationToken);
            return NoContent();
        }
        catch (Exception ex)
        {
            return Problem(ex.Message);
        }
    }
    
    
    
    /// <summary>
    /// `EnableQuery` lets OData query options such as $select apply to the single snapshot object.
    /// </summary>
    [EnableQuery]
    public IActionResult Get()
    {
            return Ok(GetLicenseInformation());
    }

    [HttpPost("UnlinkPartner")]
    public async Task<IActionResult> UnlinkPartner(CancellationToken cancellationToken)
    {
        // The name is read before the unlink so that the audit records the reseller that was
        // linked, with an empty new value.
        var reseller = _license.Response.ResellerName;
        try
        {
            await _license.UnlinkReseller(cancellationToken);
            _auditLog.AuditUpdate(AuditGenericType.Extensions,null,reseller,"","Reseller");
            return NoContent();
        }
        catch (ResellerException ex)
        {
            // A `ResellerException` with `ErpErrorCode` OK counts as a finished unlink, so it is
            // audited and answered with 204 just like the normal path. BadRequest maps to the
            // `CannotUnlinkResellerFromNfrKey` code, and every other code maps to the generic
            // reseller error.
            if (ex.ErpErrorCode == HttpStatusCode.OK)
            {
                _auditLog.AuditUpdate(AuditGenericType.Extensions,null,reseller,"","Reseller");
                return NoContent();
            }
            if (ex.ErpErrorCode == HttpStatusCode.BadRequest)
                return Problem($"license_error.{ResellerRequestResult.CannotUnlinkResellerFromNfrKey}");
            return Problem($"license_error.{ResellerRequestResult.ResellerOtherError}");
        }
        catch (Exception)
        {
            return Problem($"license_error.{ResellerRequestResult.ResellerOtherError}");
        }
    }
    
    [HttpPost("LinkPartner")]
    public async Task<IActionResult> LinkPartner([Required, FromODataBody, ShortString] string resellerId, CancellationToken cancellationToken)
    {
        IActionResult result;
        // Errors are added through `ModelStack`, which is built on `ModelState`, and that same
        // `ModelState` is returned as the 400 body.
        ModelStack stack = new ModelStack(ModelState);
        // The id must parse as an int, so "1234" passes while "12a" is rejected with
        // `WARNINGS.XAPI.INVALID` before any service call. The original string, not the parsed
        // number, is sent on.
        if (int.TryParse(resellerId, out _))
        {
            try
            {
                await _license.LinkReseller(resellerId, cancellationToken);
                // The reseller name is read from `Response` after `LinkReseller` completes, so the
                // audit pairs an empty old value with the linked name.
                _auditLog.AuditUpdate(AuditGenericType.Extensions, null, "", _license.Response.ResellerName, "Reseller");
                return NoContent();
            }
            catch (Exception)
            {
                // Every failure, whatever its kind, collapses into the generic reseller error
                // code.
                return Problem($"license_error.{ResellerRequestResult.ResellerOtherError}");
            }
        }
        else
        {
            stack.AddModelError(nameof(resellerId), "WARNINGS.XAPI.INVALID");
            result = BadRequest(ModelState);
        }

        return result;
    }
    
    [HttpGet("PartnerInfo")]
    public async Task<IActionResult> PartnerInfo([Required] string resellerId, CancellationToken cancellationToken)
    {
        ModelStack stack = new ModelStack(ModelState);
        if (!int.TryParse(resellerId, out _))
        {
            stack.AddModelError(nameof(resellerId), "WARNINGS.XAPI.INVALID");
            return BadRequest(ModelState);
        }
        
        try
        {
            var info = await _license.GetResellerInfo(resellerId, cancellationToken);
            return Ok(new XResellerInfo { Name = info.Name, Id = info.Id });
        }
        catch (ResellerException ex)
        {
            if (ex.ErpErrorCode == HttpStatusCode.BadRequest)
            {
                stack.AddModelError(nameof(resellerId), "WARNINGS.XAPI.INVALID");
                return BadRequest(ModelState);
            }

            if (ex.ErpErrorCode == HttpStatusCode.NotFound)
            {
                stack.AddModelError(nameof(resellerId), "WARNINGS.XAPI.NOT_FOUND");
                return BadRequest(ModelState);
            }

            return Problem($"license_error.{ResellerRequestResult.ResellerOtherError}");
        }
        catch (Exception)
        {
            return Problem($"license_error.{ResellerRequestResult.ResellerOtherError}");
        }
    }
    
    [HttpPost("ReplaceLicenseKey")]
    public IActionResult ReplaceLicenseKey([Required, FromODataBody, LicenseKey] string licenseKey)
    {
        ModelStack stack = new ModelStack(ModelState);

        // The current key is read before the replace so that the audit can record both the old and
        // the new key.
        var oldKey = _license.GetLicenseKey();
        var (res, msg) = _license.ReplaceLicenseKey(licenseKey);
        string error;
        switch (res)
        {
            // For `OtherError`, the service message becomes the code when it is present; otherwise
            // the bare enum name is used, without the `license_error.` prefix. Every other
            // non-success result becomes `license_error.` followed by its enum name.
            case ReplaceLicenseKeyResult.OtherError:
                if (!string.IsNullOrEmpty(msg))
                    error = $"license_error.{msg}";
                else
                    error = ReplaceLicenseKeyResult.OtherError.ToString();
                break;
            case ReplaceLicenseKeyResult.Success:
                _auditLog.AuditUpdate(AuditGenericType.Extensions, null, oldKey,licenseKey.ToString(), "Key");
                return NoContent();
            default:
                error = $"license_error.{res.ToString()}";
                break;
        }

        return Problem(error);
    }

    
    [HttpPost("EditLicenseInfo")]
    public async Task<IActionResult> EditLicenseInfo([Required, FromODataBody]XLicenseParams licenseParams, CancellationToken cancellationToken)
    {
        // The contact fields are copied from `Response` before `Activate` runs, so the audit
        // compares the values as they were with the values submitted.
        var prevParams = new XLicenseParams
        {
            CompanyName = _license.Response.CompanyName,
            ContactName = _license.Response.ContactName,
            Country = _license.Response.CountryID,
            Email = _license.Response.EMail,
            Phone = _license.Response.Telephone
        };

        try
        {
            // `Activate` receives the edited contact fields together with the current admin e-mail
            // and key, taken unchanged from `Response` and `GetLicenseKey`.
            await _license.Activate(new LicenseInfoVm()
            {
                Email = licenseParams.Email,
                CompanyName = licenseParams.CompanyName,
                ContactName = licenseParams.ContactName,
                Country = licenseParams.Country,
                Phone = licenseParams.Phone,
                AdminEmail = _license.Response.AdminEMail,
                Key = _license.GetLicenseKey()
            },cancellationToken);
            
            _auditLog.AuditUpdate(AuditGenericType.Extensions, null, prevParams,licenseParams);
            return NoContent();
        }
        catch (Exception ex)
        {
            return Problem(ex.Message);
        }
    }
}
