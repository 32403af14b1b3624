/*
 * Exposes park extensions through the shared DN controller base, which is given the park-extension
 * DN type and the tenant's factory for creating one. Audit entries use the parking-extension item
 * type and the extension's number as the object name. One extra queryable action returns the
 * groups of a single park extension.
 */
using _BRIVOLIA.AuditLog;
using System;
using System.ComponentModel.DataAnnotations;
using ExtensionUtils;
using GenericUtilsNet;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing;
using XAPI.Models;
using System.Linq.Expressions;
using ExtensionUtils.Tenants;
using SOLLAVEX.Configuration;
using XAPI.Helpers;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "Parkings")]
    public class ParkingsController : BaseDNController<ParkExtension, XParking>
    {
        public ParkingsController(ITenant tenant) : base(DNType.ParkExtension, tenant.CreateParkExtension)
        {
        }
        protected override Enum AuditType => CfgItemType.ParkingExtension;

        [EnableQuery]
        public IActionResult GetGroups([Required] int key) => Select(key, p => p.Groups ?? Array.Empty<XUserGroup>());

        protected override string ObjectName(ParkExtension om) => om.Number;
    }
}
