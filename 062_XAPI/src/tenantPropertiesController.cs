/*
 * Exposes a tenant's named properties as OData resources for listing, single lookup, creation,
 * partial update and removal. Every action opens the tenant inside a using block, so the tenant
 * and any property fetched from it are disposed of before the method returns. ToXAPI copies stored
 * properties into XProperty objects, and request bodies are written back through SetProperty. Each
 * changing action changes the tenant, saves it, then writes the audit entry.
 */
using _BRIVOLIA.AuditLog;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using SOLLAVEX.Configuration;
using XAPI.Models;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "Parameters")]
    public class TenantPropertiesController : ODataController
    {
        private readonly IPhoneSystem _phoneSystem;
        private readonly IRequestAudit _auditor;
        public TenantPropertiesController(IPhoneSystem phoneSystem, IRequestAudit auditor)
        {
            _phoneSystem = phoneSystem;
            _auditor = auditor;
        }

        [EnableQuery]
        public IActionResult Get()
        {
            using (var tenant = _phoneSystem.GetTenant())
            using (var list = tenant.GetProperties().GetDisposer())
            {
                // ToArray forces the deferred Select to run now, while the property list is still
                // open; a lazy sequence would only be enumerated after the using block had
                // disposed of the list.
                return Ok(list.Select(ToXAPI).ToArray());
            }
        }

        private XProperty ToXAPI(TenantProperty prop)
        {
            return new XProperty
            {
                Description = prop.Description,
                Name = prop.Name,
                Value = prop.Value
            };
        }

        [EnableQuery]
        public IActionResult Get([Required] string key)
        {
            using (var tenant = _phoneSystem.GetTenant())
            using (var property = tenant.GetPropertyByName(key))
            {
                if (property == null)
                    return NotFound();

                return Ok(ToXAPI(property));
            }
        }

        public IActionResult Delete([Required] string key)
        {
            using (var tenant = _phoneSystem.GetTenant())
            using (var property = tenant.GetPropertyByName(key))
            {
                if (property == null)
                    return NotFound();

                // The property is looked up first so that a missing key yields 404, and its Name
                // and Value are kept for the audit call after deletion.
                tenant.DeleteProperty(key);
                ((IOMStorable)tenant).Save();
                _auditor.AuditDelete(AuditGenericType.TenantProperty, property.Name, property.Value);

                return NoContent();
            }
        }

        public IActionResult Patch([Required] string key, [FromBody][Required] Delta<XProperty> delta, [FromServices] IPhoneSystem phoneSystem)
        {

            using (var tenant = phoneSystem.GetTenant())
            using (var property = tenant.GetPropertyByName(key))
            {
                if (property == null)
                    return NotFound();

                // The delta is applied to this detached copy rather than to the stored property,
                // so property.Value still holds the previous value for the audit entry.
                var oldvalue = new XProperty
                {
                    Description = property.Description,
                    Name = property.Name,
                    Value = property.Value
                };

                delta.Patch(oldvalue);
                oldvalue.Name = key;

                // Validation runs on the patched copy, and on failure nothing is written.
                if (!TryValidateModel(oldvalue))
                    return BadRequest(ModelState);

                // The store is addressed by the route key, not by any Name carried in the delta.
                tenant.SetProperty(key, oldvalue.Value, PropertyType.Scalar, oldvalue.Description);
                ((IOMStorable)tenant).Save();
                _auditor.AuditUpdate(AuditGenericType.TenantProperty, oldvalue.Name, property.Value, oldvalue.Value);

                return Updated(oldvalue);
            }
        }

        public IActionResult Post([FromBody][Required] XProperty prop, [FromServices] IPhoneSystem phoneSystem)
        {
            using (var tenant = phoneSystem.GetTenant())
            {
                // The body is stored and returned as sent, with no existence check before
                // SetProperty.
                tenant.SetProperty(prop.Name, prop.Value, PropertyType.Scalar, prop.Description);
                ((IOMStorable)tenant).Save();
                _auditor.AuditCreate(AuditGenericType.TenantProperty, prop.Name, prop.Value);

                return Created(prop);
            }
        }
    }
}
