/*
 * Ring group endpoints built on BaseDNController, which supplies the shared read, create, change
 * and delete logic for numbered items. This class gives the base the DN type, the tenant's
 * CreateRingGroup factory, the audit item type and the item naming. Reads need "X.RingGroups". The
 * Delete, Patch and Post overrides only add the stricter "X.RingGroups.ReadWrite" policy and then
 * call the base. The class also lists a group's members and offers the first free ring group
 * number.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using System.Net.Mime;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.OData.Formatter.Serialization;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.OData.Results;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Microsoft.AspNetCore.OData.Routing;
using ConfigurationManagementModel.Extensions;
using ExtensionUtils.Tenants;
using ExtensionUtils;
using SOLLAVEX.Configuration;
using XAPI.Models;
using XAPI.Filters;
using XAPI.Validators;


namespace XAPI;

[ApiExplorerSettings(IgnoreApi = true)]
[ElectronCorsPolicy]

[Authorize(Policy = "X.RingGroups")]
public class RingGroupsController : BaseDNController<RingGroup, XRingGroup>
{
    public RingGroupsController(
        ITenant tenant) : base(DNType.RingGroup, tenant.CreateRingGroup)
    { }

    protected override Enum AuditType => CfgItemType.RingGroup;

    [Authorize(Policy = "X.RingGroups.ReadWrite")]
    public override IActionResult Delete([FromServices] ITenant tenant, [Required] int key) => base.Delete(tenant, key);

    [Authorize(Policy = "X.RingGroups.ReadWrite")]
    public override IActionResult Patch([Required] int key, [Required][FromBody] Delta<XRingGroup> delta, [FromServices] ITenant tenant) => base.Patch(key, delta, tenant);

    [Authorize(Policy = "X.RingGroups.ReadWrite")]
    public override IActionResult Post([FromBody][Required] Delta<XRingGroup> delta, [FromServices] IDNCreateService numberService) => base.Post(delta, numberService);

    /// <summary>
    /// Null Members are replaced with an empty array, so OData serializes an empty collection
    /// instead of null.
    /// </summary>
    [EnableQuery]
    public IActionResult GetMembers([Required] int key) => Select(key, item => item.Members ?? Array.Empty<XRingGroupMember>());

    [HttpGet]
    [Authorize(Policy = "X.RingGroups.ReadWrite")]
    public IActionResult GetFirstAvailableRingGroupNumber([FromServices] IDNCreateService dnCreateService)
    {
        // TryAllocate reports its errors through the ModelStack into ModelState, and a failure
        // returns those errors with 400.
        if (!dnCreateService.TryAllocate(new ModelStack(ModelState), DNType.RingGroup, out var ringGroupNumber))
        {
            return BadRequest(base.ModelState);
        }

        return Ok(new XFirstAvailableNumber
        {
            Number = ringGroupNumber,
        });
    }

    /// <summary>
    /// Override that uses ToName() as the ring group's name.
    /// </summary>
    protected override string ObjectName(RingGroup om) => om.ToName();
}
