/*
 * Manages service principals, which are stored as route points and exposed as XServicePrincipal
 * through BaseEntityController. Creation checks that the number is free, creates a route point
 * with a fixed script and hands it to the base Saved. GenerateAppToken resets the entity, gets a
 * token string from RoutePointProperties.Generate and saves the entity before returning that
 * string.
 */
using ExtensionUtils;
using ExtensionUtils.Passwords;
using ExtensionUtils.Tenants;
using GenericUtilsNet;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using System;
using System.ComponentModel.DataAnnotations;
using XAPI.Extensions;
using _BRIVOLIA.AuditLog;
using SOLLAVEX.Configuration;
using XAPI.Models;
using TenantType = SOLLAVEX.Configuration.Tenant;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "X.GlobalAdmin")]
    public class ServicePrincipalsController : BaseEntityController<RoutePoint, XServicePrincipal>
    {
        private readonly IPhoneSystem _phoneSystem;

        public ServicePrincipalsController(IPhoneSystem phoneSystem)
        {
            _phoneSystem = phoneSystem;
        }
        protected override Enum AuditType => ExtensionUtils.CfgItemType.RoutePoint;

        /// <summary>
        /// The route point's Number serves as its object name.
        /// </summary>
        protected override string ObjectName(RoutePoint om)
        {
            return om.Number;
        }
        [Authorize(Policy = "Enterprise")]
        public override IActionResult Patch([Required] int key, [FromBody][Required] Delta<XServicePrincipal> delta,
            [FromServices] ITenant tenant)
        {
            return base.Patch(key, delta, tenant);
        }
        [Authorize(Policy = "Enterprise")]
        public IActionResult Post([FromBody][Required] Delta<XServicePrincipal> delta)
        {
            var model = delta.GetInstance();
            // Number errors are collected in ModelState before the single IsValid check. A missing
            // or non-string number and an already used number both give 400.
            if (delta.TryGetPropertyValue(nameof(XServicePrincipal.Number), out var numberObj) && numberObj is string number)
            {
                if (_phoneSystem.IsUsedDN(number))
                {
                    ModelState.AddModelError(nameof(XServicePrincipal.Number), "WARNINGS.XAPI.ALREADY_IN_USE");
                }
            }
            else
            {
                ModelState.AddModelError(nameof(XServicePrincipal.Number), "WARNINGS.XAPI.REQUIRED");
            }
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            using (TenantType tenant = _phoneSystem.GetTenant())
            {
                // The script defines a class whose Start does nothing. Saved runs inside both
                // using blocks, so the tenant and route point are disposed only after it returns.
                using (RoutePoint routePoint = tenant.CreateRoutePoint(model.Number, "using CallFlow;\r\nnamespace dummy{\r\n    public class externalapp:ScriptBase<externalapp>{\r\n        public override void Start(){\r\n        }\r\n    }\r\n}"))
                {
                    return Saved(routePoint, delta);
                }
            }
        }

        [HttpPost]
        [Authorize(Policy = "Enterprise")]
        public IActionResult GenerateAppToken([Required] int key)
        {
            using RoutePoint entityOM = GetByKey(key);
            if (entityOM == null)
            {
                return NotFound();
            }
            // An unknown key has already returned 404 here. Save comes after Generate, so the
            // reset and anything Generate sets on the entity are stored together.
            entityOM.ResetUserLastUpdated();

            string result = RoutePointProperties.Generate(entityOM, _phoneSystem);

            entityOM.Save();

            return Ok(result);
        }
    }
}
