/*
 * Deletes a push subscription record from the S_PUSH statistics set when both its instance and its
 * destination address match the query values. Once both parameters are present, the answer is
 * always 200, whether or not a record matched.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using SOLLAVEX.Configuration;

namespace ManagementConsoleJS.Controllers;

[AllowAnonymous]
[ApiExplorerSettings(IgnoreApi = true)]
[Route("unsubscribe")]
public class PushUnsubscribeController : Controller
{
    public PushUnsubscribeController() { }

    [HttpGet]
    public ActionResult Unsubscribe([FromQuery, Required] string inst, [FromQuery, Required] string token, [FromServices] IPhoneSystem phoneSystem)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        using var stats = phoneSystem.InitializeStatistics("S_PUSH").GetDisposer(x => x["instance"] == inst && x["destination_address"] == token);
        // Only the first matching record is deleted; any further records with the same pair
        // remain.
        var stat = stats.FirstOrDefault();
        if (stat != null)
            stat.Delete();

        return StatusCode(200);
    }
}
