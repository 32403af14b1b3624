/*
 * Reads, creates, updates and deletes generic properties of an extension found by number through
 * phoneSystem, and records each change through audit. On hosted systems a fixed list of property names is
 * hidden from callers without the GlobalAdmin role. IsAllowed filters those names out of listings
 * and makes single-name calls answer NotFound, so a hidden property looks absent rather than
 * forbidden. Every write calls Save on the DN before auditing, and audit entries label the
 * extension with GetAuditName.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Controllers;

using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net.Mime;

using _BRIVOLIA.AuditLog;

using SOLLAVEX.Configuration;

using XAPI.Models;

using ConfigurationManagementModel.Extensions;

using ConfigurationManagementModel;
using XAPI.Validators;
using ExtensionUtils;

namespace XAPI;

/// <summary>
/// Provides operations for managing extension properties
/// </summary>
[ApiExplorerSettings(IgnoreApi = true)]
[ElectronCorsPolicy]
[Authorize(Policy = "X.GlobalAdmin")]
public class DNPropertiesController : ODataController
{
    private readonly IPhoneSystem phoneSystem;
    private readonly IRequestAudit audit;
    /// <summary>
    /// Read once in the constructor, so a controller instance keeps the hosting state it saw when
    /// it was created.
    /// </summary>
    private readonly bool isHosted3CX;

    /// <summary>
    /// Initializes a new instance of the <see cref="DNPropertiesController"/> class.
    /// </summary>
    /// <param name="PhoneSystem">The <see cref="IPhoneSystem"/></param>
    /// <param name="Audit">The <see cref="IRequestAudit"/></param>
    public DNPropertiesController(IPhoneSystem PhoneSystem, IRequestAudit Audit)
    {
        phoneSystem = PhoneSystem;
        audit = Audit;
        isHosted3CX = phoneSystem.IsHosted3CX();
    }

    /// <summary>
    /// Role check on the current request user; when true, IsAllowed lets every name through, hosted
    /// or not.
    /// </summary>
    bool IsAdminApp => HttpContext.User.IsInRole("GlobalAdmin");

    /// <summary>
    /// Names that IsAllowed hides on hosted systems, compared ignoring case.
    /// </summary>
    static readonly string[] HostedHidden = [
        "ALLOW_LAN_ONLY",
        "PROMPTSETID",
        ExtensionUtilsExtensions.ProvFile,
        "REFERENCES",
        "WMCM_MCU_CHALLENGE",
        "WMCM_MCU_LIST",
        "WMCM_MCU_ONBOARD_LIST",
        "WMCM_SM_CONVERTERS",
        "WMCM_SM_ROUTER",
        "WMCM_SM_UPLOADEDFILE"
    ];

    /// <summary>
    /// A name is refused only when all three conditions hold: the caller lacks the role, the system
    /// is hosted, and the name is listed. Example: hosted, caller without the role, name
    /// "promptsetid" matches "PROMPTSETID" ignoring case, so the result is false.
    /// </summary>
    private bool IsAllowed(string name) => IsAdminApp || !isHosted3CX || !HostedHidden.Contains(name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Gets the DN properties by dnNumber
    /// </summary>
    /// <param name="dnNumber">The dnNumber</param>
    /// <returns>The <see cref="XDNProperty"/> set</returns>
    [HttpGet]
    [EnableQuery]
    public IActionResult GetPropertiesByDn([FromODataUri][Required] string dnNumber)
    {
        using DN? dn = phoneSystem.GetDNByNumber(dnNumber);
        if (dn == null)
        {
            return NotFound();
        }
        using var properties = dn.GetProperties().GetDisposer();
        // Hidden properties are dropped from the list rather than failing the request. ToArray
        // runs before the disposer releases the properties.
        return Ok(properties.Where(prop => IsAllowed(prop.Name)).Select(ToXAPI).ToArray());
    }

    /// <summary>
    /// Create a generic property
    /// </summary>
    /// <param name="dnNumber">The dnNumber</param>
    /// <param name="property">The <see cref="XDNProperty"/></param>
    /// <returns>The action result</returns>
    [HttpPost]
    public IActionResult CreateDNProperty([Required][FromODataBody][ShortString] string dnNumber, [Required][FromODataBody] XDNProperty property)
    {
        using DN? dn = phoneSystem.GetDNByNumber(dnNumber);
        if (dn == null)
        {
            return NotFound();
        }
        // A hidden name gets NotFound, the same answer as a missing extension.
        if (!IsAllowed(property.Name))
        {
            return NotFound();
        }
        using DNProperty? existing = dn.GetPropertyByName(property.Name);
        // Create never overwrites: an existing property with the same name, of any type, is
        // rejected with a model error on Name.
        if (existing != null)
        {
            ModelState.AddModelError(nameof(property.Name), "WARNINGS.XAPI.ALREADY_IN_USE");
            return BadRequest(ModelState);
        }
        dn.SetProperty(property.Name, property.Value, PropertyType.Generic, property.Description);
        // Save comes before the audit call, so an entry is written only after the change has been
        // saved.
        dn.Save();
        audit.AuditCreate(CfgItemType.Extension, GetAuditName(dn), property);
        return NoContent();
    }

    /// <summary>
    /// Update a generic property
    /// </summary>
    /// <param name="dnNumber">The dnNumber</param>
    /// <param name="property">The <see cref="XDNProperty"/></param>
    /// <returns>The action result</returns>
    [HttpPost]
    public IActionResult UpdateDNProperty([Required][FromODataBody][ShortString] string dnNumber, [Required][FromODataBody] XDNProperty property)
    {
        using DN? dn = phoneSystem.GetDNByNumber(dnNumber);
        if (dn == null)
        {
            return NotFound();
        }
        if (!IsAllowed(property.Name))
        {
            return NotFound();
        }
        using DNProperty? previousValue = dn.GetPropertyByName(property.Name);
        // There is no existence check, so a name not yet present goes straight to SetProperty, and
        // the audit then receives null as the old value.
        dn.SetProperty(property.Name, property.Value, PropertyType.Generic, property.Description);
        dn.Save();
        audit.AuditUpdate(CfgItemType.Extension, GetAuditName(dn), previousValue != null ? ToXAPI(previousValue) : null, property);
        return NoContent();
    }

    /// <summary>
    /// Delete generic property
    /// </summary>
    /// <param name="dnNumber">The dnNumber</param>
    /// <param name="propertyName">The property name to delete</param>
    /// <returns>The action result</returns>
    [HttpPost]
    public IActionResult DeleteDNProperty([Required][FromODataBody][ShortString] string dnNumber, [Required][FromODataBody][LongString] string propertyName)
    {
        // The name is checked before the DN is loaded, so a hidden name answers NotFound without
        // any lookup.
        if (!IsAllowed(propertyName))
        {
            return NotFound();
        }
        using DN? dn = phoneSystem.GetDNByNumber(dnNumber);
        if (dn == null)
        {
            return NotFound();
        }
        using DNProperty? property = dn.GetPropertyByName(propertyName);
        // Deleting a property that does not exist answers NoContent, so a repeated delete succeeds
        // and writes no audit entry.
        if (property == null)
        {
            return NoContent();
        }
        dn.DeleteProperty(propertyName);
        dn.Save();
        audit.AuditDelete(CfgItemType.Extension, GetAuditName(dn), ToXAPI(property));
        return NoContent();
    }

    /// <summary>
    /// Gets the DN properties by dnNumber and name
    /// </summary>
    /// <param name="dnNumber">The dnNumber</param>
    /// <param name="name">The property name</param>
    /// <returns>The <see cref="XDNProperty"/> set</returns>
    [HttpGet]
    public IActionResult GetDNPropertyByName([FromODataUri][Required] string dnNumber, [FromODataUri][Required] string name)
    {
        if (!IsAllowed(name))
        {
            return NotFound();
        }
        using DN? dn = phoneSystem.GetDNByNumber(dnNumber);
        if (dn == null)
        {
            return NotFound();
        }
        using DNProperty? property = dn.GetPropertyByName(name);
        // A visible name with no stored property on this extension answers NotFound.
        if (property == null)
        {
            return NotFound();
        }
        return Ok(ToXAPI(property));
    }

    /// <summary>
    /// Copies the ID, name, description and value. It shapes both the responses and the old values
    /// passed to the audit.
    /// </summary>
    private static XDNProperty ToXAPI(DNProperty prop)
        =>
        new()
        {
            Id = prop.ID,
            Name = prop.Name,
            Description = prop.Description,
            Value = prop.Value
        };

    /// <summary>
    /// The audit label is the extension number, a space, then dn.ToName(). For example, number 100
    /// gives "100 " followed by that name.
    /// </summary>
    static string GetAuditName(DN dn) => $"{dn.Number} " + dn.ToName();
}
