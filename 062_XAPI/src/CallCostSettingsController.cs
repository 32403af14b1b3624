/*
 * Lists, bulk-saves, exports and imports per-prefix call cost rates through ICallCostService,
 * mapping each service CallCost to and from the XCallCostSettings API model. Saves are audited,
 * and export and import move the whole set as one XML document.
 */
using _BRIVOLIA.AuditLog;
using Integration.Crm.Engine;
using Microsoft.AspNetCore.Hosting;
using ExtensionUtils.CallCosts;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing;
using Microsoft.AspNetCore.OData.Routing.Attributes;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Threading;
using XAPI.Extensions;
using XAPI.Models.Reports;
using XmlDocument = System.Xml.XmlDocument;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [ElectronCorsPolicy]
    [Authorize(Policy = "X.Admin")]
    public class CallCostSettingsController : ODataController
    {
        ICallCostService _callCostService;
        IRequestAudit _auditLog;

        public CallCostSettingsController(
            ICallCostService _callCostService,
            IRequestAudit _auditLog)
        {
            this._callCostService = _callCostService;
            this._auditLog = _auditLog;
        }

        [EnableQuery]
        public IActionResult Get()
        {
            var data = _callCostService.GetCallCosts().Select(ToXAPI).ToList();

            return Ok(data);
        }

        [HttpPost]
        public IActionResult UpdateCost(
            [FromODataBody]
            [Required]
            IEnumerable<XCallCostSettings> costs
        )
        {
            try
            {
                // The whole submitted set is converted first and then passed to the service in a
                // single save call.
                var phoneSystemCosts = costs
                    .Select(ToPhoneSystem)
                    .ToArray();

                _callCostService.SaveCallCosts(phoneSystemCosts);

                // The save is audited as a miscellaneous "CallCosts" update, with no old value and
                // the submitted list as the new value.
                _auditLog.AuditUpdate(AuditGenericType.Miscellaneous, "CallCosts",
                    null, costs);
                return NoContent();
            }
            catch (Exception ex)
            {
                // Any exception during conversion, saving or auditing becomes a problem response
                // that carries the exception message.
                return Problem(ex.Message);
            }
        }

        /// <summary>
        /// Rate is a decimal in the service and a float here, so clients see it rounded to float
        /// precision, and Convert.ToDecimal turns it back when saving.
        /// </summary>
        private XCallCostSettings ToXAPI(CallCost callcost) =>
            new()
            {
                CountryName = callcost.CountryName,
                Prefix = callcost.Prefix,
                Invalid = callcost.invalid,
                Rate = (float)callcost.Rate,
                ReadOnly = callcost.ReadOnly,
                Id = callcost.Id,
            };

        /// <summary>
        /// A missing Invalid or ReadOnly value becomes true, so leaving out either flag marks the
        /// rate invalid or read-only.
        /// </summary>
        private CallCost ToPhoneSystem(XCallCostSettings callcost) =>
            new()
            {
                Id = callcost.Id,
                CountryName = callcost.CountryName,
                Prefix = callcost.Prefix,
                invalid = callcost.Invalid ?? true,
                Rate = Convert.ToDecimal(callcost.Rate),
                ReadOnly = callcost.ReadOnly ?? true,

            };

        /// <summary>
        /// The XML is produced inside the callback while the response is written, and it is sent as
        /// call_costs.xml with the type application/xml.
        /// </summary>
        [EnableQuery]
        [HttpGet]
        [XAPI.Filters.AllowTokenInQuery("access_token")]
        public IActionResult ExportCallCosts(CancellationToken cancellationToken)
            => new FileCallbackResult(async (outputStream, context) =>
            {
                await using var writer = new StreamWriter(outputStream, leaveOpen: true);

                var data = _callCostService.ExportCallCostsToXml();
                // The bytes go straight to the writer's BaseStream, and leaveOpen keeps the
                // response stream open when the writer is disposed.
                await writer.BaseStream.WriteAsync(data, cancellationToken);
            }
            , new("application/xml"), "call_costs.xml");

        /// <summary>
        /// This caps the multipart request body at 0xa00000 bytes.
        /// </summary>
        [RequestFormLimits(MultipartBodyLengthLimit = 0xa00000)]
        [ODataIgnored]
        [HttpPost]
        [Route("/xapi/v1/CallCostSettings/Import")]
        public IActionResult Import([Required] IFormFile file)
        {
            using var stream = file.OpenReadStream();
            // A false result from the service becomes a generic "Import failed" problem response.
            bool result = _callCostService.ImportCallCostsFromXml(stream);
            if(!result)
            {
                return Problem("Import failed");
            }

            return NoContent();
        }
    }
}
