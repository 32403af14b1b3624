/*
 * Admin-only endpoints that run a packet capture through the capture service. Settings reports the
 * capture interfaces, a suggested default, and whether capturing is possible or already running.
 * Start launches the capture process and keeps the response open until that process exits.
 * Download stops the capture, waits for the process to finish, and streams the file. Start and
 * Download share state only through the capture service. On hosted systems the loopback and "*"
 * entries are hidden from the list and refused on start.
 */
using System.Net.NetworkInformation;
using System.Security.Claims;
using _BRIVOLIA.AuditLog;
using ExtensionUtils;
using GenericUtilsNet;
using ConfigurationManagementModel.Exceptions;
using ManagementConsoleJS.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using MimeKit;
using System.ComponentModel.DataAnnotations;
using XAPI.Extensions;
using XAPI.Filters;
using SOLLAVEX.Configuration;
using XAPI.Helpers;
using XAPI.Services;
using ManagementConsoleJS.Helpers;

namespace ManagementConsoleJS.Controllers;

[ApiExplorerSettings(GroupName = "web")]
[Route("webclient/api/[controller]")]
[Authorize(Policy = "X.Admin")]
public class CaptureController : Controller
{
    private ILogger<CaptureController> _logger;
    private readonly IPhoneSystem _phoneSystem;
    private readonly ICaptureService _captureService;
    private readonly IRequestAudit _auditLog;

    public CaptureController(IPhoneSystem phoneSystem, ICaptureService captureService, IRequestAudit auditLog, ILogger<CaptureController> logger)
    {
        _logger = logger;
        _phoneSystem = phoneSystem;
        _captureService = captureService;
        _auditLog = auditLog;
    }

    private static Enum AuditType => AuditGenericType.PbxCaptureTrace;

    [HttpGet("Download")]
    [AllowTokenInQuery("access_token")]
    public async Task<IActionResult> Download(CancellationToken cancellationToken)
    {
        try
        {
            // Stopping the capture and then awaiting the process exit lets the capture finish
            // before the file is opened. A null or already exited process means there is nothing
            // to wait for.
            var process = _captureService.StopCapture();
            if (process != null && !process.HasExited)
            {
                await process.WaitForExitAsync(cancellationToken);
            }
            var file = _captureService.GetFilename();
            return new FileStreamCleanupResult(file, MimeTypes.GetMimeType(file))
            {
                FileDownloadName = Path.GetFileName(file)
            };
        }
        catch (TaskCanceledException)
        {
            return NotFound("Request finished before capture was stopped.");
        }
        catch (FileNotFoundException)
        {
            // A missing file is reported as an expired link, and the user is told to run a new
            // capture.
            return NotFound($"The Download link for this capture has expired or the capture file has already been downloaded.{Environment.NewLine}A new capture has to be made.");
        }
    }

    /// <summary>
    /// The name is trimmed and compared ignoring case, so " LO " counts just like "lo" or "*".
    /// </summary>
    private static bool IsDangerousInterface(string myInterface) => myInterface.Trim().Equals("lo", StringComparison.OrdinalIgnoreCase)
                                                                   || myInterface.Trim().Equals("*", StringComparison.OrdinalIgnoreCase);

    [HttpGet("Settings")]
    [ProducesResponseType(200, Type = typeof(CaptureSettings))]
    [ProducesResponseType(500)]
    public async Task<ActionResult<CaptureSettings>> GetCaptureSettings(CancellationToken cancellationToken)
    {
        var interfaces = new List<string>();
        // Cancellation and user warnings leave the list empty and the request carries on. Any
        // other failure ends it with a 500 problem response.
        try
        {
            interfaces = await _captureService.GetInterfaceList(cancellationToken);
            // "*" is always put first, so it becomes the fallback default when the PBX interface
            // can't be matched.
            interfaces.Insert(0, "*");
        }
        catch (TaskCanceledException)
        {
        }
        catch (UserWarningException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError("Can't get interface list: {Message}", ex.Message);
            return Problem(ex.Message);
        }

        // Get PBX IP if is local
        var localIp = _phoneSystem.GetParameterValue(ParameterDefinitions.DefLocalPbxIp.Name);
        var localInterface = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(iface 
            => iface.GetIPProperties().UnicastAddresses.Any(addr => addr.Address != null && addr.Address.ToString() == localIp));
            
        var localInterfaceName = localInterface?.Name;
        
        // With no match, or a match the service didn't list, the first entry that can be offered is
        // used. For example, ["*", "eth0"] gives "*" ("eth0" on hosted), and an empty list gives null.
        if (string.IsNullOrEmpty(localInterfaceName) || !interfaces.Any(i => i.Equals(localInterfaceName, StringComparison.OrdinalIgnoreCase)))
        {
            localInterfaceName = interfaces.FirstOrDefault(i => !_phoneSystem.IsHosted3CX() || !IsDangerousInterface(i));
        }
        
        // Hide loopback on hosted
        if (_phoneSystem.IsHosted3CX())
        {
            interfaces = interfaces.Where(iface => !IsDangerousInterface(iface)).ToList();
        }
        
        return new CaptureSettings
        {
            Interfaces = interfaces.ToArray(),
            LocalInterface = localInterfaceName,
            IsCaptureApplicable = _captureService.IsCaptureApplicable(),
            IsCaptureOngoing = _captureService.IsCaptureOngoing()
        };
    }

    [HttpPost("Start")]
    public async Task<IActionResult> StartCapture(
        [Required, FromBody] CaptureArg captureArg,
        CancellationToken cancellationToken
    )
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }
        // The hosted rule is enforced here as well as in Settings, so a request naming "lo" or "*"
        // directly gets 400.
        if (IsDangerousInterface(captureArg.Interface) && _phoneSystem.IsHosted3CX())
        {
            return BadRequest("WARNINGS.CAPTURE_LOCALHOST_NOT_ALLOWED");
        }

        if (!_captureService.IsCaptureApplicable())
        {
            return NotFound("WARNINGS.WIRESHARK_NOT_FOUND");
        }

        try
        {
            var process = await _captureService.StartCapture(captureArg.Interface, cancellationToken);
            // A null process is answered with the capture-ongoing warning.
            if (process == null)
            {
                return BadRequest("WARNINGS.CAPTURE_ONGOING");
            }

            // The audit entry is written only once the process has started, with the chosen
            // interface as its value.
            _auditLog.AuditAction(AuditActionType.Start, AuditType, string.Empty, null, captureArg.Interface);
            
            var exitTask = process.WaitForExitAsync(cancellationToken);
            // The exit task is not awaited here. The result is given the task, so the response
            // lasts as long as the capture process and shares the request's cancellation token.
            return new SendUntilCompleteResult(exitTask);
        }
        catch (TaskCanceledException)
        {
            return NoContent();
        }
        catch (Exception ex)
        {
            _logger.LogError("Can't start capture: {Message}", ex.Message);
            return Problem(ex.Message);
        }
    }
}
