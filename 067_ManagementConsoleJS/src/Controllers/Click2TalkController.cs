/*
 * An anonymous route, taking only lowercase letters and digits up to 20 characters, that redirects
 * a configured chat name, such as "sales1", to /callus/#sales1. An unknown name gets 404.
 */
using ManagementConsoleJS.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace ManagementConsoleJS.Controllers;

[AllowAnonymous]
[ApiExplorerSettings(IgnoreApi = true)]
public class Click2TalkController : Controller
{
    [HttpGet("{name:maxlength(20):regex(^[[a-z0-9]]+$)}")]
    public IActionResult Get([FromRoute] string name, [FromServices] ILiveChatConfigurationService configService)
    {
        return configService.Has(name) ? Redirect($"/callus/#{name}") : NotFound();
    }
}
