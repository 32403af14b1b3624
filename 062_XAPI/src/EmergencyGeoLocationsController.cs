/*
 * Exposes emergency caller locations to any user passing the "Users" policy, and leaves all
 * reading and writing to EmergencyGeoLocationsService. Update passes the service the posted
 * locations along with a ModelStack wrapping ModelState. Errors the service records there turn
 * into a 400 response.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using XAPI.Models;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using XAPI.Validators;
using XAPI.Wizards;

namespace XAPI
{
    [ApiExplorerSettings(IgnoreApi = true)]
    [Authorize(Policy = "Users")]
    public class EmergencyGeoLocationsController : ODataController
    {
        private EmergencyGeoLocationsService _locationService;

        public EmergencyGeoLocationsController(EmergencyGeoLocationsService emergencyGeoLocations)
        {
            _locationService = emergencyGeoLocations;
        }

        [HttpGet]
        public ActionResult<XEmergencyGeoLocation[]> Get()
        {
            return _locationService.GetAllLocations();
        }

        [HttpPost]
        public IActionResult Update([FromODataBody] [Required] IEnumerable<XEmergencyGeoLocation> locations)
        {
            if (locations == null || !ModelState.IsValid)
                return BadRequest(ModelState);

            // The posted sequence is turned into an array once before the service gets it.
            _locationService.UpdateLocations(locations.ToArray(), new ModelStack(ModelState));

            // Checked after the service call, so it reflects binding errors and any errors the
            // service added.
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            return NoContent();
        }
    }
}
