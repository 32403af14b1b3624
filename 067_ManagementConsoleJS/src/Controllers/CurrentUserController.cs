/*
 * Serves a notification sound from the signed-in user's own folder as a cacheable MP3 attachment,
 * after checking both the file name and the user name.
 */
using System.ComponentModel.DataAnnotations;
using GenericUtilsNet;
using ExtensionUtils;
using MyPhoneServer;
using XAPI;
using System.IO;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using XAPI.Extensions;
using Quartz;

namespace ManagementConsoleJS.Controllers;

[ElectronCorsPolicy]
[ApiExplorerSettings(IgnoreApi = true)]
[Authorize(Policy = "MyUser")]
[Route("webclient/api/[controller]")]
public class CurrentUserController : Controller
{
    #region User Settings

    [HttpGet("notification/{id}")]
    public IActionResult GetNotification([FromRoute, Required] string id)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        // A name that fails the file-name check gets 404 before any path is built from it.
        if (!Utilities.IsValidFilename(id))
        {
            return NotFound();
        }

        var claims = HttpContext.User;
        var username = claims.Identity?.Name;
        if (string.IsNullOrEmpty(username))
        {
            return BadRequest();
        }
        // force a donwload with a specific name and filename. Electron will pickup the Content-disposition and
        // try to download the file.
        // this will not work with "send"
        // https://expressjs.com/en/5x/api.html#res.download
        Response.Headers.Append("content-disposition", $"attachment; filename={id}");
        // The response may be cached privately, with an expiry one year ahead in the RFC 1123 form
        // that "r" produces.
        Response.Headers.Append("Cache-Control", "private");
        Response.Headers.Append("Expires", DateTime.Now.ToUniversalTime().AddYears(1).ToString("r"));
        // The path is the resource root, then the user name, then "Notifications", then id. With
        // FileMode.Open a missing file throws instead of being created, and File() disposes the
        // stream once it is sent.
        return File(new FileStream(Path.Combine(PathUtils.GetExtensionResourcePath(),
                        username, "Notifications", id), FileMode.Open, FileAccess.Read, FileShare.Read),
            "audio/mp3");
    }

    #endregion
}
