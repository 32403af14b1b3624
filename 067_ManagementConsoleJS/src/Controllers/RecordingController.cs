/*
 * Serves a shared call recording by link key. The link service maps the key to a file name, the
 * recordings store opens that file, and its stream is returned as a WAV download. The route is
 * anonymous but passes through the throttle filter with PasswordResetThrottlerPolicy.
 */
using _BRIVOLIA.ExtensionUtils.ExternalLinks;
using _BRIVOLIA.Recordings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using ManagementConsoleJS.Filters;
using ManagementConsoleJS.Helpers;

namespace ManagementConsoleJS.Controllers;

[AllowAnonymous]
[Route("[controller]")]
[TypeFilter(typeof(ThrottleFilterAttribute), Arguments = new[] { typeof(PasswordResetThrottlerPolicy) })]
[ApiExplorerSettings(GroupName = "web")]
public class RecordingController : Controller
{
    [HttpGet("{key}")]
    public async Task<IActionResult> DownloadRecording([FromRoute] string key, [FromServices] IRecordings _recordingsAccess, 
        [FromServices] IRecordingExternalLinkService _linkService, CancellationToken cancellationToken)
    {
        // Any exception, such as an unknown key or a failing lookup, also yields 404, so callers
        // cannot tell it apart from a missing recording.
        try
        {
            var name = _linkService.GetFileFromToken(key);
            var recording = await _recordingsAccess.GetRecordingByName(name, cancellationToken);
            if (recording == null)
            {
                return NotFound();
            }
            // Only the last path segment of the stored name becomes the download name.
            return File(recording.GetStream(), "audio/wav", FixQuoteIssue(Path.GetFileName(name)));
        }
        catch
        {
            return NotFound();
        }
    }

    private string? FixQuoteIssue(string fileName)
    {
        // When any User-Agent value contains "facebook", the name is wrapped in double quotes, so
        // call.wav becomes "call.wav"; other clients get it bare.
        return HttpContext.Request.Headers.UserAgent.Any(x => x?.Contains("facebook") ?? false) ? $"\"{fileName}\"" : fileName;
    }
}
